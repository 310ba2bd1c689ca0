using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer;


namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector
{
    /// <summary>
    /// ICollectorFactoryRS
    /// </summary>
    public interface ICollectorFactoryRS
    {
        /// <summary>
        /// 製品情報を収集するためのProductCollectorクラスのインスタンスを返します
        /// </summary>
        /// <returns>製品情報を収集するためのProductCollectorクラスのインスタンス</returns>
        IProductCollectorRS GetProductCollector();

        /// <summary>
        /// ステーション情報を収集するためのProductCollectorクラスのインスタンスを返します
        /// </summary>
        /// <param name="revision">対象プロダクトのリビジョン</param>
        /// <returns>ステーション情報を収集するためのStationCollectorクラスのインスタンス</returns>
        IRevInfCollector GetSCSRevInfCollector(string revision);

        /// <summary>
        /// ステーション情報を収集するためのProductCollectorクラスのインスタンスを返します
        /// </summary>
        /// <param name="revision">対象プロダクトのリビジョン</param>
        /// <returns>ステーション情報を収集するためのStationCollectorクラスのインスタンス</returns>
        IRevInfCollector GetSCSIOMRevInfCollector(string revision);

        /// <summary>
        /// ライセンス情報を収集するためのLicenseCollectorクラスのインスタンスを返します
        /// </summary>
        /// <returns>ライセンス情報を収集するためのLicenseCollectorクラスのインスタンス</returns>
        ILicenseCollector GetLicenseCollector();
    }
}
