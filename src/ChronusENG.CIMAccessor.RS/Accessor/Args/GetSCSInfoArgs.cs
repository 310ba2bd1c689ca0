/*
 * Carries the arguments of a GetSCSInfo call across the data contract. AddressXml holds the target
 * SCS addresses and modules as XML, beside the agent address and project ID inherited from
 * ArgsBase. GetAddressXmlString returns that XML unchanged, and ToString puts all three into one
 * line for logs.
 */
using System.Runtime.Serialization;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.Args;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Args
{
    /// <summary>
    /// GetSCSInfoの引数
    /// </summary>
    [DataContract]
    public class GetSCSInfoArgs : ArgsBase
    {
        /// <summary>
        /// 対象SCSのアドレスとモジュール(RevInfArgumentsのXML)
        /// </summary>
        [DataMember]
        public string AddressXml { get; set; }

        /// <summary>
        /// 対象SCSのアドレスとモジュールのXMLを取得
        /// </summary>
        /// <returns>RevInfArgumentsのXML</returns>
        public string GetAddressXmlString()
        {
            return AddressXml;
        }

        /// <summary>
        /// ログ用の文字列
        /// </summary>
        public override string ToString()
        {
            // If GlobalADProjectID is null, string.Format writes an empty slot instead of
            // throwing.
            return string.Format("AgentAddress={0}, GlobalADProjectID={1}, Address={2}",
                AgentAddress, GlobalADProjectID == null ? null : GlobalADProjectID.Id, AddressXml);
        }
    }
}
