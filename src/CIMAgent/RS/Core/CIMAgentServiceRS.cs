/*
 * Implements the RS agent WCF service, which answers requests for SCS revision information and
 * enriches each answer with per-module I/O details. A single instance serves every call, one at a
 * time. Each call takes the agent service lock and rewrites WCF headers. It then checks the RS
 * revision and RevInf license against the method's attribute, asks the SCS collector for base XML
 * and appends the XML and attachments that the I/O module collector returns for each module.
 * Exceptions become result codes plus error XML rather than escaping the method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.ServiceModel;
using System.Xml;
using System.Xml.XPath;

using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.Utility;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Utility.XML;
using Welbetor.IA.iPCS.ChronusENG.Log;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    /// <summary>
    /// RS対応のCIM Agent実装クラス
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    public class CIMAgentServiceRS : ICIMAgentServiceRS
    {
        /// <summary>
        /// 製品リビジョン
        /// </summary>
        private string revisionRS = String.Empty;
        /// <summary>
        /// RevInfが有効か？
        /// </summary>
        private bool isEnableRevInfRS = false;

        /// <summary>
        /// ロガー
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// 共通の情報取得オブジェクトのファクトリ
        /// </summary>
        private ICollectorFactory commonFactory;

        /// <summary>
        /// RS用の情報取得オブジェクトのファクトリ
        /// </summary>
        private ICollectorFactoryRS factory;

        /// <summary>
        /// WCFヘッダの読み書きオブジェクト
        /// </summary>
        private IWCFHeaderRW wcfHeaderRW;
        
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CIMAgentServiceRS() : this(null) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="factory">CIM Agentの動作に必要な処理を提供するなど特殊要件がある場合に
        /// 必要な処理を強化した結果を返却するインタフェースの実装を引き渡す。</param>
        public CIMAgentServiceRS(ICollectorFactoryRS factory = null, ICollectorFactory commonFactory = null, IWCFHeaderRW wcfHeaderRW = null)
        {
            // Any null argument is replaced by the default implementation, so WCF's parameterless
            // construction gets full defaults.
            if (factory == null)
            {
                factory = new CollectorFactoryRS();
            }
            if (commonFactory == null)
            {
                commonFactory = new CollectorFactory();
            }
            if (wcfHeaderRW == null)
            {
                wcfHeaderRW = new WCFHeaderRW(null);
            }
            this.factory = factory;
            this.commonFactory = commonFactory;
            this.wcfHeaderRW = wcfHeaderRW;

            logger = LoggerManager.Instance.GetLoggerByObject(this);
            // Revision and RevInf support are read here once and read again by IsSupported before
            // each guarded call.
            SetRevisions();
        }

        /// <summary>
        /// プラントのシステムデータを取得する。
        /// </summary>
        /// <param name="arguments">引数</param>
        /// <param name="attachments">取得したデータ</param>
        /// <returns>実行結果</returns>
        [SupportedRevisionAttributeRS("", true)]
        [PrincipalPermission(SecurityAction.Demand, Role = "ADS_AGENT")]
        public AgentResult GetSCSInfo(string arguments, out string xml, out IDictionary<string, string> attachments)
        {
            // MethodLogger brackets the call for logging. On failure its Result is set to the
            // exception message.
            using (var checker = new MethodLogger(logger, MethodBase.GetCurrentMethod().Name))
            {
                attachments = null;
                try
                {
                    // All the work, header handling included, runs under the service lock. The
                    // catch lies outside the using block, so the lock is released before error
                    // handling starts.
                    using (new CIMAgentServiceLock())
                    {
                        // Headers are handled before the revision check, so they are written even
                        // for requests rejected below.
                        ReadWriteWCFHeader(MethodBase.GetCurrentMethod().Name);

                        logger.Info("Arguments:\r\n" + arguments);
                        xml = String.Empty;
                        // IsSupported inspects its caller's stack frame, so it must be called
                        // directly from this method for the attribute to be found.
                        if (!this.IsSupported())
                        {
                            throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.NoLicense2ExecuteRevInfRS, "CIM Agent rejects the request because of no required license or not supported request.");
                        }

                        // Collectors are created per call for the current revision. Only a Success
                        // result with non-empty XML is enriched; any other result is returned with
                        // the base XML unchanged.
                        var ret = factory.GetSCSRevInfCollector(revisionRS).GetInfo(arguments, out xml, out attachments);
                        if (ret == AgentResult.Success && !String.IsNullOrEmpty(xml))
                        {
                            var doc = new XmlDocument();
                            doc.LoadXml(xml);
                            XPathNavigator navigator = doc.CreateNavigator();
                            // Moves to the root element so that module XML is appended as its
                            // children. xml then becomes that root's outer XML, which leaves out
                            // any XML declaration.
                            navigator.MoveToFirstChild();
                            var moduleAccess = factory.GetSCSIOMRevInfCollector(revisionRS);
                            GetIOMInfo(arguments, attachments, navigator, moduleAccess);

                            xml = navigator.OuterXml;
                        }
                        return ret;
                    }
                }
                catch (Exception exception)
                {
                    checker.Result = exception.Message;
                    // The out xml is replaced by error XML, and the returned code comes from the
                    // exception.
                    return handleException(exception, MethodBase.GetCurrentMethod().Name, out xml);
                }
            }
        }

        /// <summary>
        /// PCのシステム名を取得
        /// </summary>
        private static readonly string PCName = System.Environment.MachineName;

        /// <summary>
        /// Revisionを設定する。
        /// </summary>
        private void SetRevisions()
        {
            // Runs from the constructor and before each guarded request, so a license change is
            // picked up on the next call.
            var collector = factory.GetProductCollector();
            revisionRS = collector.GetProductRevision();
            isEnableRevInfRS = collector.IsSupportedRevInf();
        }

        /// <summary>
        /// Converts the text of the node at xpath to T with the type's TypeConverter. A null
        /// document, a missing node, unconvertible text or any exception returns defaultValue. With
        /// T as int, "12" gives 12 and "x" gives the default.
        /// </summary>
        private T GetValue<T>(XmlDocument doc, string xpath, T defaultValue)
        {
            try
            {
                if (doc != null)
                {
                    XmlNode node = doc.SelectSingleNode(xpath);
                    if (node != null)
                    {
                        TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                        if (converter != null && converter.IsValid(node.Value))
                        {
                            return (T)converter.ConvertFromString(node.Value);
                        }
                    }
                }
            }
            catch
            {
                // 設定変更を許可することで設定より対応バージョンなどを拡大している。
                // 設定ファイルに何らかの問題がある場合には初期値から変更を行わない。
            }
            return defaultValue;
        }

        /// <summary>
        /// Check supported revision.
        /// </summary>
        /// <returns></returns>
        private bool IsSupported()
        {
            // Frame 1 is the immediate caller, whose SupportedRevisionAttributeRS decides support;
            // a caller without that attribute is treated as supported.
            var stack = new StackTrace(true);
            var methodInfo = stack.GetFrame(1).GetMethod();
            var attrs = System.Attribute.GetCustomAttributes(methodInfo, typeof(SupportedRevisionAttributeRS));
            if (attrs.Length > 0)
            {
                SetRevisions();
                if (!(attrs[0] as SupportedRevisionAttributeRS).IsSupported(this.revisionRS, isEnableRevInfRS))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the attachment stored under key, or an empty string when the dictionary is null
        /// or lacks the key.
        /// </summary>
        private string GetContent(IDictionary<string, string> attachments, string key)
        {
            string content;
            if (attachments != null && attachments.TryGetValue(key, out content))
            {
                return content;
            }
            return String.Empty;
        }

        private void GetIOMInfo(string arguments, IDictionary<string, string> attachments, XPathNavigator navigator, IRevInfCollector moduleAccess)
        {
            var argDoc = new System.Xml.XmlDocument();
            // arguments must be XML. Every child element of any Modules element is one module
            // request; for example, <Modules><NIU .../></Modules> yields one NIU request.
            argDoc.LoadXml(arguments);
            var nodes = argDoc.SelectNodes("//Modules/*");
            IDictionary<string, string> ecmPrivateAttachments;
            foreach (System.Xml.XmlNode node in nodes)
            {
                string ecmElem;
                var moduleArg = this.CreateModuleArguments(node);
                AgentResult resultEcm = moduleAccess.GetInfo(moduleArg, out ecmElem, out ecmPrivateAttachments);
                // Success and Warning both contribute output. Any other result skips that module
                // without failing the whole request.
                if (resultEcm == AgentResult.Success || resultEcm == AgentResult.Warning)
                {
                    if (!String.IsNullOrEmpty(ecmElem))
                    {
                        // XPathErrorはここでは出力されないハズ。
                        navigator.AppendChild(ecmElem);
                    }
                    foreach (var item in ecmPrivateAttachments)
                    {
                        // IDictionary.Add rejects a key that is already present. Two modules
                        // returning the same attachment name therefore throw, and the request ends
                        // in handleException.
                        attachments.Add(item);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a RevInfArgument element with one IO child. Type is the module element's name,
        /// and each other attribute is copied under its new name only when the source attribute
        /// exists.
        /// </summary>
        private string CreateModuleArguments(XmlNode node)
        {
            using (IXmlWriterWithEncoding writer = new XmlWriterWithEncoding())
            {
                writer.WriteStartElement("RevInfArgument");
                writer.WriteAttributeString("Revision", AgentRevisionRS.Revision);
                writer.WriteAttributeString("ComputerName", System.Net.Dns.GetHostName());
                // Local time in sortable form, followed by its time-zone offset.
                writer.WriteAttributeString("DateTime", $"{System.DateTime.Now.ToString("s")}{System.DateTime.Now.ToString("%K")}");
                writer.WriteStartElement("IO");
                writer.WriteAttributeString("Type", node.Name);

                WriteAttribute("Name", "@Name", node, writer);
                WriteAttribute("Domain", "@DomainNumber", node, writer);
                WriteAttribute("Station", "@StationNumber", node, writer);
                WriteAttribute("ModuleType", "@ModuleType", node, writer);
                WriteAttribute("Train", "@Train", node, writer);
                WriteAttribute("Node", "@NodeNumber", node, writer);
                WriteAttribute("Unit", "@UnitNumber", node, writer);
                // For NIU modules, Position is converted to a numeric slot and validated; an
                // invalid position throws ArgumentException and fails the whole request. Other
                // modules copy SlotNumber unchanged.
                if (node.Name == "NIU")
                {
                    var attr = node.SelectSingleNode("@Position");
                    if (attr != null)
                    {
                        var slot = NIUSlotConverter.Convert2Int(attr.Value);
                        if (!NIUSlotConverter.IsNIUSlot(slot))
                        {
                            throw new System.ArgumentException(String.Format("Invalid NIU Position : {0}", attr.Value));
                        }
                        writer.WriteAttributeString("Slot", slot.ToString());
                    }
                }
                else
                {
                    WriteAttribute("Slot", "@SlotNumber", node, writer);
                }
                WriteAttribute("Terminal", "@TerminalNumber", node, writer);
                WriteAttribute("DisplayType", "@DisplayType", node, writer);
                WriteAttribute("AcquisitionMode", "@AcquisitionMode", node, writer);

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.Close();
                return String.Format("{0}", writer);
            }
        }

        private void WriteAttribute(string name, string xpath, XmlNode node, IXmlWriterWithEncoding writer)
        {
            var attr = node.SelectSingleNode(xpath);
            if (attr != null)
            {
                writer.WriteAttributeString(name, attr.Value);
            }
        }

        private WCFInfoHolder ReadWriteWCFHeader(string methodName)
        {
            // A fresh holder is used for every call, so header values from earlier requests do not
            // carry over.
            var wcfHeaderInfo = new WCFInfoHolder();
            this.wcfHeaderRW.WCFHeaderInfo = wcfHeaderInfo;
            // WCFヘッダの読み込み
            this.wcfHeaderRW.ReadHeaderToWCFHolder(methodName, true);
            // 引数に加えてCIM Agentが動作する機材名も書き出す(CIM ServerがCIM Agentが動くPCの名前を取れないため)
            wcfHeaderInfo.AddHeaderArgs(WCFInfoHolder.WCFHeader_PC_Name, PCName);

            // CIM ServerからのWCFヘッダ情報は再利用する。
            wcfHeaderInfo.InputWCFHeader[WCFInfoHolder.WCFHeader_Request_Id] = wcfHeaderInfo.OutputWCFHeader[methodName][WCFInfoHolder.WCFHeader_Request_Id];
            // Add-on revision entries are merged into the input header. ToDictionary throws if a
            // key is already in both.
            wcfHeaderInfo.InputWCFHeader = wcfHeaderInfo.InputWCFHeader.Concat(AgentRevision.AddOnRevisions).ToDictionary(p => p.Key, p => p.Value);

            // WCFヘッダの書き込み
            this.wcfHeaderRW.WriteHeaderByWCFHolder(methodName);
            return this.wcfHeaderRW.WCFHeaderInfo;
        }

        /// <summary>
        /// CIM Agent内で発生した例外についての対処を行う
        /// </summary>
        /// <param name="e">例外</param>
        /// <param name="methodName">CIM Agentから呼び出されたメソッド名</param>
        /// <param name="xml">CIM ACCESSORに応答するためのXML</param>
        /// <returns>肯定応答</returns>
        private AgentResult handleException(Exception e, string methodName, out string xml)
        {
            // CIMAgentException keeps its own result and is logged at Warn for Warning, Info for
            // Busy and Error otherwise. Any other exception maps to Fail with InternalError.
            AgentResult result = AgentResult.Fail;
            if (e is CIMAgentException)
            {
                result = ((CIMAgentException)e).Result;
                switch (result)
                {
                    case AgentResult.Warning:
                        logger.Warn(string.Format("{0} returned {1} status.", methodName, AgentResult.Warning), e);
                        break;
                    case AgentResult.Busy:
                        logger.Info(string.Format("{0} returned {1} status.", methodName, AgentResult.Busy), e);
                        break;
                    default:
                        logger.Error(string.Format("{0} returned {1} status.", methodName, result), e);
                        break;
                }
                xml = ExceptionXml.CreateExceptionXml((CIMAgentException)e, methodName);
            }
            else
            {
                logger.Error(string.Format("{0} occurred Exception.", methodName), e);
                xml = ExceptionXml.CreateExceptionXml(e, methodName,
                    AgentResult.Fail, ErrorCodeDetailCIMAgent.InternalError);
            }
            return result;
        }
    }
}
