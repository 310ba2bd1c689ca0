/*
 * Tests AddOnFunctionsRS, the add-on's functions for revisions, patches, licences and additional
 * data configuration. The J tests use the function that CIMAgentAddOnRS creates, working on the
 * installation under the RS top folder. The others build AddOnFunctionsRS on a
 * TestCollectorFactory rooted at a temporary folder, which each test gets new and Dispose deletes
 * with its contents. Installation.ForgetRevision runs before and after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;
using Xunit;

namespace RS.Tests
{
    public class FunctionsTests : IDisposable
    {
        private readonly string top = ProductCollectorRS.GetRSTopFolder();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FunctionsTests()
        {
            Installation.ForgetRevision();
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Installation.ForgetRevision();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void J2_RevisionComesFromTrevWithoutRevInfUnderTheRefusingLicenceSource()
        {
            // Under the add-on's own licence source RevInf stays disabled even though a revision
            // is found; CIMRevision is the add-on's own R1.03.00.
            var revisions = new CIMAgentAddOnRS().CreateFunction().GetRevisions();

            Assert.Equal(AgentResult.Success, revisions.Result);
            var revision = Assert.Single(revisions.Datas);
            Assert.Equal("RS", revision.Type);
            Assert.Equal("R4.03.00", revision.Revision);
            Assert.Equal("R1.03.00", revision.CIMRevision);
            Assert.False(revision.IsEnableRevInf);
        }

        [Fact]
        public void J3_PatchesNewerThanTheRevisionInNameOrder()
        {
            var patches = new CIMAgentAddOnRS().CreateFunction().GetPatches();

            Assert.Equal(AgentResult.Success, patches.Result);
            // Only R40310 and R40320 are listed, both above revision R4.03.00, in name order; the
            // first one's install date is the creation time of its text file in WELBETOR\INSTALL.
            Assert.Equal(new[] { "R40310", "R40320" }, patches.Datas.Select(p => p.Version));
            Assert.All(patches.Datas, p => Assert.Equal("Welbetor ProSafe-RS", p.Name));
            var install = Path.Combine(top, @"WELBETOR\INSTALL");
            Assert.Equal(File.GetCreationTime(Path.Combine(install, "R40310.txt")), patches.Datas[0].InstallDate);
        }

        [Fact]
        public void J4_LicencesOfTheStationWithTheCHS5100FlagForSCSStationsOnly()
        {
            var functions = new CIMAgentAddOnRS().CreateFunction();
            // For SCS0102 the add-on's own source gives no licences and CHS5100Flag true; an FCS
            // station gets false, and once CHS5100 is granted the flag is false too.
            var scs = functions.GetLicenses("SCS0102");
            Assert.Empty(scs.Datas);
            Assert.True(scs.CHS5100Flag);
            Assert.False(functions.GetLicenses("FCS0101").CHS5100Flag);

            var granted = new AddOnFunctionsRS(new TestCollectorFactory(folder, new GrantingLicenseSource("CHS5100", "CHS5220")))
                .GetLicenses("SCS0102");
            Assert.Equal(new[] { "CHS5100", "CHS5220" }, granted.Datas.Select(l => l.Name));
            Assert.Equal("ProSafe-RS", granted.Datas[0].ProductName);
            Assert.False(granted.CHS5100Flag);
        }

        [Fact]
        public void J5_AdditionalDataRunsVhploadUnderTop()
        {
            var config = new CIMAgentAddOnRS().CreateFunction().GetAdditionalDataConf();

            Assert.Equal(top, config.GetRootFolderPath());
            var executables = new XmlDocument();
            executables.LoadXml(config.GetExcecutableConfig());
            Assert.Equal(top + @"\YOKOGAWA\NET\tool\vhpload.exe", executables.SelectSingleNode("//ExePath").InnerText);
            // The stdout of vhpload is stored under the key RS_vhpload.txt.
            Assert.Equal("RS_vhpload.txt", executables.SelectSingleNode("//Result[@Output='stdout']/Key").InnerText);
            // Compact drops all whitespace, so these checks ignore how the XML is indented.
            Assert.Equal("<Files></Files>", Compact(config.GetFileConfig()));
            Assert.Equal("<PerformanceCounters></PerformanceCounters>", Compact(config.GetPerformanceCounterConfig()));
            Assert.Equal("<Registries></Registries>", Compact(config.GetRegistryConfig()));
        }

        [Fact]
        public void RevisionAndRevInfFollowTrevAndTheCHS5100Licence()
        {
            var functions = new AddOnFunctionsRS(new TestCollectorFactory(folder, new GrantingLicenseSource("CHS5100")));
            var withoutTrev = functions.GetRevisions().Datas.Single();
            // With no Trev.txt in the folder there is no revision, and RevInf stays off even
            // though CHS5100 is granted.
            Assert.Null(withoutTrev.Revision);
            Assert.False(withoutTrev.IsEnableRevInf);

            File.WriteAllText(Path.Combine(folder, "Trev.txt"), "R4.05.00\r\nsecond line\r\n");
            // The same functions object sees the new file, so the revision is read again: the
            // first line of Trev.txt becomes the revision and RevInf is enabled.
            var withTrev = functions.GetRevisions().Datas.Single();
            Assert.Equal("R4.05.00", withTrev.Revision);
            Assert.True(withTrev.IsEnableRevInf);
        }

        [Fact]
        public void PatchesAreBusyWithoutTheInstallFolder()
        {
            var functions = new AddOnFunctionsRS(new TestCollectorFactory(Path.Combine(folder, "missing"), null));

            // An install folder that does not exist gives Result Busy.
            Assert.Equal(AgentResult.Busy, functions.GetPatches().Result);
        }

        private static string Compact(string xml)
        {
            return string.Concat(xml.Where(c => !char.IsWhiteSpace(c)));
        }
    }
}
