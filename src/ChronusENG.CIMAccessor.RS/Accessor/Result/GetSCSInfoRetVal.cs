/*
 * Holds the reply of GetSCSInfo: the result XML and the named attachments, both serialized as data
 * members. The one-argument constructor passes null on to the two-argument one. That constructor
 * copies any given attachments into a new Dictionary, so later changes to the caller's dictionary
 * do not reach this object. A null argument gives an empty dictionary, so a newly constructed
 * reply has Attachments that is not null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Result
{
    /// <summary>
    /// GetSCSInfoの結果
    /// </summary>
    [DataContract]
    public class GetSCSInfoRetVal
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="xml">結果のXML</param>
        public GetSCSInfoRetVal(string xml)
            : this(xml, null)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="xml">結果のXML</param>
        /// <param name="attachments">添付ファイル</param>
        public GetSCSInfoRetVal(string xml, IDictionary<string, string> attachments)
        {
            Xml = xml;
            Attachments = attachments == null ? new Dictionary<string, string>() : new Dictionary<string, string>(attachments);
        }

        /// <summary>
        /// 結果のXML
        /// </summary>
        [DataMember]
        public string Xml { get; set; }

        /// <summary>
        /// 添付ファイル(名前と内容)
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Attachments { get; set; }
    }
}
