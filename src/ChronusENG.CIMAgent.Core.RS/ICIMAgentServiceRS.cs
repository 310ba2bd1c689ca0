using System.Collections.Generic;
using System.ServiceModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    /// <summary>
    /// ICIMAgentServiceRS
    /// </summary>
    [ServiceContract]
    public interface ICIMAgentServiceRS
    {
        /// <summary>
        /// SCS情報を取得
        /// </summary>
        /// <param name="arguments">引数(xml)</param>
        /// <param name="xml">取得した情報(xml)</param>
        /// <param name="attachments">追加情報(画像、フォント情報、PowerBuilder情報)</param>
        /// <returns>結果</returns>
        [OperationContract]
        AgentResult GetSCSInfo(string arguments, out string xml, out IDictionary<string, string> attachments);
    }
}
