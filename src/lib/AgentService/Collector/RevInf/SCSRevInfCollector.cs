/*
 * Collects revision information for one station by running the executer built by
 * CreateRHHScsInfExecuter and parsing its plain-text report into an SCSRevInf XML result.
 * SetArguments builds the command line from the request XML and a fresh temp folder, which it also
 * hands to the executer so the base GetInfo finds SCSRevInf.txt there. CreateXmlFromTargetFile
 * then checks the report's Status line, copies station-level fields with regular expressions and
 * emits one CPU element for each side, L and R, whose status line is present.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.Log;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer;


namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf
{
    public class SCSRevInfCollector : RevInfCollector, IRevInfCollector
    {
        public const string Element_Root = "SCSRevInf";

        public const string Element_GenerationTimestampPOUDB = "POUDB";
        public const string Element_GenerationTimestampVariableDB = "VariableDB";
        public const string Element_GenerationTimestampSystemDB = "SystemDB";
        public const string Element_GenerationTimestampIntegrationDB = "IntegrationDB";
        public const string Element_SerialNumber = "SerialNumber";
        public const string Element_MACAddress1 = "MACAddress1";
        public const string Element_MACAddress2 = "MACAddress2";

        private string definitionFile = string.Empty;

        public SCSRevInfCollector(string revision, IRevInfExecuterFactory factory)
            : base(revision, factory)
        {
            // The base constructor has already stored the factory, so a null factory is rejected
            // only here, before it is used.
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            this.executer = factory.CreateRHHScsInfExecuter();

            // The output path becomes <folder>\SCSRevInf.txt, and the attachments are named
            // SCSRevInf.txt and SCSRevInf.xml.
            this.keyName = this.outputFile = Element_Root;
            this.outputExtension = ".txt";
            this.targetExtension = ".txt";

            // The directory of the entry assembly, passed to the executer with -X.
            this.definitionFile = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            
        }

        protected override void SetArguments(string argumentXml)
        {
            base.SetArguments(argumentXml);
            XmlDocument doc = new XmlDocument();
            // Malformed request XML makes LoadXml throw, and the exception leaves GetInfo
            // unhandled.
            doc.LoadXml(argumentXml);

            // An address with domain 1 and station 2 gives "-F 258"; a missing address leaves "-F
            // " with nothing after it.
            this.arguments = string.Format("-F {0}", GetAddr(doc, "/RevInfArguments"));

            // Each request gets a new temp folder, and the executer must receive it before the
            // base class builds the output path.
            string folder = CreateTempFolder();
            this.executer.SetOutputFolderPath(folder);
            this.arguments += string.Format(" -O \"{0}\"", folder);

            this.arguments += string.Format(" -X \"{0}\"", this.definitionFile);
            // A missing or unparsable AcquisitionMode falls back to Recent, which
            // ConvertAcquisitionMode2RevInfArg turns into "-C 1".
            AcquisitionMode acquireType = this.GetXmlValue(
                doc, "/RevInfArguments/AcquisitionMode/text()", 
                AcquisitionMode.Recent);
            this.arguments += string.Format(" -C {0}", this.ConvertAcquisitionMode2RevInfArg(acquireType));
        }

        protected override string GetArguments()
        {
            return this.arguments;
        }

        protected override AgentResult CreateXmlFromTargetFile(string content, out string xml)
        {          
            if (string.IsNullOrEmpty(content))
            {
                this.logger.Error("Content of RHHScsInf Output file is null or empty.");
                throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.RevInfLaunchErrorRS, string.Format("Content of RHHScsInf Output file is null or empty. : {0}", content));
            }
            var reader = new TxtReader(content);

            // A report with no Status line, or with "Fail" in any letter case, is rejected before
            // anything is written.
            var status = reader.GetValue(@"^[ ]*Status[ ]*:(?<target>.*)$");
            if (string.IsNullOrEmpty(status) || status.Equals("Fail", StringComparison.InvariantCultureIgnoreCase))
            {
                this.logger.Error("RHHScsInf returned unexpected data. : \r\n{0}", content);
                throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.RevInfOutputFileErrorRS, string.Format("RHHScsInf returned unexpected data. : \r\n{0}", content));
            }

            using (var writer = new ResultWriter(Element_Root, AgentResult.Success))
            {
                WriteElementStringIfAvailableValue(writer, Element_StationName, reader.GetValue(@"^Station Name[ ]*:(?<target>.*)$"));
                WriteElementStringIfAvailableValue(writer, Element_StationType, reader.GetValue(@"^[ ]*Type[ ]*:(?<target>.*)$"));
                // The domain is the two digits right after the colon, with no space allowed; the
                // station is the two digits after the hyphen, so "Address    :01-02" gives 01 and
                // 02.
                WriteElementStringIfAvailableValue(writer, Element_DomainNumber, reader.GetValue(@"^[ ]*Address[ ]*:(?<target>\d{2})"));
                WriteElementStringIfAvailableValue(writer, Element_StationNumber, reader.GetValue(@"^[ ]*Address[ ]*:\d{2}-(?<target>\d{2})"));
                WriteElementStringIfAvailableValue(writer, Element_Revision, reader.GetValue(@"^Revision[ ]*:(?<target>.*)$"));
                WriteElementStringIfAvailableValue(writer, Element_GenerationTimestampPOUDB, reader.GetDateTime(@"^POU DB[ ]*:(?<target>.*)$"));
                WriteElementStringIfAvailableValue(writer, Element_GenerationTimestampVariableDB, reader.GetDateTime(@"^Variable DB[ ]*:(?<target>.*)$"));
                WriteElementStringIfAvailableValue(writer, Element_GenerationTimestampSystemDB, reader.GetDateTime(@"^System DB[ ]*:(?<target>.*)$"));
                WriteElementStringIfAvailableValue(writer, Element_GenerationTimestampIntegrationDB, reader.GetDateTime(@"^Integration DB[ ]*:(?<target>.*)$"));

                var positions = new List<string>();
                positions.Add("L");
                positions.Add("R");

                // A side whose "CPU  Status (x)" line is missing (two spaces after CPU) gets no
                // CPU element at all.
                foreach (var position in positions)
                {
                    var cpuStatus = reader.GetValue(string.Format(@"^[ ]*CPU  Status \({0}\)[ ]*:(?<target>.*)$", position));
                    if (!string.IsNullOrEmpty(cpuStatus))
                    {
                        using (writer.WriteStartElement(Element_CPU))
                        {
                            // Takes the text after "CPU(L):" or "CPU(R):" lazily, up to the next
                            // "CPU", "Manufacturing", blank line or end of text, so each side's
                            // block is parsed on its own.
                            var text = reader.GetContent(string.Format(@"CPU\({0}\):(?<targetContent>.*?)(CPU|Manufacturing|\r\n\r\n|$)", position));
                            if (!string.IsNullOrEmpty(text))
                            {
                                writer.WriteAttributeString(Attribute_Status, AgentResult.Success);
                                WriteElementStringIfAvailableValue(writer, Element_Position, position);
                                var cpuReader = new TxtReader(text);
                                WriteElementStringIfAvailableValue(writer, Element_Type, cpuReader.GetValue(@"^[ ]*Card Type[ ]*:(?<target>.*)$"));
                                WriteElementStringIfAvailableValue(writer, Element_Style, cpuReader.GetValue(@"^[ ]*Card Style[ ]*:(?<target>.*)$"));
                                WriteElementStringIfAvailableValue(writer, Element_SerialNumber, cpuReader.GetValue(@"^[ ]*Serial No.[ ]*:(?<target>.*)$"));
                                WriteElementStringIfAvailableValue(writer, Element_MACAddress1, cpuReader.GetValue(@"^[ ]*Control Bus MAC Address \(1\)[ ]*:(?<target>.*)$"));
                                WriteElementStringIfAvailableValue(writer, Element_MACAddress2, cpuReader.GetValue(@"^[ ]*Control Bus MAC Address \(2\)[ ]*:(?<target>.*)$"));
                                WriteElementStringIfAvailableValue(writer, Element_HardwareRevision, cpuReader.GetValue(@"^[ ]*Hardware Revision[ ]*:(?<target>.*)$"));
                                // The three revisions are joined with commas into one value, in
                                // the order VEHICLE, BOOT, I/O co-processor.
                                WriteElementStringIfAvailableValue(writer, Element_OtherRevision,
                                    cpuReader.GetValue(@"^[ ]*VEHICLE Revision[ ]*:(?<target>.*)$") + "," +
                                    cpuReader.GetValue(@"^[ ]*BOOT Revision[ ]*:(?<target>.*)$") + "," +
                                    cpuReader.GetValue(@"^[ ]*I/O Co-pro Revision[ ]*:(?<target>.*)$"));
                                // Add Dump Info
                                var dump = cpuReader.GetDump();
                                WriteElementStringIfAvailableValue(writer, Element_Dump, Convert.ToBase64String(dump));
                            }
                            else
                            {
                                // The status line is present but the detail block is not, so the
                                // element is written with a Nodata status, an error code and its
                                // position, and the whole report is logged.
                                writer.WriteAttributeString(Attribute_Status, AgentResult.Nodata);
                                writer.WriteAttributeString(Attribute_ErrorCode, ErrorCodeDetailCIMAgent.SCSProcessorModuleFailed);
                                WriteElementStringIfAvailableValue(writer, Element_Position, position);
                                this.logger.Warn("Information of CPU({0}) is not included in RevInf output file. CPU status is {1}.", position, cpuStatus);
                                this.logger.Warn("RevInf returned text: " + Environment.NewLine + content);
                            }
                        }
                    }
                }
                // Close produces the finished XML string and is called inside the using block,
                // before the writer is disposed.
                xml = writer.Close();
                return AgentResult.Success;
            }
        }


    }
}
