/*
 * Collects revision information for one I/O module. Argument XML describing the module's location
 * becomes a command line for the executer, which has the program write a text report into a new
 * temporary folder; the report is then parsed line by line into a result XML document.
 * SetArguments must run before the program is executed, because it builds the arguments and sets
 * the output folder. The fields it fills are reused when results are written, both as values and
 * as fallbacks when a report line is missing. An empty or incomplete report still produces an XML
 * document, marked Nodata with an error code.
 */
using System;
using System.IO;
using System.Xml;

using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf
{
    public class SCSIOMRevInfCollector : RevInfCollector, IRevInfCollector
    {
        /// <summary>
        /// Root element of every result document, and the starting value of keyName and outputFile.
        /// SetArguments later overwrites only keyName, using the IO Name attribute.
        /// </summary>
        public const string Element_Root = "IORevInf";

        public const string Element_ModuleType = "ModuleType";
        public const string Element_ModuleAndFirmRevision = "ModuleAndFirmRevision";
        public const string Element_SerialNumber = "SerialNumber";
        public const string Element_BasePlateType = "BasePlateType";
        public const string Element_BasePlateModel = "BasePlateModel";
        public const string Element_FPGARevision = "FPGARevision";
        public const string Element_SubsystemName = "SubsystemName";

        public const string Attribute_Type = "Type";

        private string type;
        private int train;
        private int domain;
        private int station;
        private string moduleType;
        private int node;
        private int unit;
        private int slot;
        private string definitionFile = string.Empty;

        /// <summary>
        /// Throws before any field is set when factory is null. The executer created here is the
        /// one whose output folder SetArguments later sets.
        /// </summary>
        public SCSIOMRevInfCollector(string revision, IRevInfExecuterFactory factory)
            : base(revision, factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            this.executer = factory.CreateRHHIOMInfExecuter();

            this.keyName = this.outputFile = Element_Root;
            this.outputExtension = ".txt";
            this.targetExtension = ".txt";

            // Directory of the application base, passed to the program as the -X argument.
            this.definitionFile = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);         
        }

        protected override void SetArguments(string argumentXml)
        {
            base.SetArguments(argumentXml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(argumentXml);

            // Each attribute falls back to a default when it is absent. Unit defaults to -1, which
            // selects the two-part node address below.
            this.type = this.GetXmlValue<String>(doc, "//IO/@Type", "");
            this.keyName = this.GetXmlValue<String>(doc, "//IO/@Name", "");
            this.domain = this.GetXmlValue(doc, "//IO/@Domain", 0);
            this.station = this.GetXmlValue(doc, "//IO/@Station", 0);
            this.moduleType = this.GetXmlValue<String>(doc, "//IO/@ModuleType", "");
            this.train = this.GetXmlValue(doc, "//IO/@Train", 0);
            this.node = this.GetXmlValue(doc, "//IO/@Node", 0);
            this.unit = this.GetXmlValue(doc, "//IO/@Unit", -1);
            this.slot = this.GetXmlValue(doc, "//IO/@Slot", 0);

            // Double quotes and backslashes are removed so that the module type cannot end the
            // quoted -I value early.
            string moduleTypeArg = (this.moduleType ?? string.Empty).Replace("\"", string.Empty).Replace("\\", string.Empty);
            // Domain and station are packed into one number: domain 2 and station 5 give 2*256+5 =
            // 517 for -F.
            this.arguments = string.Format("-F {0} -I \"{1}\"", (this.domain * 256) + this.station, moduleTypeArg);
            // A negative unit gives -N node.slot, so node 3 and slot 4 give 3.4. A unit of 1 gives
            // 3.1.4 instead.
            if (this.unit < 0)
            {
                this.arguments += string.Format(" -N {0}.{1} -T {2}", this.node, this.slot, this.train);
            }
            else
            {
                this.arguments += string.Format(" -N {0}.{1}.{2} -T {3}", this.node, this.unit, this.slot, this.train);
            }

            // A new folder is made on each call and used both as the executer's output folder and
            // as -O, so the two always name the same place.
            string folder = CreateTempFolder();
            this.executer.SetOutputFolderPath(folder);
            this.arguments += string.Format(" -O \"{0}\"", folder);

            this.arguments += string.Format(" -X \"{0}\"", this.definitionFile);
            this.arguments += " -L DISCHS5100CHECK";

            AcquisitionMode acquireType = this.GetXmlValue(
                doc, "//IO/@AcquisitionMode", 
                AcquisitionMode.Recent);
            // The acquisition mode defaults to Recent and is mapped to its command-line form by
            // ConvertAcquisitionMode2RevInfArg.
            this.arguments += string.Format(" -C {0}", this.ConvertAcquisitionMode2RevInfArg(acquireType));
        }

        protected override string GetArguments()
        {
            return this.arguments;
        }

        /// <summary>
        /// Builds the failure document from the configured values alone, plus the error code. The
        /// unit element appears only for train 1 with a non-negative unit, the same rule the
        /// success document uses.
        /// </summary>
        private string CreateXmlWithStatus(AgentResult status, ErrorCode errorCode)
        {
            using (var writer = new ResultWriter(Element_Root, status))
            {
                writer.WriteAttributeString(Attribute_ErrorCode, errorCode);
                writer.WriteAttributeString(Attribute_Type, this.type);
                writer.WriteElementString(Element_Train, this.train.ToString());
                writer.WriteElementString(Element_DomainNumber, this.domain.ToString());
                writer.WriteElementString(Element_StationNumber, this.station.ToString());
                writer.WriteElementString(Element_NodeNumber, this.node.ToString());
                if (this.train == 1 && this.unit >= 0)
                {
                    writer.WriteElementString(Element_UnitNumber, this.unit.ToString());
                }
                // Slots that NIUSlotConverter recognises are written in its string form instead of
                // as the plain number.
                if(NIUSlotConverter.IsNIUSlot(this.slot))
                {
                    writer.WriteElementString(Element_SlotNumber, NIUSlotConverter.Convert2String(this.slot));
                }
                else
                {
                    writer.WriteElementString(Element_SlotNumber, this.slot.ToString());
                }
                writer.WriteElementString(Element_ModuleType, this.moduleType);
                return writer.Close();
            }
        }


        /// <summary>
        /// Empty content and a report with no IOM Model line both return Nodata, each with its own
        /// error code. Any other content returns Success with the parsed values.
        /// </summary>
        protected override AgentResult CreateXmlFromTargetFile(string content, out string xml)
        {
            if (string.IsNullOrEmpty(content))
            {
                this.logger.Warn("Content of RHHIomInf Output file is null or empty: " + content);
                xml = CreateXmlWithStatus(AgentResult.Nodata, ErrorCodeDetailCIMAgent.RevInfOutputFileErrorRS);
                return AgentResult.Nodata;
            }
            var reader = new TxtReader(content);

            // Each pattern captures the text after a label and colon at the start of a line. A
            // null result from GetValue makes the writes below fall back to the configured value.
            var iomModel = reader.GetValue(@"^IOM Model[ ]*:[ ]*(?<target>.*)$");
            if (string.IsNullOrEmpty(iomModel))
            {
                this.logger.Warn("Output file of RHHIomInf does not contain IOM Model.");
                this.logger.Warn(content);
                xml = CreateXmlWithStatus(AgentResult.Nodata, ErrorCodeDetailCIMAgent.SCSIoModuleFailed);
                return AgentResult.Nodata;
            }

            using (var writer = new ResultWriter(Element_Root, AgentResult.Success))
            {
                writer.WriteAttributeString(Attribute_Type, this.type);
                writer.WriteElementString(Element_Train, this.train.ToString());
                writer.WriteElementString(Element_DomainNumber, this.domain.ToString());
                writer.WriteElementString(Element_StationNumber, this.station.ToString());
                writer.WriteElementString(Element_NodeNumber, reader.GetValue(@"^Node[ ]*:[ ]*(?<target>.*)$") ?? this.node.ToString());

                if (this.train == 1 && this.unit >= 0)
                {
                    writer.WriteElementString(Element_UnitNumber, reader.GetValue(@"^Unit[ ]*:[ ]*(?<target>.*)$") ?? this.unit.ToString());
                }

                var slot = reader.GetValue(@"^Slot[ ]*:[ ]*(?<target>.*)$"); 

                // Whether the slot counts as NIU is decided by the configured slot. The value
                // written comes from the report's Slot line, converted to its representative form,
                // with the configured number as fallback.
                if (NIUSlotConverter.IsNIUSlot(this.slot))
                {
                    writer.WriteElementString(Element_SlotNumber, NIUSlotConverter.Convert2RepresentativeString(slot) ?? this.slot.ToString());
                }
                else
                {
                    writer.WriteElementString(Element_SlotNumber, slot ?? this.slot.ToString());
                }

                writer.WriteElementString(Element_ModuleType, reader.GetValue(@"^Type[ ]*:[ ]*(?<target>.*)$") ?? this.moduleType);
                writer.WriteElementString(Element_ModuleAndFirmRevision, iomModel);
                // Serial number, FPGA revision, subsystem, revision and base plate fields have no
                // fallback and are written as the report gives them.
                writer.WriteElementString(Element_SerialNumber, reader.GetValue(@"^Serial No.?[ ]*:[ ]*(?<target>.*)$"));
                writer.WriteElementString(Element_FPGARevision, reader.GetValue(@"^FPGA Revision[ ]*:[ ]*(?<target>.*)$"));
                writer.WriteElementString(Element_SubsystemName, reader.GetValue(@"^Subsystem Name[ ]*:[ ]*(?<target>.*)$"));
                writer.WriteElementString(Element_Revision, reader.GetValue(@"^Revision[ ]*:[ ]*(?<target>.*)$"));
                writer.WriteElementString(Element_BasePlateType, reader.GetValue(@"^Base Plate Type[ ]*:[ ]*(?<target>.*)$"));
                writer.WriteElementString(Element_BasePlateModel, reader.GetValue(@"^Base Plate Model[ ]*:[ ]*(?<target>.*)$"));

                // Add Dump Info
                var dump = reader.GetDump();
                // The raw dump bytes are Base64-encoded so that they fit in XML text.
                writer.WriteElementString(Element_Dump, Convert.ToBase64String(dump));

                xml = writer.Close();
                return AgentResult.Success;
            }               
        }

    }
}
