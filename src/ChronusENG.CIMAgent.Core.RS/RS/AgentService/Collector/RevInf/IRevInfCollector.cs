using System.Collections.Generic;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;


namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf
{
    /// <summary>
    /// IRevInfCollector
    /// </summary>
    public interface IRevInfCollector
    {
        /// <summary>
        /// ステーション情報を取得し、戻り値としてAgent結果を返却する
        /// </summary>
        /// <param name="argumentXml">XML形式文字列</param>
        /// <param name="xml">AgentAddress情報が付加されたXML形式文字列(結果として受け取る)</param>
        /// <returns>Agentの処理結果</returns>
        AgentResult GetInfo(string argumentXml,out string xml, out IDictionary<string, string> attachments);
    }
}
