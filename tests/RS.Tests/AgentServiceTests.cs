/*
 * Tests the RS agent service by hosting it and calling it through Services.CallAgent, keeping the
 * reply XML and attachments in fields for the assertions. Most tests go through CallLicensedAgent,
 * which hosts a CIMAgentServiceRS on a test factory granting CHS5100 and can swap in canned tool
 * output; the licence refusal test hosts the add-on's own agent service instead. Expected values
 * follow the RevInf tool texts for domain 1, station 2, as turned into SCSRevInf and IORevInf
 * elements. Failure cases are controller output with Status Fail, module output without an IOM
 * Model line, an NIU position of C and a missing tool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf;
using Xunit;

namespace RS.Tests
{
    public class AgentServiceTests : IDisposable
    {
        private string xml;
        private IDictionary<string, string> attachments;

        public AgentServiceTests()
        {
            Installation.ForgetRevision();
            Services.UseFreePort();
        }

        public void Dispose()
        {
            Installation.ForgetRevision();
        }

        [Fact]
        public void J6_AgentRefusesWithoutTheCHS5100Licence()
        {
            using (var host = new CIMAgentAddOnRS().CreateAgentService())
            {
                host.Open();
                Assert.Equal(AgentResult.Fail, Services.CallAgent(string.Format(Services.Request, "L"), out xml, out attachments));
            }
            // The add-on's own agent refuses because CHS5100 is not granted, and the reason comes
            // back in the reply XML.
            Assert.Contains("NoLicense2ExecuteRevInfRS", xml);
        }

        [Fact]
        public void J6_AgentReadsTheSCSAndItsModulesBehindTheLicenceCheck()
        {
            Assert.Equal(AgentResult.Success, CallLicensedAgent(null, "L"));

            var scs = Services.Load(xml).DocumentElement;
            Assert.Equal("SCSRevInf", scs.Name);
            Assert.Equal("SCS0102", scs["StationName"].InnerText);
            Assert.Equal("SSC60D", scs["StationType"].InnerText);
            Assert.Equal("01", scs["DomainNumber"].InnerText);
            Assert.Equal("02", scs["StationNumber"].InnerText);
            Assert.Equal("R4.03.00", scs["Revision"].InnerText);
            // The tool's date and time are written with a T between them.
            Assert.Equal("2026-11-02T09:15:00", scs["POUDB"].InnerText);
            Assert.Equal("2026-11-02T09:16:00", scs["IntegrationDB"].InnerText);
            var cpus = scs.SelectNodes("CPU").Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "L", "R" }, cpus.Select(c => c["Position"].InnerText));
            Assert.Equal("SCP461-51", cpus[0]["Type"].InnerText);
            Assert.Equal("S1", cpus[0]["Style"].InnerText);
            // For the right CPU the serial is C, 01, 02, R. In the MAC the fourth and fifth groups
            // are 01 and 02, and the last is 1 for the right CPU followed by the address number 2,
            // giving 12.
            Assert.Equal("C0102R", cpus[1]["SerialNumber"].InnerText);
            Assert.Equal("00-00-64-01-02-12", cpus[1]["MACAddress2"].InnerText);
            // OtherRevision joins the VEHICLE, BOOT and I/O Co-pro revisions with commas, in that
            // order.
            Assert.Equal("R4.03.00,R1.02,R2.01", cpus[0]["OtherRevision"].InnerText);
            // Dump is Base64 of UTF-8 text that contains the CPU's Card Style line.
            Assert.Contains("Card Style", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cpus[0]["Dump"].InnerText)));

            var modules = scs.SelectNodes("IORevInf").Cast<XmlElement>().ToList();
            // Module elements come FIO first, then NIU; the NIU's slot is its position L and its
            // node is 2.
            Assert.Equal(new[] { "FIO", "NIU" }, modules.Select(m => m.GetAttribute("Type")));
            Assert.Equal("3", modules[0]["SlotNumber"].InnerText);
            Assert.Equal("SAI143 S1 R3.02.10", modules[0]["ModuleAndFirmRevision"].InnerText);
            Assert.Equal("L", modules[1]["SlotNumber"].InnerText);
            Assert.Equal("2", modules[1]["NodeNumber"].InnerText);
            // Each part has a .txt and a .xml attachment; a module's name joins type, node and
            // slot, as FIO-1-3 for node 1, slot 3.
            Assert.Equal(new[] { "FIO-1-3.txt", "FIO-1-3.xml", "NIU-2-L.txt", "NIU-2-L.xml", "SCSRevInf.txt", "SCSRevInf.xml" },
                attachments.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.StartsWith("Station Name", attachments["SCSRevInf.txt"]);
        }

        [Fact]
        public void ControllerOutputWithStatusFailFails()
        {
            // A Status line of Fail in the controller's output fails the whole call with
            // RevInfOutputFileErrorRS.
            Assert.Equal(AgentResult.Fail, CallLicensedAgent(new CannedExecuterFactory { ScsOutput = "Status :Fail\r\n" }, "L"));
            Assert.Contains("RevInfOutputFileErrorRS", xml);
        }

        [Fact]
        public void ModuleOutputWithoutIOMModelIsNodataAndLeftOut()
        {
            // Module output without an IOM Model line: the call still succeeds, but no IORevInf
            // element and no module attachment appear.
            var executers = new CannedExecuterFactory { IomOutput = "Node :1\r\nSlot :3\r\n" };
            Assert.Equal(AgentResult.Success, CallLicensedAgent(executers, "L"));
            Assert.Empty(Services.Load(xml).SelectNodes("//IORevInf"));
            Assert.Equal(new[] { "SCSRevInf.txt", "SCSRevInf.xml" }, attachments.Keys.OrderBy(k => k, StringComparer.Ordinal));

            var module = "<RevInfArgument><IO Type=\"FIO\" Name=\"FIO-1-3\" Domain=\"1\" Station=\"2\" ModuleType=\"SAI143\" Node=\"1\" Slot=\"3\" /></RevInfArgument>";
            // Called directly, the module collector reports that same output as Nodata with
            // SCSIoModuleFailed.
            Assert.Equal(AgentResult.Nodata, new SCSIOMRevInfCollector("", executers).GetInfo(module, out xml, out attachments));
            Assert.Equal("SCSIoModuleFailed", Services.Load(xml).DocumentElement.GetAttribute("ErrorCode"));
        }

        [Fact]
        public void NIUPositionOtherThanLeftOrRightFails()
        {
            // C is neither L nor R, so the agent fails and names the position in its message.
            Assert.Equal(AgentResult.Fail, CallLicensedAgent(null, "C"));
            Assert.Contains("Invalid NIU Position : C", xml);
        }

        [Fact]
        public void MissingRevInfToolFailsToLaunch()
        {
            // RHHScsInf.exe under the RS top folder is moved aside so the launch fails; finally
            // moves it back for the other tests.
            var tool = Path.Combine(ProductCollectorRS.GetRSTopFolder(), "WELBETOR", "program", "RHHScsInf.exe");
            File.Move(tool, tool + ".moved");
            try
            {
                Assert.Equal(AgentResult.Fail, CallLicensedAgent(null, "L"));
                Assert.Contains("RevInfLaunchErrorRS", xml);
            }
            finally
            {
                File.Move(tool + ".moved", tool);
            }
        }

        private AgentResult CallLicensedAgent(CannedExecuterFactory executers, string niuPosition)
        {
            var factory = new TestCollectorFactory(null, new GrantingLicenseSource("CHS5100"), executers);
            using (Services.HostAgent(new CIMAgentServiceRS(factory)))
            {
                return Services.CallAgent(string.Format(Services.Request, niuPosition), out xml, out attachments);
            }
        }
    }
}
