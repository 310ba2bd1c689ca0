using System.Collections.Generic;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    /// <summary>
    /// ICIMAgentAccessorRS
    /// </summary>
    public interface ICIMAgentAccessorRS
    {
        /// <summary>
        /// IPAddress
        /// </summary>
        string IPAddress { get; }

        /// <summary>
        /// SCS情報を取得(In-Process版)
        /// </summary>
        /// <param name="arguments">引数(xml)</param>
        /// <param name="xml">取得した情報(xml)</param>
        /// <param name="attachments">追加情報(画像、フォント情報、PowerBuilder情報)</param>
        /// <param name="holder">WCFヘッダ処理用の情報保持オブジェクト</param>
        /// <returns>結果</returns>
        AgentResult GetSCSInfo(string arguments, out string xml, out IDictionary<string, string> attachments, WCFInfoHolder holder);
    }
}
