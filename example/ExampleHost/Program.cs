// The host's part, and no more: loads the RS add-on as the CIM Agent does, runs its functions, opens one of its
// services, or sends GetSCSInfo to the accessor service as the CIM Server does. See the README for the commands.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS;

namespace ExampleHost
{
    public static class Program
    {
        /// <summary>
        /// Chooses a mode from the argument count and the first word. The "server" mode returns
        /// before the add-on is created. Exit codes are 0 for success, 1 when the add-on is not
        /// enabled and 2 for usage.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "server")
            {
                // The whole text of the file named by args[2] is sent as the request XML.
                return SendGetSCSInfo(args[1], File.ReadAllText(args[2]));
            }
            var addOn = new CIMAgentAddOnRS();
            // A disabled add-on stops the run before its revision is registered or any mode runs.
            if (!addOn.IsEnable)
            {
                Console.WriteLine("ProSafe-RS is not installed: the RS add-on is not enabled.");
                return 1;
            }
            // Writing through the indexer replaces an earlier entry under the same name instead of
            // throwing.
            AgentRevision.AddOnRevisions[addOn.Name] = addOn.Revision;
            Console.WriteLine("Add-on {0} {1} loaded.", addOn.Name, addOn.Revision);
            if (args.Length == 2 && args[0] == "functions")
            {
                PrintFunctions(addOn, args[1]);
                return 0;
            }
            if (args.Length == 1 && (args[0] == "agent" || args[0] == "accessor"))
            {
                // Both kinds of host come from the add-on. The address printed is that of the
                // first endpoint only.
                var host = args[0] == "agent" ? addOn.CreateAgentService() : addOn.CreateAccessorService();
                host.Open();
                Console.WriteLine("{0} service open at {1} (Ctrl+C stops it).", args[0], host.Description.Endpoints[0].Address);
                // Blocks this thread for good, so the service stays open until the process is
                // stopped and this branch never returns.
                Thread.Sleep(Timeout.Infinite);
            }
            // Any other argument shape ends here. That includes "server" with the wrong count,
            // which still loads the add-on first.
            Console.WriteLine("usage: ExampleHost.exe functions <station> | agent | accessor | server <agent address> <request file>");
            return 2;
        }

        /// <summary>
        /// Calls the revision, patch, licence and additional-data functions in that order and
        /// prints each result and its items. Only the licence call uses station.
        /// </summary>
        private static void PrintFunctions(CIMAgentAddOnRS addOn, string station)
        {
            var functions = addOn.CreateFunction();
            var revisions = functions.GetRevisions();
            Console.WriteLine("Revisions: {0}", revisions.Result);
            foreach (var revision in revisions.Datas)
            {
                Console.WriteLine("  Type={0} Revision={1} CIMRevision={2} IsEnableRevInf={3}", revision.Type, revision.Revision, revision.CIMRevision, revision.IsEnableRevInf);
            }
            var patches = functions.GetPatches();
            Console.WriteLine("Patches: {0}", patches.Result);
            foreach (var patch in patches.Datas)
            {
                Console.WriteLine("  {0} {1} installed {2:s}", patch.Name, patch.Version, patch.InstallDate);
            }
            var licenses = functions.GetLicenses(station);
            Console.WriteLine("Licences of {0}: {1}, {2} licence(s), CHS5100 flag {3}", station, licenses.Result, licenses.Datas.Count, licenses.CHS5100Flag);
            foreach (var license in licenses.Datas)
            {
                Console.WriteLine("  {0} {1}", license.ProductName, license.Name);
            }
            var config = functions.GetAdditionalDataConf();
            Console.WriteLine("Additional data: root folder {0}", config.GetRootFolderPath());
            Console.WriteLine(config.GetExcecutableConfig());
            Console.WriteLine(config.GetFileConfig());
            Console.WriteLine(config.GetPerformanceCounterConfig());
            Console.WriteLine(config.GetRegistryConfig());
        }

        /// <summary>
        /// As the CIM Server: GetSCSInfo to the accessor service on this machine, at the port of the service setting.
        /// </summary>
        private static int SendGetSCSInfo(string agentAddress, string request)
        {
            int port;
            NetTcpBinding binding;
            // Port and binding come from the agent configuration. The host is always localhost, so
            // agentAddress only travels inside the arguments and is not used to connect.
            new CIMAgentConfiguration4Agent().GetCIMAgentServerBinding(out port, out binding);
            var address = string.Format("net.tcp://localhost:{0}/Welbetor/CIMAccessorServiceRS", port);
            var factory = new ChannelFactory<ICIMAccessorServiceRS>(binding, address);
            // A synchronous call on a new channel, with the project ID fixed to "Example".
            var reply = factory.CreateChannel().GetSCSInfo(new GetSCSInfoArgs
            {
                AgentAddress = agentAddress,
                GlobalADProjectID = new GlobalADProjectID { Id = "Example" },
                AddressXml = request,
            });
            // Abort tears down the factory and its channel at once, without a graceful close.
            factory.Abort();
            Console.WriteLine(reply.Xml);
            // Each attachment is printed as its name followed by its content.
            foreach (var attachment in reply.Attachments)
            {
                Console.WriteLine("--- attachment {0} ---", attachment.Key);
                Console.WriteLine(attachment.Value);
            }
            Console.WriteLine("{0} attachment(s).", reply.Attachments.Count);
            return 0;
        }
    }
}
