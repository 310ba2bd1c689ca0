/*
 * Builds the StationInfo reply XML for GetSCSInfo from XML fragments stored by key. The
 * constructor only keeps the data, the agent address and the result. GetXml opens a ResultWriter
 * on the root element with that result and adds the AgentAddress attribute. It then writes each
 * fragment and returns the text that Close gives back.
 */
using System.Collections.Generic;
using System.Linq;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.RS.Result
{
    /// <summary>
    /// GetSCSInfoの応答XML(StationInfo)
    /// </summary>
    public class ScsInfoXml
    {
        private const string Element_Root = "StationInfo";

        private readonly IDictionary<string, string> data;
        private readonly string agentAddress;
        private readonly AgentResult result;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="data">キーとXMLのデータ</param>
        /// <param name="agentAddress">エージェントのアドレス</param>
        /// <param name="result">実行結果</param>
        public ScsInfoXml(DataDictionary data, string agentAddress, AgentResult result)
        {
            this.data = data;
            this.agentAddress = agentAddress;
            this.result = result;
        }

        /// <summary>
        /// keyのデータを先頭に、各データを含むXMLを返す。
        /// </summary>
        /// <param name="key">先頭に置くデータのキー</param>
        /// <returns>StationInfoのXML</returns>
        public string GetXml(string key)
        {
            using (var writer = new ResultWriter(Element_Root, result))
            {
                writer.WriteAttributeString("AgentAddress", agentAddress);
                // OrderBy is stable, so the fragment whose key equals key comes first and the rest
                // keep the dictionary's order. For keys A, B, C and key B, the output is B, A, C.
                // If no key matches, the order does not change. WriteRaw writes fragments without
                // escaping.
                foreach (var item in data.OrderBy(x => x.Key == key ? 0 : 1))
                {
                    writer.WriteRaw(item.Value);
                }
                return writer.Close();
            }
        }
    }
}
