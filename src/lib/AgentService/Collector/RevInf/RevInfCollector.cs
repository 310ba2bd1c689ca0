/*
 * Runs an external revision-information executer and turns its text output into an XML result plus
 * attachments, with subclasses supplying the argument string and the parsing. GetInfo drives one
 * request: the subclass's SetArguments reads the request XML and may point the shared executer at
 * an output folder, then the stale output file is deleted, the executer runs and the file is read
 * and handed to CreateXmlFromTargetFile. The protected fields carry state between these steps, so
 * SetArguments must run before the output path is computed. Helpers read typed values and
 * addresses from XML, create temp folders and write only elements whose values are not
 * placeholders.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Collections.Generic;

using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.Log;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.Utility;
using System.Threading;


namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf
{
    public abstract class RevInfCollector : IRevInfCollector
    {
        public const string Element_StationName = "StationName";
        public const string Element_StationType = "StationType";
        public const string Element_DomainNumber = "DomainNumber";
        public const string Element_StationNumber = "StationNumber";
        public const string Element_OppositeDomainNumber = "OppositeDomainNumber";
        public const string Element_OppositeStationNumber = "OppositeStationNumber";
        public const string Element_Comment = "Comment";
        public const string Element_Alias = "Alias";
        public const string Element_Revision = "Revision";
        public const string Element_GenerationTimestamp = "GenerationTimestamp";
        public const string Element_Train = "Train";
        public const string Element_NodeNumber = "NodeNumber";
        public const string Element_UnitNumber = "UnitNumber";
        public const string Element_SlotNumber = "SlotNumber";
        public const string Element_CPU = "CPU";
        public const string Element_Position = "Position";
        public const string Element_Type = "Type";
        public const string Element_Style = "Style";
        public const string Element_HardwareRevision = "HardwareRevision";
        public const string Element_OtherRevision = "OtherRevision";
        public const string Element_Dump = "Dump";
        public const string Attribute_Id = "id";
        public const string Attribute_Status = "Status";
        public const string Attribute_ErrorCode = "ErrorCode";

        protected IRevInfExecuterFactory factory = null;
        protected IRevInfExecuter executer = null;
        protected ILogger logger = null;

        protected string argumentXml = string.Empty;
        protected string arguments = string.Empty;
        protected string revision = string.Empty;
        /// <summary>
        /// Prefix for both attachment names: the raw output file under keyName plus its extension,
        /// and the parsed result under keyName plus ".xml".
        /// </summary>
        protected string keyName = string.Empty;
        protected string outputFile = string.Empty;
        protected string outputExtension = string.Empty;
        protected string targetExtension = string.Empty;

        /// <summary>
        /// Values treated as "no data" by WriteElementStringIfAvailableValue when the caller passes
        /// no list of its own.
        /// </summary>
        private IEnumerable<string> defaultErrorValueList = new HashSet<string> { "..." };

        public RevInfCollector(string revision, IRevInfExecuterFactory factory)
        {
            this.factory = factory;
            this.revision = revision;
            this.logger = LoggerManager.Instance.GetLoggerByObject(this);

        }

        public AgentResult GetInfo(string argumentXml, out string xml, out IDictionary<string,string> attachments)
        {

            attachments = new Dictionary<string, string>();
            // Must come first, because a subclass can set the executer's output folder here, and
            // GetOutputPath below reads that folder.
            SetArguments(argumentXml);
            xml = string.Empty;

            string outputPath = GetOutputPath();
            // Deletes output left by an earlier run, so the existence check after the executer
            // runs reflects only this request.
            RemoveFile(outputPath);
            string arg = GetArguments();
            if (string.IsNullOrEmpty(arg))
            {
                throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.SCSInvalidRequest, "Argument is null or empty : " + arg);
            }
            // Does nothing when no executer is set; the missing output file then raises the
            // exception below.
            CallRevInf(arg);

            string content;
            if (File.Exists(outputPath))
            {
                content = LoadContent(outputPath);
                // The raw file is attached before parsing, so it is in the dictionary even when
                // CreateXmlFromTargetFile throws.
                attachments.Add(keyName + Path.GetExtension(outputPath), content);
            }
            else
            {
                logger.Error("OutputFiles are not exist.");
                throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.RevInfOutputFileNotExistRS, "OutputFiles are not exist.");
            }
            var result = CreateXmlFromTargetFile(content, out xml);
            attachments.Add(keyName + ".xml", xml);
            return result;

        }

        protected virtual void SetArguments(string argumentXml)
        {
            this.argumentXml = argumentXml;
        }


        /// <summary>
        /// Converts the text of the selected node to T through its TypeDescriptor converter, e.g.
        /// "Monitor" to an AcquisitionMode value. The xpath should select a text or attribute node,
        /// since an element node's Value is null; a null document, no match, invalid text or any
        /// exception all yield defaultValue.
        /// </summary>
        protected T GetXmlValue<T>(XmlDocument doc, string xpath, T defaultValue)
        {
            try
            {
                if (doc != null)
                {
                    XmlNode node = doc.SelectSingleNode(xpath);
                    if (node != null)
                    {
                        var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                        if ((converter != null) && (converter.IsValid(node.Value)))
                        {
                            return (T)converter.ConvertFromString(node.Value);
                        }
                    }
                }
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Same lookup as the XmlDocument overload, but the xpath is evaluated relative to
        /// baseNode.
        /// </summary>
        protected T GetXmlValue<T>(XmlNode baseNode, string xpath, T defaultValue)
        {
            try
            {
                if (baseNode != null)
                {
                    XmlNode node = baseNode.SelectSingleNode(xpath);
                    if (node != null)
                    {
                        var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                        if ((converter != null) && (converter.IsValid(node.Value)))
                        {
                            return (T)converter.ConvertFromString(node.Value);
                        }
                    }
                }
            }
            catch { }
            return defaultValue;
        }

        protected string GetAddr(XmlDocument doc, string xpath)
        {
            int domain;
            int station;
            if (GetDomainStation(doc, xpath, out domain, out station))
            {
                // Packs domain and station into one number, e.g. domain 1 and station 2 give 1 *
                // 256 + 2 = 258; an incomplete or non-numeric address gives "".
                return (domain * 256 + station).ToString();
            }
            return "";
        }

        protected string GetAddress(XmlDocument doc, string xpath)
        {
            int domain;
            int station;
            if (GetDomainStation(doc, xpath, out domain, out station))
            {
                // Pads both parts to two digits and joins them, e.g. domain 1 and station 2 give
                // "0102".
                return string.Format("{0:00}{1:00}", domain, station);
            }
            return "";
        }

        protected abstract string GetArguments();
        protected abstract AgentResult CreateXmlFromTargetFile(string content, out string xml);
        /// <summary>
        /// A failed delete is only logged; the request goes on, and a leftover file could then be
        /// read as this run's output.
        /// </summary>
        private void RemoveFile(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception e)
            {
                logger.Error(string.Format("RemoveFile failed. : {0}", file), e);
            }
        }

        private string GetOutputFolderPath()
        {
            if (executer != null)
            {
                return executer.GetOutputFolderPath();
            }
            // With no executer the folder is "", so the output path becomes relative to the
            // working directory.
            return "";
        }

        private void CallRevInf(string arguments)
        {
            if (executer != null)
            {
                executer.Execute(arguments);
            }
        }

        private string LoadContent(string path)
        {
            // Reads with the system's default ANSI code page, not UTF-8.
            using (StreamReader reader = new StreamReader(path, Encoding.Default))
            {
                return reader.ReadToEnd();
            }
        }

        private string GetOutputPath()
        {
            return Path.Combine(GetOutputFolderPath(), this.outputFile + this.outputExtension);
        }

        private string GetTargetFile()
        {
            return this.keyName + this.targetExtension;
        }

        /// <summary>
        /// Expects the selected node to have Domain and Station children with integer text; returns
        /// true only when both parse. The out values may be partly filled even when it returns
        /// false, so callers use them only on true.
        /// </summary>
        private bool GetDomainStation(XmlDocument doc, string xpath, out int domain, out int station)
        {
            domain = 0;
            station = 0;
            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode(xpath);
                if (node != null)
                {
                     XmlNode domainNode = node.SelectSingleNode("Domain/text()");
                     XmlNode stationNode = node.SelectSingleNode("Station/text()");
                     if (domainNode != null && stationNode != null)
                     {
                         if (int.TryParse(domainNode.Value, out domain) &&
                             int.TryParse(stationNode.Value, out station))
                         {
                             return true;
                         }
                     }
                }
            }
            return false;
        }

        protected string ConvertAcquisitionMode2RevInfArg(AcquisitionMode mode)
        {
            // Monitor maps to "0" and every other mode maps to "1".
            return (mode == AcquisitionMode.Monitor) ? "0" : "1";
        }
                                                    


        /// <summary>
        /// Tries up to MaxN random folder names under the system temp path; each failure is logged
        /// and retried, and only the tenth failure throws. Directory.CreateDirectory does not fail
        /// when the folder already exists.
        /// </summary>
        protected string CreateTempFolder()
        {
            int MaxN = 10;
            string folder = null;
            for (int i = 0; i < MaxN; i++)
            {
                folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception e)
                {
                    logger.Warn("Cannot create output folder.", e);
                    if (i >= MaxN-1)
                    {
                        throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.RevInfOutputFileErrorRS, "Failed to create temp folder for RevInf output file :" + folder, e);
                    }
                    continue;
                }
                break;
            }
            return folder;
        }

        /// <summary>
        /// Silently skips a null element name or value, and any value whose ToString appears in the
        /// error list, e.g. "..." with the default list.
        /// </summary>
        protected void WriteElementStringIfAvailableValue(ResultWriter writer, string elementName, object value, IEnumerable<string> errorValueList = null)
        {
            if(elementName == null || value == null)
            {
                return;
            }

            if(errorValueList == null)
            {
                errorValueList = this.defaultErrorValueList;
            }

            if(!errorValueList.Contains(value.ToString()))
            {
                writer.WriteElementString(elementName, value);
            }
        }
    }
}
