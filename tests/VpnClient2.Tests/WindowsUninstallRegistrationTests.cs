/*
 * Ensure writes this app's uninstall entry under HKCU in the real registry, and Remove deletes it.
 * The test then checks that EnsureForAppDataRuntime declines to register when the test host is not
 * the AppData runtime. The registry key is shared state, so the test removes it before finishing.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace VpnClient2.Tests
{
    public class WindowsUninstallRegistrationTests
    {
        [Fact]
        public void EnsureWritesTheEntryAndRemoveDeletesIt()
        {
            string installDir = UpdateSourceManagerTests.NewFolder();
            // Ensure is pointed at a folder holding the app exe under its expected name. In the
            // other tests this exe carries version 7.10.1.0.
            File.Copy(typeof(WindowsUninstallRegistration).Assembly.Location, Path.Combine(installDir, WindowsUninstallRegistration.ExeName));
            List<string> log = new List<string>();

            WindowsUninstallRegistration.Ensure(installDir, "7.9.0", log.Add);
            Assert.Contains("Uninstall registration ensured: HKCU\\" + WindowsUninstallRegistration.RegistrySubKey + " version 7.9.0", log);
            // The empty version overwrites 7.9.0. The key ends up at 7.10.1, the copied exe's
            // version without its fourth part.
            WindowsUninstallRegistration.Ensure(installDir, string.Empty, log.Add);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(WindowsUninstallRegistration.RegistrySubKey))
            {
                Assert.Equal(WindowsUninstallRegistration.DisplayName, key.GetValue("DisplayName"));
                Assert.Equal("7.10.1", key.GetValue("DisplayVersion"));
                Assert.Equal(installDir, key.GetValue("InstallLocation"));
                // The quoted updater path plus --uninstall is what sends Windows back into
                // Program's uninstall branch.
                Assert.Equal("\"" + Path.Combine(installDir, "VpnClientSetup.exe") + "\" --uninstall", key.GetValue("UninstallString"));
                Assert.True((int)key.GetValue("EstimatedSize") >= 1);
                Assert.Equal(1, key.GetValue("NoModify"));
                Assert.Equal(1, key.GetValue("NoRepair"));
            }

            WindowsUninstallRegistration.Remove(log.Add);
            Assert.Null(Registry.CurrentUser.OpenSubKey(WindowsUninstallRegistration.RegistrySubKey));
            // Removing an entry that is already gone does not throw and still logs "removed",
            // giving two such lines.
            WindowsUninstallRegistration.Remove(log.Add);
            Assert.Equal(2, log.FindAll(line => line.StartsWith("Uninstall registration removed: ")).Count);

            // The test process does not run from the AppData install folder, so the call only logs
            // a skip and leaves the key absent.
            WindowsUninstallRegistration.EnsureForAppDataRuntime("7.10.1", log.Add);
            Assert.Null(Registry.CurrentUser.OpenSubKey(WindowsUninstallRegistration.RegistrySubKey));
            Assert.Contains("Uninstall registration skipped: current process is not the AppData runtime.", log);
        }
    }
}
