/*
 * Thin WCF client for the RS agent service. GetSCSInfo forwards straight to the channel and passes
 * its out values through unchanged. CreateWCFHeaderRW wraps the proxy's inner channel so the
 * accessor can write WCF headers before a call and read them afterwards.
 */
namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Collections.Generic;
    using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
    using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;

    /// <summary>
    /// CIMAgentServiceのIFを実装したProxyクラス
    /// </summary>
    public class CIMAgentServiceProxyRS
        : ClientBase<ICIMAgentServiceRS>, ICIMAgentServiceRS, IWCFHeaderRWCreator
    {
        /// <summary>
        /// CIMAgentServiceIF 生成
        /// </summary>
        /// <param name="binding">使用バインディング</param>
        /// <param name="remoteAddress">接続先アドレス</param>
        public CIMAgentServiceProxyRS(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// SCSInfo取得
        /// </summary>
        public AgentResult GetSCSInfo(string arguments, out string xml, out IDictionary<string, string> attachments)
        {
            return this.Channel.GetSCSInfo(arguments, out xml, out attachments);
        }

        /// <summary>
        /// WCFHeader読み書きクラス生成
        /// </summary>
        /// <param name="holder">Header情報ホルダ</param>
        /// <returns>WCFHeader読み書きクラス</returns>
        public IWCFHeaderRW CreateWCFHeaderRW(WCFInfoHolder holder = null)
        {
            // A new header reader/writer is made around the same InnerChannel on each request, and
            // the accessor disposes it after each invocation.
            return new WCFHeaderRW(this.InnerChannel, holder);
        }
    }
}
