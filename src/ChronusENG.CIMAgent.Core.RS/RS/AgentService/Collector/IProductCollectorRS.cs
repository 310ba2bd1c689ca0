using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.DataModel;


namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector
{
    /// <summary>
    /// IProductCollectorRS
    /// </summary>
    public interface IProductCollectorRS
    {
        /// <summary>
        /// メジャーリビジョンをStudio Toolsから取得する
        /// </summary>
        /// <returns>一番最初のアイテム名。見つけられなかった時はnullが返ります</returns>
        string GetProductRevision();

        /// <summary>
        /// ステーション情報がサポートされているか確認する
        /// </summary>
        /// <returns>ステーション情報をサポートしている場合はtrue、そうでない場合はfalse</returns>
        bool IsSupportedRevInf();

        /// <summary>
        /// プロダクトリビジョンを取得します
        /// </summary>
        /// <returns>プロダクトリビジョンを取得します</returns>
        IRevisionsData GetRevision();

        /// <summary>
        /// プロダクトパッチ情報を取得します
        /// </summary>
        /// <returns>プロダクトパッチ情報を取得します</returns>
        IPatchesData GetPatches();
    }
}
