/*
 * Connects ProSafe-RS support to the agent's add-on framework. The add-on enables itself from the
 * registry install check, supplies the RS function set and hosts the RS accessor and agent WCF
 * services. Both hosts are built by one helper from a fresh configuration object, so they share
 * port and security settings. They differ only in contract, implementation type and address path.
 */
using System;
using System.ServiceModel;
using System.Net.Security;

using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AddOn;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AccessorService;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    /// <summary>
    /// RS対応のアドオンオブジェクトクラス
    /// </summary>
    public class CIMAgentAddOnRS : CIMAgentAddOn
    {
        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public CIMAgentAddOnRS() : base()
        {
            // IsEnable reflects the registry check made once, at construction; an install that
            // happens later is not seen by this object.
            this.IsEnable = ProductCollectorRS.IsRSInstalled();
            this.Name = AgentRevisionRS.Name;
            this.Revision = AgentRevisionRS.Revision;
        }

        /// <summary>
        /// 機能を生成する。
        /// </summary>
        /// <returns>機能</returns>
        public override AddOnFunctions CreateFunction()
        {
            return new AddOnFunctionsRS();
        }

        /// <summary>
        /// アクセサ機能提供サービスを生成する
        /// </summary>
        /// <returns>サービスの結果</returns>
        public override ServiceHost CreateAccessorService()
        {
            CIMAgentConfiguration4Agent config = new CIMAgentConfiguration4Agent();
            return this.CreateRSService(typeof(ICIMAccessorServiceRS), typeof(CIMAccessorServiceRS), config);
        }

        /// <summary>
        /// エージェント機能提供サービスを生成する
        /// </summary>
        /// <returns>サービスの結果</returns>
        public override ServiceHost CreateAgentService()
        {
            CIMAgentConfiguration4Agent config = new CIMAgentConfiguration4Agent();
            return this.CreateRSService(typeof(ICIMAgentServiceRS), typeof(CIMAgentServiceRS), config);
        }

        /// <summary>
        /// サービスを生成する。
        /// </summary>
        /// <param name="interfaceService">サービスを生成するためのインタフェースの型</param>
        /// <param name="service">サービスを生成するためのクラスの型</param>
        /// <param name="config">サービス生成のための配置情報</param>
        /// <returns>生成したServiceHostのオブジェクト</returns>
        private ServiceHost CreateRSService(Type interfaceService, Type service, CIMAgentConfiguration4Agent config)
        {
            int portOfService;
            NetTcpBinding binding;
            // The port and base NetTcpBinding come from the configuration, and this method changes
            // the returned binding below.
            config.GetCIMAgentServerBinding(out portOfService, out binding);

            #region Serviceサイド用One Way通信定義

            // 接続する先のアドレスを作る
            Uri uri = new Uri(string.Format("net.tcp://localhost:{0}/Welbetor/{1}", portOfService, service.Name));

            // ネットワーク認証の設定
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            // Callers must authenticate with Windows credentials, and transport traffic is both
            // encrypted and signed.
            binding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;


            ServiceHost host = new ServiceHost(service, uri);

            // The empty relative address makes the endpoint listen at exactly the base URI.
            host.AddServiceEndpoint(interfaceService, binding, "");

            #endregion

            // The host is returned unopened; opening and closing it is left to the caller.
            return host;
        }
    }
}
