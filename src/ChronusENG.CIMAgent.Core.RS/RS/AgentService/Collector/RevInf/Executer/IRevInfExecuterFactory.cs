namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer
{
    /// <summary>
    /// IRevInfExecuterFactory
    /// </summary>
    public interface IRevInfExecuterFactory
    {
        /// <summary>
        /// SCSINF版のコマンド実行インスタンスを生成する
        /// </summary>
        /// <returns>生成したインスタンス</returns>
        IRevInfExecuter CreateRHHScsInfExecuter();

        /// <summary>
        /// IOMINF版のコマンド実行インスタンスを生成する
        /// </summary>
        /// <returns>生成したインスタンス</returns>
        IRevInfExecuter CreateRHHIOMInfExecuter();
    }
}
