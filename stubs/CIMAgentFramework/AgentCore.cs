// Stand-in for the CIM Agent framework (ChronusENG.CIMAgent.Core): add-on base classes, service settings and lock, revision attribute.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.DataModel;
using Welbetor.IA.iPCS.ChronusENG.Log;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core
{
    /// <summary>
    /// ホストが読み込んだアドオンの名前とリビジョン
    /// </summary>
    public static class AgentRevision
    {
        public static IDictionary<string, string> AddOnRevisions { get; } = new Dictionary<string, string>();
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AddOn
{
    /// <summary>
    /// ホストが読み込むアドオンの基底
    /// </summary>
    public abstract class CIMAgentAddOn
    {
        public bool IsEnable { get; set; }

        public string Name { get; set; }

        public string Revision { get; set; }

        public abstract AddOnFunctions CreateFunction();

        public abstract ServiceHost CreateAccessorService();

        public abstract ServiceHost CreateAgentService();
    }

    /// <summary>
    /// ホストが呼ぶアドオンの機能
    /// </summary>
    public abstract class AddOnFunctions
    {
        public abstract IRevisionsData GetRevisions();

        public abstract IPatchesData GetPatches();

        public abstract ILicensesData GetLicenses(string targetStation);

        public abstract AdditionalDataConfig GetAdditionalDataConf();
    }

    /// <summary>
    /// 追加情報取得指示
    /// </summary>
    public abstract class AdditionalDataConfig
    {
        protected string rootFolderPath;
        protected XmlDocument doc;
        protected EnumIdNamePair<AdditionalDataType> additionalDataTypePair;

        public abstract string GetRootFolderPath();

        public abstract string GetExcecutableConfig();

        public abstract string GetFileConfig();

        public abstract string GetPerformanceCounterConfig();

        public abstract string GetRegistryConfig();
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService
{
    /// <summary>
    /// サービスの待ち受けポート(環境変数 CIMAGENT_SERVICE_PORT、既定 50100)とバインディング
    /// </summary>
    public class CIMAgentConfiguration4Agent
    {
        public const string Setting_ServicePort = "CIMAGENT_SERVICE_PORT";
        public const int DefaultPort = 50100;

        public void GetCIMAgentServerBinding(out int port, out NetTcpBinding binding)
        {
            port = ReadPort(Setting_ServicePort);
            binding = CreateBinding();
        }

        internal static int ReadPort(string setting)
        {
            int port;
            return int.TryParse(Environment.GetEnvironmentVariable(setting), out port) ? port : DefaultPort;
        }

        internal static NetTcpBinding CreateBinding()
        {
            return new NetTcpBinding { MaxReceivedMessageSize = 16 * 1024 * 1024 };
        }
    }

    /// <summary>
    /// プロセス内でエージェントの呼び出しを一つずつにする。
    /// </summary>
    public class CIMAgentServiceLock : IDisposable
    {
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        public CIMAgentServiceLock()
        {
            Gate.Wait();
        }

        public void Dispose()
        {
            Gate.Release();
        }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService
{
    /// <summary>
    /// 接続先エージェントのポート(環境変数 CIMAGENT_AGENT_PORT、既定 50100)とサーバに合わせたバインディング
    /// </summary>
    public class CIMAgentAccessConfiguration
    {
        public const string Setting_AgentPort = "CIMAGENT_AGENT_PORT";

        public void GetBinding(string ipAddress, out int port, out NetTcpBinding binding)
        {
            port = AgentService.CIMAgentConfiguration4Agent.ReadPort(Setting_AgentPort);
            binding = AgentService.CIMAgentConfiguration4Agent.CreateBinding();
        }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.Utility
{
    /// <summary>
    /// サポートリビジョンの属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class SupportedRevisionAttribute : Attribute
    {
        private readonly string revision;
        private readonly bool isRevInfNecessary;

        public SupportedRevisionAttribute(string revision, bool isRevInfNecessary)
        {
            this.revision = revision;
            this.isRevInfNecessary = isRevInfNecessary;
        }

        /// <summary>
        /// RevInfが必要で有効でない時、または製品リビジョンが指定より古い時はfalse(指定が空ならどのリビジョンでもよい)
        /// </summary>
        public bool IsSupported(string productRevision, bool isEnableRevInf)
        {
            if (isRevInfNecessary && !isEnableRevInf)
            {
                return false;
            }
            return string.IsNullOrEmpty(revision) || string.CompareOrdinal(productRevision ?? string.Empty, revision) >= 0;
        }
    }

    /// <summary>
    /// 使用中のプロキシの障害をログに書く。プロキシのチャネルが作れない(接続できない)時は通信エラー。
    /// </summary>
    public class CommunicationObserver : IDisposable
    {
        private readonly ICommunicationObject communicationObject;
        private readonly ILogger logger;

        public CommunicationObserver(ICommunicationObject communicationObject, ILogger logger)
        {
            this.logger = logger;
            try
            {
                if (communicationObject != null)
                {
                    communicationObject.Faulted += OnFaulted;
                    this.communicationObject = communicationObject;
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Mono connects when the channel of the proxy is made: the agent cannot be reached.
                throw new CIMAgentException(AgentResult.AgentError, ErrorCodeDetailCIMAgent.AgentServiceCommunicationError,
                    "Cannot connect to the agent.", e);
            }
        }

        /// <summary>
        /// 現在のWCF呼び出し元のチャネルが開いていなければ例外を投げる(呼び出しの中でなければ何もしない)。
        /// </summary>
        public static void ThrowIfChannelNotOpened()
        {
            var context = OperationContext.Current;
            if (context != null && context.Channel.State != CommunicationState.Opened)
            {
                throw new CommunicationObjectAbortedException("The channel of the caller is " + context.Channel.State + ".");
            }
        }

        public void Dispose()
        {
            if (communicationObject != null)
            {
                communicationObject.Faulted -= OnFaulted;
            }
        }

        private void OnFaulted(object sender, EventArgs e)
        {
            logger.Warn("Communication faulted: {0}", sender);
        }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Utility
{
    /// <summary>
    /// 再試行の回数判定
    /// </summary>
    public class RetryChecker
    {
        private const int MaxRetry = 2;
        private int count;

        public bool ShallRetry(bool always)
        {
            return always || count < MaxRetry;
        }

        public void CountUp()
        {
            count++;
        }
    }
}
