// Stand-in for the CIM Agent framework (ChronusENG.CIMAgent.Core.AccessorService.Accessor): the broker of the accessor services.
// Access rights stand in for the sign-in service and are granted; licences come from the (refusing) licence source.
using System.ServiceModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor
{
    /// <summary>
    /// 下位Agentのアクセサのファクトリ
    /// </summary>
    public interface IAgentAccessorFactory<T>
    {
        T GetAccessor(string ipAddress);
    }

    /// <summary>
    /// アクセササービスの共通処理
    /// </summary>
    public interface ICIMAgentAccessorBroker
    {
        void ThrowIfClientIsNotLocal();

        bool HasAccessRights(GlobalADProjectID projectId);

        GetLicensesResult GetLicenses(GetLicensesArgs args, WCFInfoHolder holder);

        string CreateErrorXml(string key, AgentResult result, string xml);
    }

    /// <summary>
    /// アクセササービスの共通処理
    /// </summary>
    public class CIMAgentAccessorBroker : ICIMAgentAccessorBroker
    {
        public const string Key_Licenses = "Licenses";

        /// <summary>
        /// WCFの呼び出し元がこのPC(ループバック)でなければ例外を投げる(呼び出しの中でなければ何もしない)。
        /// </summary>
        public void ThrowIfClientIsNotLocal()
        {
            var context = OperationContext.Current;
            if (context == null)
            {
                return;
            }
            var remote = context.Channel.RemoteAddress;
            if (remote == null || !remote.Uri.IsLoopback)
            {
                throw new CIMUserAuthenticationException(AgentResult.NO_AUTHORITY, ErrorCodeDetailCIMAgent.NoIDAAccessPermission,
                    "The client is not on this PC: " + remote);
            }
        }

        public bool HasAccessRights(GlobalADProjectID projectId)
        {
            return true;
        }

        public GetLicensesResult GetLicenses(GetLicensesArgs args, WCFInfoHolder holder)
        {
            var licenses = new LicenseCollector(null).GetLicenses(null, args.StationName, false);
            using (var writer = new ResultWriter(Key_Licenses, licenses.Result))
            {
                writer.WriteAttributeString("StationName", licenses.StationName);
                foreach (var license in licenses.Datas)
                {
                    using (writer.WriteStartElement("License"))
                    {
                        writer.WriteAttributeString("Name", license.Name);
                    }
                }
                var data = new DataDictionary();
                data.Add(Key_Licenses, writer.Close());
                return new GetLicensesResult(licenses.Result, data);
            }
        }

        public string CreateErrorXml(string key, AgentResult result, string xml)
        {
            return new ErrorXml(key, result).GetXml(xml);
        }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Args
{
    /// <summary>
    /// ライセンス取得の引数
    /// </summary>
    public class GetLicensesArgs : ArgsBase
    {
        public GetLicensesArgs(string stationName, string agentAddress)
        {
            StationName = stationName;
            AgentAddress = agentAddress;
        }

        public string StationName { get; private set; }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Result
{
    /// <summary>
    /// ライセンス取得の結果
    /// </summary>
    public class GetLicensesResult
    {
        public GetLicensesResult(AgentResult agentResult, DataDictionary data)
        {
            AgentResult = agentResult;
            Data = data;
        }

        public AgentResult AgentResult { get; private set; }

        public DataDictionary Data { get; private set; }
    }
}
