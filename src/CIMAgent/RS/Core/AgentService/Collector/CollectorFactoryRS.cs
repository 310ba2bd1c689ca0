/*
 * Hands out a new collector object on each call: a product collector, a license collector, and two
 * revision-information collectors that receive the caller's revision string plus one executer
 * factory shared by this instance.
 */
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector
{
    /// <summary>
    /// 情報取得を行うオブジェクトを生成するファクトリクラス
    /// </summary>
    public class CollectorFactoryRS : ICollectorFactoryRS
    {
        /// <summary>
        /// 情報取得を行うためのオブジェクトを生成
        /// </summary>
        /// <returns>製品リビジョンにあったオブジェクト</returns>
        public IProductCollectorRS GetProductCollector()
        {
            return new ProductCollectorRS(null, null);
        }

        /// <summary>
        /// The revision string is passed on unchanged, with no null or empty check here.
        /// </summary>
        public IRevInfCollector GetSCSRevInfCollector(string revision)
        {
            return new SCSRevInfCollector(revision, factory);
        }

        public IRevInfCollector GetSCSIOMRevInfCollector(string revision)
        {
            return new SCSIOMRevInfCollector(revision, factory);
        }

        public ILicenseCollector GetLicenseCollector()
        {
            return new LicenseCollector(null);
        }

        /// <summary>
        /// The field initializer runs once per instance, so every revision collector from this
        /// instance gets the same executer factory.
        /// </summary>
        private IRevInfExecuterFactory factory = new RevInfExecuterFactory();
    }
}
