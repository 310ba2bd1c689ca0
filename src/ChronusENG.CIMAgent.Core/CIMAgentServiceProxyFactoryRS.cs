/*
 * Builds a WCF client proxy for the RS agent service on a given host. It rejects a null or empty
 * address and asks the access configuration for the port and NetTcpBinding to use for that
 * address. It then logs the binding's buffer size and timeouts and returns a proxy aimed at the
 * fixed net.tcp service path on that port.
 */
namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    using System.ServiceModel;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
    using Welbetor.IA.iPCS.ChronusENG.Log;

    /// <summary>
    /// CIMAgentServiceProxy 生成Factoryクラス
    /// </summary>
    public class CIMAgentServiceProxyFactoryRS : IServiceProxyFactory<ICIMAgentServiceRS>
    {
        /// <summary>
        /// CIMAgentServiceProxy作成
        /// </summary>
        /// <param name="ipAddress">IPアドレス</param>
        /// <returns>ServiceProxyインスタンス</returns>
        /// <exception cref="System.ArgumentNullException">引数が nullreferenceの場合</exception>
        /// <exception cref="System.ArgumentException">引数が空文字の場合</exception>
        public ICIMAgentServiceRS Create(string ipAddress)
        {
            if (ipAddress == null)
            {
                throw new System.ArgumentNullException("ipAddress");
            }

            // Null was already handled above, so this branch only catches the empty string, with
            // ArgumentException.
            if (string.IsNullOrEmpty(ipAddress))
            {
                throw new System.ArgumentException("ipAddress cannot be empty.", "ipAddress");
            }

            int accessPortNumber;
            NetTcpBinding binding;
            CIMAgentAccessConfiguration accessConfiguration = new CIMAgentAccessConfiguration();
            // Port and binding come back through out parameters and are valid only after this
            // call. The SendTimeout logged below belongs to this binding, and the accessor later
            // compares against it when deciding whether a timed-out call is retried.
            accessConfiguration.GetBinding(ipAddress, out accessPortNumber, out binding);

            ILogger logger = LoggerManager.Instance.GetLoggerByObject(this);
            logger.Info(string.Format("NetTcpBinding.MaxBufferSize:{0}", binding.MaxBufferSize));
            logger.Info(string.Format("NetTcpBinding.OpenTimeout:{0}", binding.OpenTimeout));
            logger.Info(string.Format("NetTcpBinding.CloseTimeout:{0}", binding.CloseTimeout));
            logger.Info(string.Format("NetTcpBinding.SendTimeout:{0}", binding.SendTimeout));

            EndpointAddress address = new EndpointAddress(string.Format(@"net.tcp://{0}:{1}/Welbetor/CIMAgentServiceRS", ipAddress, accessPortNumber));
            return new CIMAgentServiceProxyRS(binding, address);
        }
    }
}
