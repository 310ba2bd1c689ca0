/*
 * Checks that CIMAgentAddOnRS is enabled only while a PackageGroup value exists under the
 * ProSafe-RS Install key, in either the native or the Wow6432Node view of HKLM, and that it
 * reports name RS and revision R1.03.00. The test saves the machine's own value first and restores
 * it after deleting both test values. The assembly attribute turns off parallel runs for the whole
 * test assembly, whose tests share the registry, environment variables and installed files.
 */
using Microsoft.Win32;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RS.Tests
{
    public class AddOnTests
    {
        private const string Install = @"HKEY_LOCAL_MACHINE\Software\WELBETOR\ProSafe-RS\Install";
        private const string WowInstall = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\WELBETOR\ProSafe-RS\Install";

        [Fact]
        public void J1_AddOnIsEnabledOnlyWhenProSafeRSIsInstalled()
        {
            var installed = Registry.GetValue(Install, "PackageGroup", null);
            try
            {
                Registry.SetValue(Install, "PackageGroup", "RS");
                var addOn = new CIMAgentAddOnRS();
                Assert.True(addOn.IsEnable);
                Assert.Equal("RS", addOn.Name);
                Assert.Equal("R1.03.00", addOn.Revision);

                // With the native value gone and no Wow6432Node value yet, the add-on is disabled.
                DeleteValue(Install);
                Assert.False(new CIMAgentAddOnRS().IsEnable);

                Registry.SetValue(WowInstall, "PackageGroup", "RS");
                Assert.True(new CIMAgentAddOnRS().IsEnable);
            }
            finally
            {
                DeleteValue(WowInstall);
                DeleteValue(Install);
                if (installed != null)
                {
                    Registry.SetValue(Install, "PackageGroup", installed);
                }
            }
        }

        private static void DeleteValue(string keyName)
        {
            // Drops the hive name, so "HKEY_LOCAL_MACHINE\Software\..." opens writable as
            // "Software\..." under LocalMachine. A missing key gives null and nothing is deleted;
            // false keeps DeleteValue from throwing when the value is absent.
            using (var key = Registry.LocalMachine.OpenSubKey(keyName.Substring(keyName.IndexOf('\\') + 1), true))
            {
                key?.DeleteValue("PackageGroup", false);
            }
        }
    }
}
