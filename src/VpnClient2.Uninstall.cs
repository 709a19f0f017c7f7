/*
 * Maintains a per-user uninstall entry under HKCU for the client installed in the roaming AppData
 * folder. EnsureForAppDataRuntime proceeds only when the running executable is the copy in that
 * folder, then hands over to Ensure. Ensure creates or overwrites the key's values and points the
 * uninstall commands at the setup executable with "--uninstall" flags; Remove deletes the key
 * tree. Ensure and Remove catch their own exceptions and report outcomes through an optional log
 * callback via SafeLog. The display version and estimated size are read from the installed files
 * when available.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace VpnClient2
{
    internal static class WindowsUninstallRegistration
    {
        public const string AppDataFolderName = "VPNCLIENT";
        public const string ExeName = "VpnClient2.exe";
        public const string SetupName = "VpnClientSetup.exe";
        public const string DisplayName = "Bravonix VPN Client";
        public const string Publisher = "Bravonix Computer Solutions Ltd.";
        public const string UrlInfoAbout = "https://vendor-support.example/REP/VPN/";
        /// <summary>
        /// Opened under HKCU in both Ensure and Remove, so the entry belongs to the current user
        /// only.
        /// </summary>
        public const string RegistrySubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Bravonix.VpnClient2";

        public static void EnsureForAppDataRuntime(string appVersion, Action<string> log)
        {
            string installDir = GetAppDataInstallDirectory();
            string installedExe = Path.Combine(installDir, ExeName);
            string currentExe = GetCurrentExecutablePath();
            // If the process path cannot be read it comes back empty, PathsEqual falls back to a
            // raw comparison that fails, and registration is skipped.
            if (!PathsEqual(currentExe, installedExe))
            {
                SafeLog(log, "Uninstall registration skipped: current process is not the AppData runtime.");
                return;
            }

            Ensure(installDir, appVersion, log);
        }

        public static void Ensure(string installDir, string appVersion, Action<string> log)
        {
            try
            {
                // A blank directory defaults to the AppData install folder.
                if (string.IsNullOrWhiteSpace(installDir))
                {
                    installDir = GetAppDataInstallDirectory();
                }

                string runtimeExe = Path.Combine(installDir, ExeName);
                string setupExe = Path.Combine(installDir, SetupName);
                // Without a caller-supplied version, the installed executable's version info is
                // used instead. That can be empty when the file is missing, and an empty string is
                // then written as DisplayVersion.
                string displayVersion = string.IsNullOrWhiteSpace(appVersion)
                    ? ReadDisplayVersion(runtimeExe)
                    : appVersion;
                int estimatedSizeKb = CalculateEstimatedSizeKb(runtimeExe, setupExe);

                // CreateSubKey opens the key if it already exists, so repeated calls overwrite the
                // same values rather than adding entries.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    if (key == null)
                    {
                        SafeLog(log, "Uninstall registration failed: registry key could not be opened.");
                        return;
                    }

                    key.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
                    key.SetValue("DisplayVersion", displayVersion, RegistryValueKind.String);
                    key.SetValue("Publisher", Publisher, RegistryValueKind.String);
                    key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                    key.SetValue("DisplayIcon", runtimeExe, RegistryValueKind.String);
                    // The path is quoted so that a folder containing spaces stays one argument.
                    key.SetValue("UninstallString", Quote(setupExe) + " --uninstall", RegistryValueKind.String);
                    key.SetValue("QuietUninstallString", Quote(setupExe) + " --uninstall --quiet", RegistryValueKind.String);
                    key.SetValue("EstimatedSize", estimatedSizeKb, RegistryValueKind.DWord);
                    key.SetValue("URLInfoAbout", UrlInfoAbout, RegistryValueKind.String);
                    // Setting NoModify and NoRepair to 1 marks the entry as offering removal only.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }

                SafeLog(log, "Uninstall registration ensured: HKCU\\" + RegistrySubKey + " version " + displayVersion);
            }
            catch (Exception ex)
            {
                SafeLog(log, "Uninstall registration failed safely: " + ex.Message);
            }
        }

        public static void Remove(Action<string> log)
        {
            try
            {
                // Passing false makes a missing key a no-op instead of an error.
                Registry.CurrentUser.DeleteSubKeyTree(RegistrySubKey, false);
                SafeLog(log, "Uninstall registration removed: HKCU\\" + RegistrySubKey);
            }
            catch (Exception ex)
            {
                SafeLog(log, "Uninstall registration removal failed safely: " + ex.Message);
            }
        }

        public static string GetAppDataInstallDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataFolderName);
        }

        private static string GetCurrentExecutablePath()
        {
            try
            {
                // MainModule can throw when the module cannot be read; any failure ends in an
                // empty string.
                string path = Process.GetCurrentProcess().MainModule.FileName;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string ReadDisplayVersion(string runtimeExe)
        {
            try
            {
                if (File.Exists(runtimeExe))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(runtimeExe);
                    // ProductVersion is preferred and FileVersion is the fallback. Each has a zero
                    // revision trimmed before it is returned.
                    if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                    {
                        return TrimTrailingVersionZero(info.ProductVersion);
                    }

                    if (!string.IsNullOrWhiteSpace(info.FileVersion))
                    {
                        return TrimTrailingVersionZero(info.FileVersion);
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string TrimTrailingVersionZero(string versionText)
        {
            Version version;
            if (Version.TryParse(versionText, out version) && version.Revision == 0 && version.Build >= 0)
            {
                return version.Major + "." + version.Minor + "." + version.Build;
            }

            return versionText;
        }

        private static int CalculateEstimatedSizeKb(params string[] paths)
        {
            long bytes = 0;
            foreach (string path in paths)
            {
                try
                {
                    // Missing or unreadable files add nothing to the total.
                    if (File.Exists(path))
                    {
                        bytes += new FileInfo(path).Length;
                    }
                }
                catch
                {
                }
            }

            // Division floors, and the result is clamped between 1 and int.MaxValue. For example,
            // 500 bytes gives 0 and reports 1, while 3,000,000 bytes gives 2929.
            long kb = bytes / 1024L;
            return (int)Math.Max(1L, Math.Min(int.MaxValue, kb));
        }

        private static bool PathsEqual(string left, string right)
        {
            try
            {
                // Both paths are made absolute, stripped of a trailing separator and compared
                // ignoring case. If normalising throws, for example on an empty path, the raw
                // strings are compared instead.
                return string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static void SafeLog(Action<string> log, string message)
        {
            // A null callback is allowed, and an exception thrown by the callback is swallowed so
            // logging never interrupts registration.
            try
            {
                if (log != null)
                {
                    log(message);
                }
            }
            catch
            {
            }
        }
    }
}
