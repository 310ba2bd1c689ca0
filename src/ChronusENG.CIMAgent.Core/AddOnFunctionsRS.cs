/*
 * Supplies revision, patch and license data for the RS product line, plus a fixed additional-data
 * config, by delegating to collectors from an RS-specific collector factory. The constructor fills
 * any missing factory with a default and looks up the logger. Each query method opens a
 * MethodLogger, asks the factory for a collector on that call, and returns its result. On failure
 * it records the exception message on the MethodLogger and rethrows.
 */
namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AddOn;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.DataModel;
    using Welbetor.IA.iPCS.ChronusENG.Log;
    using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;
    using System;
    using System.Reflection;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AccessorService;

    /// <summary>
    /// AddOnFunctionsクラス
    /// </summary>
    public class AddOnFunctionsRS : AddOnFunctions
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// RS用コレクターファクトリー
        /// </summary>
        private ICollectorFactoryRS rsFactory;

        /// <summary>
        /// 共通コレクターファクトリー
        /// </summary>
        private ICollectorFactory commonFactory;

        /// <summary>
        /// AddOnFunctionsクラスデフォルトコンストラクタ
        /// </summary>
        public AddOnFunctionsRS()
            : this(null, null)
        {
        }

        /// <summary>
        /// AddOnFunctionsクラスコンストラクタ
        /// </summary>
        /// <param name="factory">コレクターファクトリー</param>
        /// <param name="commonFactory">共通コレクターファクトリー。</param>
        /// <remarks>テストコードで使用</remarks>
        public AddOnFunctionsRS(ICollectorFactoryRS factory = null, ICollectorFactory commonFactory = null)
        {
            // Either factory may be passed in for tests. A null argument, including both nulls
            // from the parameterless constructor, is replaced by the default implementation, so
            // rsFactory and commonFactory are never null after construction.
            if(null == factory)
            {
                factory = new CollectorFactoryRS();
            }
            this.rsFactory = factory;

            if (null == commonFactory)
            {
                commonFactory = new CollectorFactory();
            }
            this.commonFactory = commonFactory;

            this.logger = LoggerManager.Instance.GetLoggerByObject(this);
        }

        /// <summary>
        /// リビジョン情報取得
        /// </summary>
        /// <returns>リビジョン情報</returns>
        public override IRevisionsData GetRevisions()
        {
            using (MethodLogger watcher = new MethodLogger(logger, MethodInfo.GetCurrentMethod().Name, (IClientContext)null))
            {
                try
                {
                    // The product collector is requested from the factory on every call rather
                    // than kept in a field.
                    return this.rsFactory.GetProductCollector().GetRevision();
                }
                catch (Exception e)
                {
                    // The message is stored on the watcher before rethrowing so the MethodLogger
                    // holds the failure reason when the using block disposes it. The bare throw
                    // keeps the original stack trace for the caller.
                    watcher.Result = e.Message;
                    throw;
                }
            }
        }

        /// <summary>
        /// パッチ情報取得
        /// </summary>
        /// <returns>パッチ情報</returns>
        public override IPatchesData GetPatches()
        {
            using (MethodLogger watcher = new MethodLogger(logger, MethodInfo.GetCurrentMethod().Name, (IClientContext)null))
            {
                try
                {
                    return this.rsFactory.GetProductCollector().GetPatches();
                }
                catch (Exception e)
                {
                    watcher.Result = e.Message;
                    throw;
                }
            }
        }

        /// <summary>
        /// ライセンス情報取得
        /// </summary>
        /// <param name="targetStation">対象ステーション</param>
        public override ILicensesData GetLicenses(string targetStation)
        {
            using (MethodLogger watcher = new MethodLogger(logger, MethodInfo.GetCurrentMethod().Name, (IClientContext)null))
            {
                try
                {
                    ILicenseCollector collector = this.rsFactory.GetLicenseCollector();

                    bool isCHS5100licese = false;

                    // Only station names starting with "SCS" check for CHS5100, and the flag is
                    // true when that license is absent. For example, "SCS0101" without CHS5100
                    // gives true, while any other name always gives false. A null targetStation
                    // throws at StartsWith and goes through the catch below.
                    if(targetStation.StartsWith("SCS"))
                    {
                        isCHS5100licese = !(collector.HasLicense("CHS5100"));
                    }

                    return collector.GetLicenses("ProSafe-RS", targetStation, isCHS5100licese);
                }
                catch (Exception e)
                {
                    watcher.Result = e.Message;
                    throw;
                }
            }
        }

        /// <summary>
        ///　追加情報取得指示ファイル取得
        /// </summary>
        /// <returns>追加情報取得指示ファイル</returns>
        public override AdditionalDataConfig GetAdditionalDataConf()
        {
            // Returns a new config object on each call, with no logging or exception handling.
            return new SystemDefinedAdditionalDataConfigRS();
        }
    }
}
