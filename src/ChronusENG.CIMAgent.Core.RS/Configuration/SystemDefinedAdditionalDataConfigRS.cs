/*
 * Supplies the system-defined additional-data configuration for RS. The constructor fills the RS
 * top folder into an XML template and loads it once, and each getter returns one section of that
 * document as XML text. The only entry runs one tool under the top folder and records its standard
 * output under the key RS_vhpload.txt. The Files, PerformanceCounters and Registries sections are
 * empty.
 */
using System.Xml;
using Welbetor.IA.iPCS.ChronusENG;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AddOn;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AccessorService
{
    public class SystemDefinedAdditionalDataConfigRS : AdditionalDataConfig
    {
        private readonly string XPath_AddData_Executables = "AdditionalData/Executables";
        private readonly string XPath_AddData_Files = "AdditionalData/Files";
        private readonly string XPath_AddData_PerformanceCounters = "AdditionalData/PerformanceCounters";
        private readonly string XPath_AddData_Registries = "AdditionalData/Registries";

        private readonly string ConfigurationXML = "";
        /// <summary>
        /// The only format placeholder, {0}, becomes the RS top folder; any literal brace added to
        /// this template would have to be doubled for string.Format.
        /// </summary>
        private readonly string ConfigurationXMLBase = @"<?xml version=""1.0"" encoding=""utf-8""?>
                <AdditionalData ProductName=""ProductName1"">
                    <Executables>
                        <Executable>
                            <Target>
                                <ExePath>{0}\YOKOGAWA\NET\tool\vhpload.exe</ExePath>
                                <Argument></Argument>
                            </Target>
                            <Result Output=""stdout"">
                                <Key>RS_vhpload.txt</Key>
                            </Result>
                        </Executable>
                    </Executables>
                    <Files>
                    </Files>
                    <PerformanceCounters>
                    </PerformanceCounters>
                    <Registries>
                    </Registries>
                </AdditionalData> ";

        public SystemDefinedAdditionalDataConfigRS()
        {
            rootFolderPath = ProductCollectorRS.GetRSTopFolder();
            // Invariant culture keeps the formatting independent of the machine's locale.
            ConfigurationXML = string.Format(System.Globalization.CultureInfo.InvariantCulture, ConfigurationXMLBase, rootFolderPath);

            doc = new XmlDocument();
            doc.LoadXml(ConfigurationXML);

            // Tags this configuration with the SystemDefined additional-data type.
            additionalDataTypePair = new EnumIdNamePair<AdditionalDataType>(AdditionalDataType.SystemDefined);
        }

        public override string GetRootFolderPath()
        {
            return rootFolderPath;
        }

        public override string GetExcecutableConfig()
        {
            // Paths are relative to the document, so AdditionalData/Executables selects the
            // section under the root element; OuterXml includes the section element itself.
            return doc.SelectSingleNode(XPath_AddData_Executables).OuterXml;
        }

        public override string GetFileConfig()
        {
            // An empty section returns just its element, with the template's whitespace inside.
            return doc.SelectSingleNode(XPath_AddData_Files).OuterXml;
        }

        public override string GetPerformanceCounterConfig()
        {
            return doc.SelectSingleNode(XPath_AddData_PerformanceCounters).OuterXml;
        }

        public override string GetRegistryConfig()
        {
            return doc.SelectSingleNode(XPath_AddData_Registries).OuterXml;
        }
    }
}
