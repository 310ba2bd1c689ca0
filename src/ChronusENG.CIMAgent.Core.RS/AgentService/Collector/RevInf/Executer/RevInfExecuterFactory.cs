/*
 * Builds the two executers behind IRevInfExecuterFactory, so callers get each tool runner without
 * naming its concrete class.
 */
namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer
{
    /// <summary>
    /// コマンド実行インスタンスを生成する
    /// </summary>
    public class RevInfExecuterFactory : IRevInfExecuterFactory
    {
        /// <summary>
        /// SCSINF版のコマンド実行インスタンスを生成する
        /// </summary>
        /// <returns>生成したインスタンス</returns>
        public IRevInfExecuter CreateRHHScsInfExecuter()
        {
            return new RHHScsInfExecuter();
        }

        /// <summary>
        /// IOMINF版のコマンド実行インスタンスを生成する
        /// </summary>
        /// <returns>生成したインスタンス</returns>
        public IRevInfExecuter CreateRHHIOMInfExecuter()
        {
            // Each call returns a new instance, so separate runs share no executer state.
            return new RHHIOMInfExecuter();
        }
    }
}
