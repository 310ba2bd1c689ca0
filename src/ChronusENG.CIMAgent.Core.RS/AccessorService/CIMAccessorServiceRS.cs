/*
 * Serves a WCF request for SCS revision and license information. It first checks that the client
 * is local and has access rights for the given project ID. It then calls the RS agent accessor for
 * the station's revision data and the broker for its licenses, and merges both into one XML
 * result. Revision attachments are folded into a single text or CSV attachment: the main file
 * first, then module files in a fixed module order. Each request gets a header holder carrying the
 * machine name, a fresh request ID and the add-on revisions, and the headers returned are logged
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Xml;
using Welbetor.IA.iPCS.ChronusENG.Log;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.RS.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AccessorService
{
    /// <summary>
    /// CIMAccessorService for RS
    /// </summary>
    [ServiceBehavior(
        IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.PerCall)]
    public class CIMAccessorServiceRS : ICIMAccessorServiceRS
    {
        /// <summary>
        /// Matches the signature of ICIMAgentAccessorRS.GetSCSInfo, so GetSCSInfo can pass that
        /// method group straight to GetRevInfo.
        /// </summary>
        private delegate AgentResult StnIOMRevInfDelegate(string arguments, out string xml, out IDictionary<string, string> attachments, WCFInfoHolder holder);

        /// <summary>
        /// Logger
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// Resolves an RS accessor per agent address string; it defaults to the shared
        /// CIMAgentAccessorFactoryRS instance.
        /// </summary>
        private IAgentAccessorFactory<ICIMAgentAccessorRS> factoryForCIMAgentRS;

        /// <summary>
        /// ICIMAgentAccessorBroker
        /// </summary>
        private ICIMAgentAccessorBroker innerAccessor;

        /// <summary>
        /// Read once per process and sent as the PC name header on every request.
        /// </summary>
        private static readonly string PCName = Environment.MachineName;

        /// <summary>
        /// Passes nulls so that both the default broker and the default factory are used.
        /// </summary>
        public CIMAccessorServiceRS()
            : this(null, null)
        {
        }

        /// <summary>
        /// Prefix for the combined attachment name; GetRevInfo appends the chosen extension, which
        /// gives RevInf.txt or RevInf.csv.
        /// </summary>
        private string attachmentRevInfName = "RevInf";

        /// <summary>
        /// Constructor
        /// </summary>
        public CIMAccessorServiceRS(ICIMAgentAccessorBroker innerAccessor = null, IAgentAccessorFactory<ICIMAgentAccessorRS> factoryForCIMAgentRS = null)
        {
            // Each null argument falls back to its own default, so callers may inject either
            // dependency alone.
            if (innerAccessor == null)
            {
                innerAccessor = new CIMAgentAccessorBroker();
            }

            this.innerAccessor = innerAccessor;

            if (factoryForCIMAgentRS == null)
            {
                factoryForCIMAgentRS = CIMAgentAccessorFactoryRS.Instance;
            }

            this.factoryForCIMAgentRS = factoryForCIMAgentRS;

            logger = LoggerManager.Instance.GetLoggerByObject(this);
        }

        /// <summary>
        /// SCSのリビジョン情報とライセンス情報を取得します。
        /// </summary>
        /// <param name="args">メソッド引数</param>
        /// <returns>実行結果</returns>
        public GetSCSInfoRetVal GetSCSInfo(GetSCSInfoArgs args)
        {
            if (args == null)
            {
                // Thrown before the try block, so it is not turned into a result XML.
                throw new ArgumentNullException("args");
            }

            using (var methodLogger = new MethodLogger(logger, args.ToString(), MethodBase.GetCurrentMethod().Name))
            {
                ICIMAgentAccessorRS accessor = factoryForCIMAgentRS.GetAccessor(args.GetAgentAddressString());
                // Seeds the result from whether an accessor was found; GetRevInfo then overwrites
                // it, and it is later combined with the license result.
                AgentResult agentResult = accessor == null ? AgentResult.SYSTEM_ERROR : AgentResult.NORMAL_END;
                var attachments = new AttachmentsDictionary();
                var data = new DataDictionary();
                // Key under which the revision XML is stored in data, and the name stem of the
                // main attachment file.
                var key = "SCSRevInf";
                try
                {
                    // ローカル通信であるかを確認
                    innerAccessor.ThrowIfClientIsNotLocal();

                    // プロジェクトID込みアクセス権確認
                    throwIfNoIDAAccessPermission(args.GlobalADProjectID);

                    // 実行結果
                    var holder = CreateWCFInfoHolder(MethodBase.GetCurrentMethod().Name);
                    // The list FIO, NIO, NIU fixes the order in which module attachment files
                    // follow the main file.
                    agentResult = GetRevInfo(accessor.GetSCSInfo, args.GetAddressXmlString(), key, new List<string> { "FIO", "NIO", "NIU" }, attachments, data, holder);
                    // The license query uses a station name built from the address XML, e.g.
                    // SCS0102 for domain 1, station 2.
                    var licenses = innerAccessor.GetLicenses(new GetLicensesArgs(GetStationName(args.GetAddressXmlString(), "SCS"), args.AgentAddress), holder);
                    data = data.Merge(licenses.Data);
                    // Keeps the worse of the two results, so a license failure is reported even
                    // when the revision data succeeded.
                    agentResult = AgentResultPriority.GetWorstResult(agentResult, licenses.AgentResult);

                    // WCFヘッダの実行結果をログに記録
                    RecordWCFHeaderResult(holder);
                }
                catch (CIMUserAuthenticationException exc)
                {
                    logger.Error("GetSCSInfo is failed with CIMUserAuthenticationException.", exc);
                    methodLogger.Result = exc.Message;
                    // An authorization failure returns only an error XML with no attachments,
                    // unlike other failures, which still return whatever data was gathered.
                    return new GetSCSInfoRetVal(new ErrorXml("StationInfo", exc.Result).GetXml(""));
                }
                catch (CIMException exc)
                {
                    logger.Error("GetSCSInfo is failed with CIMException.", exc);
                    methodLogger.Result = exc.Message;
                    agentResult = exc.Result;
                }
                catch (Exception exc)
                {
                    logger.Error("GetSCSInfo is failed with Exception.", exc);
                    methodLogger.Result = exc.Message;
                    agentResult = AgentResult.SYSTEM_ERROR;
                }

                // Also reached after a non-authorization failure, so partial data such as revision
                // XML gathered before a failed license call is still returned.
                return new GetSCSInfoRetVal(new ScsInfoXml(data, args.GetAgentAddressString(), agentResult).GetXml(key), attachments);
            }
        }

        /// <summary>
        /// Throws CIMUserAuthenticationException so that GetSCSInfo handles the failure on its
        /// short error path.
        /// </summary>
        private void throwIfNoIDAAccessPermission(GlobalADProjectID projectId)
        {
            if (!innerAccessor.HasAccessRights(projectId))
            {
                throw new CIMUserAuthenticationException(AgentResult.NO_AUTHORITY, ErrorCodeDetailCIMAgent.NoIDAAccessPermission,
                    "No IDA Access Permission.");
            }
        }

        /// <summary>
        /// Calls the accessor and always stores its XML under key in data. On any state other than
        /// NORMAL_END, that XML is replaced by an error XML built from the state and the returned
        /// text. One combined attachment is added only on success with attachments present.
        /// </summary>
        private AgentResult GetRevInfo(StnIOMRevInfDelegate revinf, string arguments, string key, List<string> order,
            IDictionary<string, string> attachments, IDictionary<string, string> data, WCFInfoHolder holder)
        {
            var xml = string.Empty;
            
            logger.Info("RevInf Arguments:\r\n" + arguments);
            IDictionary<string, string> comAttachments;
            var state = revinf.Invoke(arguments, out xml, out comAttachments, holder);
            if (state != AgentResult.NORMAL_END)
            {
                xml = innerAccessor.CreateErrorXml(key, state, xml);
            }
            else if (comAttachments != null)
            {
                string name;
                string content;
                CombineAttachments(key, comAttachments, order, out name, out content);
                attachments.Add(attachmentRevInfName + Path.GetExtension(name), content);
            }

            data.Add(key, xml);

            return state;
        }

        /// <summary>
        /// Reads the first Domain and Station text nodes anywhere in the address XML; a missing or
        /// non-numeric value counts as 0. Malformed XML makes LoadXml throw, which GetSCSInfo
        /// reports as SYSTEM_ERROR.
        /// </summary>
        private string GetStationName(string addressXml, string basename)
        {
            logger.Info("GetStationName:" + addressXml);
            var domain = 0;
            var station = 0;

            var doc = new XmlDocument();
            doc.LoadXml(addressXml);
            XmlNode domNode = doc.SelectSingleNode("//Domain/text()");
            if (domNode != null && !int.TryParse(domNode.Value, out domain))
            {
                domain = 0;
            }

            XmlNode stnnode = doc.SelectSingleNode("//Station/text()");
            if (stnnode != null && !int.TryParse(stnnode.Value, out station))
            {
                station = 0;
            }

            // The format 00 pads to at least two digits: domain 1 with station 12 gives SCS0112,
            // while domain 123 with station 12 gives SCS12312.
            return string.Format("{0}{1:00}{2:00}", basename, domain, station);
        }

        /// <summary>
        /// Uses .csv if key plus .csv is among the attachment names, and .txt otherwise; only files
        /// with the chosen extension are combined.
        /// </summary>
        private void CombineAttachments(string key, IDictionary<string, string> attachments, List<string> modules, out string name, out string content)
        {
            var names = new List<string>(attachments.Keys);
            var ext = ".txt";
            if (names.Contains(key + ".csv"))
            {
                ext = ".csv";
            }

            name = key + ext;
            var sb = new StringBuilder();
            string data;
            // The main file is written first when present; its absence is not an error.
            if (attachments.TryGetValue(name, out data))
            {
                sb.AppendLine(data);
            }

            foreach (var module in modules)
            {
                CombineModules(attachments, names, module, ext, sb);
            }

            content = sb.ToString();
        }

        private static void CombineModules(IDictionary<string, string> attachments, List<string> keys, string key, string ext, StringBuilder sb)
        {
            // Matches names such as FIO-1.txt for module FIO. The sort is by string, so FIO-10
            // comes before FIO-2.
            var files = keys.FindAll(x => x.StartsWith(key + "-") && x.EndsWith(ext));

            files.Sort();
            foreach (var file in files)
            {
                string data;
                if (attachments.TryGetValue(file, out data))
                {
                    // Text files are separated by a line of 80 dashes, including before the first
                    // module file; CSV content is joined without separators.
                    if (ext == ".txt")
                    {
                        sb.AppendLine(new string('-', 80));
                    }

                    sb.AppendLine(data);
                }
            }
        }

        /// <summary>
        /// 新規にWCFのデバッグ用ヘッダ情報保持用のオブジェクトを作成するメソッドです。
        /// </summary>
        /// <param name="methodName">呼出し元のメソッド名</param>
        /// <returns>WCFのデバッグ用ヘッダ情報保持用のオブジェクト</returns>
        private WCFInfoHolder CreateWCFInfoHolder(string methodName)
        {
            var holder = new WCFInfoHolder();

            holder.AddHeaderArgs(WCFInfoHolder.WCFHeader_PC_Name, PCName);
            // The uppercased GUID is logged with the method name, so the request can be matched
            // with the result headers logged later.
            var requestId = Guid.NewGuid().ToString().ToUpper();
            logger.Info(string.Format(CultureInfo.InvariantCulture, "Create RequstID. Method={0}, ID={1}", methodName, requestId));
            holder.AddHeaderArgs(WCFInfoHolder.WCFHeader_Request_Id, requestId);

            // ToDictionary throws if an add-on revision key equals a header already added.
            holder.InputWCFHeader = holder.InputWCFHeader.Concat(AgentRevision.AddOnRevisions).ToDictionary(p => p.Key, p => p.Value);
            return holder;
        }

        private void RecordWCFHeaderResult(WCFInfoHolder holder)
        {
            // Logs each returned header group as its key followed by key=value pairs joined by
            // commas.
            foreach (var resultHeader in holder.OutputWCFHeader)
            {
                var keyValues = resultHeader.Value.Select(p =>
                    string.Format(CultureInfo.InvariantCulture, "{0}={1}", p.Key, p.Value)).ToArray();
                logger.Info(string.Format(CultureInfo.InvariantCulture, "Finish to request. [{0}]{1}",
                    resultHeader.Key, string.Join(",", keyValues)));
            }
        }
    }
}
