namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer
{
    /// <summary>
    /// Revinfコマンド呼び出し処理のインターフェース
    /// </summary>
    public interface IRevInfExecuter
    {
        /// <summary>
        /// サブプロセスを起動し、処理を実行する。
        /// </summary>
        /// <param name="arguments">実行する処理に渡す引数を文字列で設定する。</param>
        void Execute(string arguments);

        /// <summary>
        /// 実行結果のファイル格納フォルダパスを取得する。
        /// </summary>
        /// <returns>実行結果のファイル格納フォルダパス。</returns>
        string GetOutputFolderPath();

        /// <summary>
        /// 出力ファイル格納先フォルダパスを設定する
        /// <para/>
        /// 本メソッドを呼び出さない場合、各プロダクト毎の規定の
        /// プロダクトデータ格納先フォルダパスにファイル出力を行う。
        /// </summary>
        /// <param name="outputFolder">出力ファイル格納先フォルダパス</param>
        /// <remarks>apiコマンドによる出力フォルダ指定不可対策</remarks>
        void SetOutputFolderPath(string outputFolder);
    }
}
