/*
 * Test doubles and helpers that let the RS agent run in tests on fixed licences and canned RevInf
 * output. GrantingLicenseSource serves a fixed licence list. CannedExecuterFactory hands out
 * CannedExecuter instances that write given text to a file instead of running a tool.
 * TestCollectorFactory passes both into the collectors it builds. Installation clears a static
 * revision cache between tests. Services sets both port settings to a free port, hosts the agent
 * over net.tcp with Windows security and calls it through the accessor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer;

namespace RS.Tests
{
    /// <summary>A test's own licence source: grants the licences it is given.</summary>
    public class GrantingLicenseSource : ILicenseAccessExecuter
    {
        /// <summary>
        /// Kept as passed in; HasLicense is a plain membership test with the default string
        /// comparison, so names must match exactly, including case.
        /// </summary>
        private readonly string[] licenses;

        public GrantingLicenseSource(params string[] licenses)
        {
            this.licenses = licenses;
        }

        public bool HasLicense(string licenseName)
        {
            return licenses.Contains(licenseName);
        }

        /// <summary>
        /// Product and station names are ignored; ToList returns a fresh list on each call, so a
        /// caller changing it does not alter this source.
        /// </summary>
        public IList<string> GetLicenses(string productName, string stationName)
        {
            return licenses.ToList();
        }
    }

    /// <summary>Writes a given RevInf output instead of running the tool.</summary>
    public class CannedExecuter : IRevInfExecuter
    {
        private readonly string file;
        private readonly string content;
        /// <summary>
        /// Null until SetOutputFolderPath is called, and Path.Combine rejects a null folder, so the
        /// folder must be set before Execute.
        /// </summary>
        private string folder;

        public CannedExecuter(string file, string content)
        {
            this.file = file;
            this.content = content;
        }

        /// <summary>
        /// The arguments are ignored; each call overwrites the named file in the output folder with
        /// the same content.
        /// </summary>
        public void Execute(string arguments) { File.WriteAllText(Path.Combine(folder, file), content); }

        public string GetOutputFolderPath() { return folder; }

        public void SetOutputFolderPath(string outputFolder) { folder = outputFolder; }
    }

    /// <summary>The real RevInf tools, but for the outputs given.</summary>
    public class CannedExecuterFactory : IRevInfExecuterFactory
    {
        public string ScsOutput { get; set; }

        public string IomOutput { get; set; }

        public IRevInfExecuter CreateRHHScsInfExecuter()
        {
            // Only a null output selects the real tool; any non-null value, even an empty string,
            // is written to SCSRevInf.txt instead. The cast gives both branches of the conditional
            // a common type.
            return ScsOutput == null ? (IRevInfExecuter)new RHHScsInfExecuter() : new CannedExecuter("SCSRevInf.txt", ScsOutput);
        }

        public IRevInfExecuter CreateRHHIOMInfExecuter()
        {
            return IomOutput == null ? (IRevInfExecuter)new RHHIOMInfExecuter() : new CannedExecuter("IORevInf.txt", IomOutput);
        }
    }

    /// <summary>The real collectors, with the product collector on a given folder and licence source.</summary>
    public class TestCollectorFactory : ICollectorFactoryRS
    {
        /// <summary>
        /// Used only for the two RevInf collectors, and only when no executer factory was given.
        /// </summary>
        private readonly CollectorFactoryRS real = new CollectorFactoryRS();
        private readonly string folderRS;
        private readonly ILicenseAccessExecuter licenses;

        private readonly IRevInfExecuterFactory executers;

        public TestCollectorFactory(string folderRS, ILicenseAccessExecuter licenses, IRevInfExecuterFactory executers = null)
        {
            this.folderRS = folderRS;
            this.licenses = licenses;
            this.executers = executers;
        }

        public IProductCollectorRS GetProductCollector() { return new ProductCollectorRS(folderRS, licenses); }

        public IRevInfCollector GetSCSRevInfCollector(string revision)
        {
            // With an executer factory, the collector is built on it, so canned outputs such as
            // ScsOutput reach the collector.
            return executers == null ? real.GetSCSRevInfCollector(revision) : new SCSRevInfCollector(revision, executers);
        }

        public IRevInfCollector GetSCSIOMRevInfCollector(string revision)
        {
            return executers == null ? real.GetSCSIOMRevInfCollector(revision) : new SCSIOMRevInfCollector(revision, executers);
        }

        public ILicenseCollector GetLicenseCollector() { return new LicenseCollector(licenses); }
    }

    public static class Installation
    {
        /// <summary>ProductCollectorRS keeps the first revision read for the process: each test starts without it.</summary>
        public static void ForgetRevision()
        {
            // The field is private and static, so its value outlives a single test in the same
            // process; setting it to null makes the next read start fresh. If the field were
            // renamed, GetField would return null and this line would throw.
            typeof(ProductCollectorRS).GetField("productRevision", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    public static class Services
    {
        /// <summary>Points both port settings (service and agent) at a free port of this machine.</summary>
        public static void UseFreePort()
        {
            // Port 0 asks the operating system for any free port; the listener only serves to
            // learn which one.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Converted to a string because environment variables hold text; the same value goes
            // into both settings.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            Environment.SetEnvironmentVariable(CIMAgentConfiguration4Agent.Setting_ServicePort, port);
            Environment.SetEnvironmentVariable(Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.CIMAgentAccessConfiguration.Setting_AgentPort, port);
        }

        /// <summary>Hosts the agent service as CIMAgentAddOnRS.CreateRSService sets it up.</summary>
        public static ServiceHost HostAgent(CIMAgentServiceRS service)
        {
            int port;
            NetTcpBinding binding;
            new CIMAgentConfiguration4Agent().GetCIMAgentServerBinding(out port, out binding);
            // Port and binding come from the agent configuration; the security lines below set
            // Windows credentials with encryption and signing on top of that binding.
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            binding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
            var host = new ServiceHost(service, new Uri(string.Format("net.tcp://localhost:{0}/Welbetor/CIMAgentServiceRS", port)));
            // The empty relative address places the endpoint at the base address built above.
            host.AddServiceEndpoint(typeof(ICIMAgentServiceRS), binding, "");
            // The returned host is already open and listening; the caller is responsible for
            // closing it.
            host.Open();
            return host;
        }

        /// <summary>Calls the agent on this machine as the accessor does, with a request id in the headers.</summary>
        public static AgentResult CallAgent(string request, out string xml, out IDictionary<string, string> attachments)
        {
            var holder = new WCFInfoHolder();
            // A new GUID for each call, so no two calls share a request id.
            holder.AddHeaderArgs(WCFInfoHolder.WCFHeader_Request_Id, Guid.NewGuid().ToString());
            using (var accessor = new CIMAgentAccessorRS("127.0.0.1", new CIMAgentServiceProxyFactoryRS()))
            {
                return accessor.GetSCSInfo(request, out xml, out attachments, holder);
            }
        }

        public static System.Xml.XmlDocument Load(string xml)
        {
            var doc = new System.Xml.XmlDocument();
            // LoadXml throws an XmlException on malformed input rather than returning a partial
            // document.
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// A format string with one FIO and one NIU module in domain 1, station 2. Placeholder {0}
        /// fills the NIU Position attribute, so string.Format must be applied before the string is
        /// sent.
        /// </summary>
        public const string Request =
            "<RevInfArguments><Domain>1</Domain><Station>2</Station><AcquisitionMode>Recent</AcquisitionMode><Modules>" +
            "<FIO Name=\"FIO-1-3\" DomainNumber=\"1\" StationNumber=\"2\" ModuleType=\"SAI143\" Train=\"0\" NodeNumber=\"1\" SlotNumber=\"3\" />" +
            "<NIU Name=\"NIU-2-L\" DomainNumber=\"1\" StationNumber=\"2\" ModuleType=\"SNT401\" Train=\"0\" NodeNumber=\"2\" Position=\"{0}\" />" +
            "</Modules></RevInfArguments>";
    }
}
