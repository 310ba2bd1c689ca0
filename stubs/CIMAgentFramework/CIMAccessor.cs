// Stand-in for the CIM Agent framework (ChronusENG.CIMAccessor): results, error codes, exceptions and their XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor
{
    /// <summary>
    /// 処理結果。値の大きい方が悪い結果。Success、NORMAL_END、AgentSuccessは同じ値。
    /// </summary>
    public enum AgentResult
    {
        NORMAL_END = 0,
        Success = 0,
        AgentSuccess = 0,
        Warning = 1,
        Nodata = 2,
        Busy = 3,
        Fail = 4,
        EngineeringAgentServerException = 5,
        AgentError = 6,
        NO_AUTHORITY = 7,
        SYSTEM_ERROR = 8,
    }

    /// <summary>
    /// 処理結果の優先度
    /// </summary>
    public static class AgentResultPriority
    {
        public static AgentResult GetWorstResult(AgentResult first, AgentResult second)
        {
            return first > second ? first : second;
        }
    }

    /// <summary>
    /// エラーコード
    /// </summary>
    [DataContract]
    public class ErrorCode
    {
        public ErrorCode(string name)
        {
            Name = name;
        }

        [DataMember]
        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// CIM Agentのエラーコード
    /// </summary>
    public static class ErrorCodeDetailCIMAgent
    {
        public static readonly ErrorCode AgentServiceCommunicationError = new ErrorCode("AgentServiceCommunicationError");
        public static readonly ErrorCode AgentServiceMethodNotFound = new ErrorCode("AgentServiceMethodNotFound");
        public static readonly ErrorCode AgentServiceTimeoutError = new ErrorCode("AgentServiceTimeoutError");
        public static readonly ErrorCode AgentServiceWcfUserAuthentificationError = new ErrorCode("AgentServiceWcfUserAuthentificationError");
        public static readonly ErrorCode InstallInfoAccessErrorRS = new ErrorCode("InstallInfoAccessErrorRS");
        public static readonly ErrorCode InternalError = new ErrorCode("InternalError");
        public static readonly ErrorCode NoIDAAccessPermission = new ErrorCode("NoIDAAccessPermission");
        public static readonly ErrorCode NoLicense2ExecuteRevInfRS = new ErrorCode("NoLicense2ExecuteRevInfRS");
        public static readonly ErrorCode PatchFileAccessDeniedRS = new ErrorCode("PatchFileAccessDeniedRS");
        public static readonly ErrorCode RevInfLaunchErrorRS = new ErrorCode("RevInfLaunchErrorRS");
        public static readonly ErrorCode RevInfOutputFileErrorRS = new ErrorCode("RevInfOutputFileErrorRS");
        public static readonly ErrorCode RevInfOutputFileNotExistRS = new ErrorCode("RevInfOutputFileNotExistRS");
        public static readonly ErrorCode SCSInvalidRequest = new ErrorCode("SCSInvalidRequest");
        public static readonly ErrorCode SCSIoModuleFailed = new ErrorCode("SCSIoModuleFailed");
        public static readonly ErrorCode SCSProcessorModuleFailed = new ErrorCode("SCSProcessorModuleFailed");
    }

    /// <summary>
    /// CIMの例外
    /// </summary>
    public class CIMException : Exception
    {
        public CIMException(AgentResult result, ErrorCode errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Result = result;
            ErrorCode = errorCode;
        }

        public AgentResult Result { get; private set; }

        public ErrorCode ErrorCode { get; private set; }
    }

    /// <summary>
    /// CIM Agentの例外
    /// </summary>
    public class CIMAgentException : CIMException
    {
        public CIMAgentException(AgentResult result, ErrorCode errorCode, string message, Exception innerException = null)
            : base(result, errorCode, message, innerException)
        {
        }
    }

    /// <summary>
    /// 利用者認証の例外
    /// </summary>
    public class CIMUserAuthenticationException : CIMException
    {
        public CIMUserAuthenticationException(AgentResult result, ErrorCode errorCode, string message, Exception innerException = null)
            : base(result, errorCode, message, innerException)
        {
        }
    }

    /// <summary>
    /// CIM Agentが失敗時に応答する例外XML
    /// </summary>
    public static class ExceptionXml
    {
        private const string Element_Root = "CIMException";
        private const string Element_Message = "Message";

        public static string CreateExceptionXml(CIMAgentException exception, string methodName)
        {
            return CreateExceptionXml(exception, methodName, exception.Result, exception.ErrorCode);
        }

        public static string CreateExceptionXml(Exception exception, string methodName, AgentResult result, ErrorCode errorCode)
        {
            using (var writer = new ResultWriter(Element_Root, result))
            {
                writer.WriteAttributeString("ErrorCode", errorCode);
                writer.WriteAttributeString("Method", methodName);
                for (var e = exception; e != null; e = e.InnerException)
                {
                    writer.WriteElementString(Element_Message, e.Message);
                }
                return writer.Close();
            }
        }

        public static IList<string> GetExceptionList(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return new List<string>();
            }
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.SelectNodes("//" + Element_Root + "/" + Element_Message).Cast<XmlNode>().Select(n => n.InnerText).ToList();
        }
    }

    /// <summary>
    /// 応答データ(キーとXML)
    /// </summary>
    public class DataDictionary : Dictionary<string, string>
    {
        public DataDictionary Merge(IDictionary<string, string> other)
        {
            var merged = new DataDictionary();
            foreach (var pair in this.Concat(other ?? new Dictionary<string, string>()))
            {
                merged[pair.Key] = pair.Value;
            }
            return merged;
        }
    }

    /// <summary>
    /// 添付ファイル(名前と内容)
    /// </summary>
    public class AttachmentsDictionary : Dictionary<string, string>
    {
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Result
{
    /// <summary>
    /// エラー応答のXML
    /// </summary>
    public class ErrorXml
    {
        private readonly string root;
        private readonly AgentResult result;

        public ErrorXml(string root, AgentResult result)
        {
            this.root = root;
            this.result = result;
        }

        /// <summary>
        /// ルート要素の中にXMLを入れて返す。
        /// </summary>
        public string GetXml(string innerXml)
        {
            using (var writer = new ResultWriter(root, result))
            {
                writer.WriteRaw(innerXml);
                return writer.Close();
            }
        }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor
{
    /// <summary>
    /// プロジェクトID
    /// </summary>
    [DataContract]
    public class GlobalADProjectID
    {
        [DataMember]
        public string Id { get; set; }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.Args
{
    /// <summary>
    /// アクセサのメソッド引数の基底
    /// </summary>
    [DataContract]
    public class ArgsBase
    {
        [DataMember]
        public string AgentAddress { get; set; }

        [DataMember]
        public GlobalADProjectID GlobalADProjectID { get; set; }

        public string GetAgentAddressString()
        {
            return AgentAddress;
        }
    }
}
