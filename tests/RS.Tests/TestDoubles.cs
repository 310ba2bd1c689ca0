using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf;

namespace RS.Tests
{
    /// <summary>A test's own licence source: grants the licences it is given.</summary>
    public class GrantingLicenseSource : ILicenseAccessExecuter
    {
        private readonly string[] licenses;

        public GrantingLicenseSource(params string[] licenses)
        {
            this.licenses = licenses;
        }

        public bool HasLicense(string licenseName)
        {
            return licenses.Contains(licenseName);
        }

        public IList<string> GetLicenses(string productName, string stationName)
        {
            return licenses.ToList();
        }
    }

    /// <summary>The real collectors, with the product collector on a given folder and licence source.</summary>
    public class TestCollectorFactory : ICollectorFactoryRS
    {
        private readonly CollectorFactoryRS real = new CollectorFactoryRS();
        private readonly string folderRS;
        private readonly ILicenseAccessExecuter licenses;

        public TestCollectorFactory(string folderRS, ILicenseAccessExecuter licenses)
        {
            this.folderRS = folderRS;
            this.licenses = licenses;
        }

        public IRevInfCollector ScsCollector { get; set; }

        public IProductCollectorRS GetProductCollector() { return new ProductCollectorRS(folderRS, licenses); }

        public IRevInfCollector GetSCSRevInfCollector(string revision) { return ScsCollector ?? real.GetSCSRevInfCollector(revision); }

        public IRevInfCollector GetSCSIOMRevInfCollector(string revision) { return real.GetSCSIOMRevInfCollector(revision); }

        public ILicenseCollector GetLicenseCollector() { return new LicenseCollector(licenses); }
    }

    public static class Installation
    {
        /// <summary>ProductCollectorRS keeps the first revision read for the process: each test starts without it.</summary>
        public static void ForgetRevision()
        {
            typeof(ProductCollectorRS).GetField("productRevision", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
