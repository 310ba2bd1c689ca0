/*
 * Tests the RS accessor service end to end: most tests host an agent service, open the accessor
 * service that CIMAgentAddOnRS creates, call its GetSCSInfo over net.tcp as a client and check the
 * StationInfo XML and attachments it returns. Other tests drive CIMAgentAccessorRS directly, once
 * at an address where no agent listens and once with a proxy factory whose first proxy drops the
 * connection. One test calls CIMAccessorServiceRS with a broker that denies access rights. The
 * args field is the shared request, and tests change its AgentAddress before calling.
 * Installation.ForgetRevision runs before and after each test.
 */
using System;
using System.ServiceModel;
using System.Xml;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor.Result;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AccessorService;
using Xunit;

namespace RS.Tests
{
    public class AccessorServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so a test that changes AgentAddress leaves
        /// the next test's request untouched. The "L" fills the NIU position of the request, and
        /// AgentServiceTests shows that a position other than L or R fails.
        /// </summary>
        private readonly GetSCSInfoArgs args = new GetSCSInfoArgs
        {
            AgentAddress = "127.0.0.1",
            GlobalADProjectID = new GlobalADProjectID { Id = "P1" },
            AddressXml = string.Format(Services.Request, "L"),
        };

        public AccessorServiceTests()
        {
            Installation.ForgetRevision();
            Services.UseFreePort();
        }

        public void Dispose()
        {
            Installation.ForgetRevision();
        }

        [Fact]
        public void J7_AccessorJoinsTheAgentsRevInfAndTheLicences()
        {
            // The test factory grants CHS5100, so the agent answers with its RevInf data, which
            // the accessor puts into StationInfo beside the licences; the tool texts come back as
            // a single RevInf.txt attachment.
            var factory = new TestCollectorFactory(null, new GrantingLicenseSource("CHS5100"));
            using (Services.HostAgent(new CIMAgentServiceRS(factory)))
            {
                var reply = CallAccessor();

                var station = Services.Load(reply.Xml).DocumentElement;
                Assert.Equal("StationInfo", station.Name);
                Assert.Equal("Success", station.GetAttribute("Status"));
                // SCS0102 is SCS followed by the two-digit domain 01 and station 02 of the
                // request.
                Assert.Equal("SCS0102", station.SelectSingleNode("SCSRevInf/StationName").InnerText);
                Assert.Equal(2, station.SelectNodes("SCSRevInf/IORevInf").Count);
                Assert.Equal("SCS0102", ((XmlElement)station.SelectSingleNode("Licenses")).GetAttribute("StationName"));

                var revInf = Assert.Single(reply.Attachments);
                Assert.Equal("RevInf.txt", revInf.Key);
                // The attachment holds the text of the controller and of each module, separated by
                // runs of 80 dashes: two modules give three parts, the controller first, then
                // SAI143, then SNT401.
                var dashes = new string('-', 80);
                var parts = revInf.Value.Split(new[] { dashes }, StringSplitOptions.None);
                Assert.Equal(3, parts.Length);
                Assert.StartsWith("Station Name    :SCS0102", parts[0]);
                Assert.Contains("IOM Model       :SAI143", parts[1]);
                Assert.Contains("IOM Model       :SNT401", parts[2]);
            }
        }

        [Fact]
        public void AgentRefusingForWantOfTheLicenceIsReportedInsideStationInfo()
        {
            // The add-on's own agent service is hosted here rather than a test factory; its
            // licence check refuses, and the refusal comes back inside StationInfo with Status
            // Fail while Licenses is still present.
            using (var agent = new CIMAgentAddOnRS().CreateAgentService())
            {
                agent.Open();
                args.AgentAddress = "localhost";
                var station = Services.Load(CallAccessor().Xml).DocumentElement;

                Assert.Equal("Fail", station.GetAttribute("Status"));
                var error = (XmlElement)station.SelectSingleNode("SCSRevInf/CIMException");
                Assert.Equal("NoLicense2ExecuteRevInfRS", error.GetAttribute("ErrorCode"));
                Assert.NotNull(station.SelectSingleNode("Licenses"));
            }
        }

        [Fact]
        public void UnreachableAgentIsAnAgentError()
        {
            // No agent is hosted at 127.0.0.2. Through the service the failure becomes Status
            // AgentError with no attachments; called directly, CIMAgentAccessorRS throws a
            // CIMAgentException with AgentError and the communication error code.
            args.AgentAddress = "127.0.0.2";
            var reply = CallAccessor();
            Assert.Equal("AgentError", Services.Load(reply.Xml).DocumentElement.GetAttribute("Status"));
            Assert.Empty(reply.Attachments);

            var accessor = new CIMAgentAccessorRS("127.0.0.2", new CIMAgentServiceProxyFactoryRS());
            string xml;
            System.Collections.Generic.IDictionary<string, string> attachments;
            var error = Assert.Throws<CIMAgentException>(() => accessor.GetSCSInfo(args.AddressXml, out xml, out attachments, new WCFInfoHolder()));
            Assert.Equal(AgentResult.AgentError, error.Result);
            Assert.Equal(ErrorCodeDetailCIMAgent.AgentServiceCommunicationError, error.ErrorCode);
        }

        [Fact]
        public void ConnectionDroppedWhileClosingIsRetriedWithANewProxy()
        {
            var proxies = new DroppingProxyFactory();
            var accessor = new CIMAgentAccessorRS("127.0.0.1", proxies);
            string xml;
            System.Collections.Generic.IDictionary<string, string> attachments;

            Assert.Equal(AgentResult.Success, accessor.GetSCSInfo(args.AddressXml, out xml, out attachments, new WCFInfoHolder()));
            // Two proxies: the first fails both the call and its Close with a
            // CommunicationException, and the second, made for the retry, succeeds.
            Assert.Equal(2, proxies.Created);
        }

