/*
 * Main has two modes. With --uninstall it only removes the uninstall registration and returns.
 * Otherwise it loads settings.xml from the AppData install folder, or starts from empty settings
 * when the file is absent. It normalizes the sources, writes the file back, ensures the uninstall
 * registration, and logs the local package version and every source. Finally it asks
 * UpdateSourceManager for the first source holding a valid runtime exe, staged under the install
 * folder's staging subfolder. The settings file is rewritten before the update check, so
 * normalized or default sources persist even when no candidate is found.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace VpnClient2
{
    internal static class Program
    {
        public const string SettingsFileName = "settings.xml";

        private static void Main(string[] args)
        {
            Action<string> log = Console.WriteLine;
            if (Array.IndexOf(args, "--uninstall") >= 0)
            {
                // With --quiet, null is passed in place of the console logger.
                WindowsUninstallRegistration.Remove(Array.IndexOf(args, "--quiet") >= 0 ? null : log);
                return;
            }

            log(WindowsUninstallRegistration.DisplayName + " " + InstallerBuildInfo.AppVersion + " built " + InstallerBuildInfo.BuildTimeLocal);
            string installDir = WindowsUninstallRegistration.GetAppDataInstallDirectory();
            string settingsPath = Path.Combine(installDir, SettingsFileName);
            XmlSerializer serializer = new XmlSerializer(typeof(SettingsVars));
            // Used as-is when settings.xml is absent, which leaves UpdateSources null until
            // EnsureSettingsSources fills it. A malformed file makes Deserialize throw, so Main
            // ends before anything is rewritten.
            SettingsVars settings = new SettingsVars();
            if (File.Exists(settingsPath))
            {
                using (FileStream stream = File.OpenRead(settingsPath))
                {
                    settings = (SettingsVars)serializer.Deserialize(stream);
                }
            }

            // Fills an unset or empty list with the four default sources and normalizes type and
            // path in place. The loop below relies on UpdateSources being set after this call.
            UpdateSourceManager.EnsureSettingsSources(settings);
            // File.Create below fails when the folder does not exist. CreateDirectory does nothing
            // when it already exists.
            Directory.CreateDirectory(installDir);
            using (FileStream stream = File.Create(settingsPath))
            {
                serializer.Serialize(stream, settings);
            }

            WindowsUninstallRegistration.EnsureForAppDataRuntime(InstallerBuildInfo.AppVersion, log);
            log("local app package version: " + AppPackageVersionRules.FormatVersion(AppPackageVersionRules.ReadLocalAppPackageVersion(installDir)));
            foreach (UpdateSourceSettings source in settings.UpdateSources)
            {
                log("source " + UpdateSourceManager.GetSafeDisplayPath(source)
                    + " | runtime " + UpdateSourceManager.GetRuntimeExeLocation(source)
                    + " | updater " + UpdateSourceManager.GetUpdaterExeLocation(source)
                    + " | password " + UpdateSourceManager.GetPasswordDisplayState(source));
            }

            // Null options leave UpdateSourceManager to its own defaults for user agent, timeouts
            // and host order.
            UpdateSourceManager.UpdateSourceCandidate candidate = UpdateSourceManager.SelectFirstValidExeCandidate(
                settings.UpdateSources,
                UpdateSourceManager.RuntimeExeName,
                Path.Combine(installDir, "staging"),
                log,
                null);
            // Null means every enabled source was missing, failed validation or threw.
            if (candidate == null)
            {
                log("update check: no source held a valid " + UpdateSourceManager.RuntimeExeName);
                return;
            }

            log("update check: " + UpdateSourceManager.GetSafeDisplayPath(candidate.Source) + " has version " + candidate.Version + ", staged at " + candidate.StagedPath);
        }
    }
}
