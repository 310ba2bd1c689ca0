// Stand-in for the CIM Agent framework (ChronusENG.CIMAgent.Core.AgentService): licence source and collector, result data models.
// The licence source stand-in (LicenseAccessExecuter) always refuses: no licence at all.
using System.Collections.Generic;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.DataModel;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector
{
    /// <summary>
    /// 共通の情報取得オブジェクトのファクトリ
    /// </summary>
    public interface ICollectorFactory
    {
    }

    /// <summary>
    /// 共通の情報取得オブジェクトのファクトリ
    /// </summary>
    public class CollectorFactory : ICollectorFactory
    {
    }

    /// <summary>
    /// サービスプロキシのファクトリ
    /// </summary>
    public interface IServiceProxyFactory<T>
    {
        T Create(string ipAddress);
    }

    /// <summary>
    /// ライセンスの情報源
    /// </summary>
    public interface ILicenseAccessExecuter
    {
        /// <summary>
        /// このPCがライセンスを持つか
        /// </summary>
        bool HasLicense(string licenseName);

        /// <summary>
        /// ステーションの製品のライセンス名(productNameがnullなら全製品)
        /// </summary>
        IList<string> GetLicenses(string productName, string stationName);
    }

    /// <summary>
    /// ライセンスの情報源の代役: 常に拒否する(ライセンスは一つも無い)。
    /// </summary>
    public class LicenseAccessExecuter : ILicenseAccessExecuter
    {
        public bool HasLicense(string licenseName)
        {
            return false;
        }

        public IList<string> GetLicenses(string productName, string stationName)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// ライセンス情報の収集
    /// </summary>
    public interface ILicenseCollector
    {
        bool HasLicense(string licenseName);

        ILicensesData GetLicenses(string productName, string stationName, bool chs5100Flag);
    }

    /// <summary>
    /// ライセンスの情報源に問い合わせてライセンス情報を収集する。
    /// </summary>
    public class LicenseCollector : ILicenseCollector
    {
        private readonly ILicenseAccessExecuter executer;

        public LicenseCollector(ILicenseAccessExecuter executer)
        {
            this.executer = executer ?? new LicenseAccessExecuter();
        }

        public bool HasLicense(string licenseName)
        {
            return executer.HasLicense(licenseName);
        }

        public ILicensesData GetLicenses(string productName, string stationName, bool chs5100Flag)
        {
            var licenses = new LicensesData(AgentResult.Success) { StationName = stationName, CHS5100Flag = chs5100Flag };
            foreach (var name in executer.GetLicenses(productName, stationName))
            {
                licenses.AddData(new LicenseData { ProductName = productName, Name = name });
            }
            return licenses;
        }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.DataModel
{
    /// <summary>
    /// 結果コードとデータの一覧
    /// </summary>
    public interface IResultData<T>
    {
        AgentResult Result { get; }

        IList<T> Datas { get; }
    }

    /// <summary>
    /// 結果コードとデータの一覧
    /// </summary>
    public class ResultData<T> : IResultData<T>
    {
        public ResultData(AgentResult result)
        {
            Result = result;
        }

        public AgentResult Result { get; private set; }

        public IList<T> Datas { get; } = new List<T>();

        public void AddData(T data)
        {
            Datas.Add(data);
        }
    }

    public interface IRevisionsData : IResultData<RevisionData>
    {
    }

    public class RevisionsData : ResultData<RevisionData>, IRevisionsData
    {
        public RevisionsData(AgentResult result) : base(result) { }
    }

    /// <summary>
    /// 製品リビジョン
    /// </summary>
    public class RevisionData
    {
        public string Type { get; set; }
        public string Revision { get; set; }
        public string CIMRevision { get; set; }
        public bool IsEnableRevInf { get; set; }
    }

    public interface IPatchesData : IResultData<PatchData>
    {
    }

    public class PatchesData : ResultData<PatchData>, IPatchesData
    {
        public PatchesData(AgentResult result) : base(result) { }
    }

    /// <summary>
    /// パッチ
    /// </summary>
    public class PatchData
    {
        public string Name { get; set; }
        public System.DateTime InstallDate { get; set; }
        public string Version { get; set; }
    }

    public interface ILicensesData : IResultData<LicenseData>
    {
        string StationName { get; }

        bool CHS5100Flag { get; }
    }

    public class LicensesData : ResultData<LicenseData>, ILicensesData
    {
        public LicensesData(AgentResult result) : base(result) { }

        public string StationName { get; set; }

        public bool CHS5100Flag { get; set; }
    }

    /// <summary>
    /// ライセンス
    /// </summary>
    public class LicenseData
    {
        public string ProductName { get; set; }
        public string Name { get; set; }
    }
}