        [Fact]
        public void CallerWithoutAccessRightsGetsNoAuthority()
        {
            // The service is built directly with the broker, without hosting; denied rights yield
            // a StationInfo element with Status NO_AUTHORITY and no children.
            var reply = new CIMAccessorServiceRS(new NoRightsBroker()).GetSCSInfo(args);

            var station = Services.Load(reply.Xml).DocumentElement;
            Assert.Equal("StationInfo", station.Name);
            Assert.Equal("NO_AUTHORITY", station.GetAttribute("Status"));
            Assert.False(station.HasChildNodes);
        }

        /// <summary>The accessor keeps one agent accessor an address for the process: each test calls its agent at an address of its own.
        /// Opens the accessor service that the add-on creates on a port of its own, and calls it as the CIM Server does.</summary>
        private GetSCSInfoRetVal CallAccessor()
        {
            // The agent's port setting is read before UseFreePort runs again and afterwards given
            // to the accessor as its agent port, so the accessor calls the agent this test hosted
            // while its own port comes from the binding read after the call.
            var agentPort = Environment.GetEnvironmentVariable(CIMAgentConfiguration4Agent.Setting_ServicePort);
            Services.UseFreePort();
            int accessorPort;
            NetTcpBinding binding;
            new CIMAgentConfiguration4Agent().GetCIMAgentServerBinding(out accessorPort, out binding);
            using (var host = new CIMAgentAddOnRS().CreateAccessorService())
            {
                Environment.SetEnvironmentVariable(Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.CIMAgentAccessConfiguration.Setting_AgentPort, agentPort);
                host.Open();
                var address = string.Format("net.tcp://localhost:{0}/Welbetor/CIMAccessorServiceRS", accessorPort);
                var channels = new ChannelFactory<ICIMAccessorServiceRS>(binding, address);
                try
                {
                    return channels.CreateChannel().GetSCSInfo(args);
                }
                finally
                {
                    // Abort rather than Close: Close on a faulted channel factory throws, which
                    // would replace the returned reply or the real exception.
                    channels.Abort();
                }
            }
        }

        /// <summary>Its first proxy loses the connection: the call and the close fail with a communication error.</summary>
        private class DroppingProxyFactory : IServiceProxyFactory<ICIMAgentServiceRS>
        {
            public int Created { get; private set; }

            /// <summary>
            /// Created++ == 0 compares the count before the increment: the first proxy gets Drops
            /// true, every later one false, and Created ends as the number of proxies made.
            /// </summary>
            public ICIMAgentServiceRS Create(string ipAddress) { return new DroppingProxy { Drops = Created++ == 0 }; }
        }

        private class DroppingProxy : ICIMAgentServiceRS, ICommunicationObject, IWCFHeaderRWCreator
        {
            public bool Drops { get; set; }

            public AgentResult GetSCSInfo(string arguments, out string xml, out System.Collections.Generic.IDictionary<string, string> attachments)
            {
                if (Drops) throw new CommunicationException("The connection was dropped.");
                xml = "<SCSRevInf Status=\"Success\" />";
                attachments = new System.Collections.Generic.Dictionary<string, string>();
                return AgentResult.Success;
            }

            /// <summary>
            /// With a null channel WCFHeaderRW opens no OperationContextScope, and with no current
            /// OperationContext its reads and writes return at once.
            /// </summary>
            public IWCFHeaderRW CreateWCFHeaderRW(WCFInfoHolder holder = null) { return new WCFHeaderRW(null, holder); }

            /// <summary>
            /// State reports Opened whatever Close or Abort did.
            /// </summary>
            public CommunicationState State { get { return CommunicationState.Opened; } }

            /// <summary>
            /// The dropping proxy also throws on Close, so the accessor meets a second failure
            /// while closing it.
            /// </summary>
            public void Close() { if (Drops) throw new CommunicationException("The connection was dropped."); }

            public void Close(TimeSpan timeout) { Close(); }

            public void Abort() { }

            public void Open() { }

            public void Open(TimeSpan timeout) { }

            public IAsyncResult BeginClose(AsyncCallback callback, object state) { throw new NotSupportedException(); }

            public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }

            public IAsyncResult BeginOpen(AsyncCallback callback, object state) { throw new NotSupportedException(); }

            public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }

            public void EndClose(IAsyncResult result) { }

            public void EndOpen(IAsyncResult result) { }

#pragma warning disable 67 // never raised: the accessor only listens
            public event EventHandler Closed, Closing, Faulted, Opened, Opening;
#pragma warning restore 67
        }

        private class NoRightsBroker : ICIMAgentAccessorBroker
        {
            /// <summary>
            /// Every member but HasAccessRights goes to a real CIMAgentAccessorBroker, so only the
            /// rights check differs from the real broker.
            /// </summary>
            private readonly CIMAgentAccessorBroker real = new CIMAgentAccessorBroker();

            public void ThrowIfClientIsNotLocal() { real.ThrowIfClientIsNotLocal(); }

            public bool HasAccessRights(GlobalADProjectID projectId) { return false; }

            public GetLicensesResult GetLicenses(GetLicensesArgs licensesArgs, WCFInfoHolder holder) { return real.GetLicenses(licensesArgs, holder); }

            public string CreateErrorXml(string key, AgentResult result, string xml) { return real.CreateErrorXml(key, result, xml); }
        }
    }
}
