/*
 * Chooses an update executable from a list of NAS (UNC share) and Web sources, copies it to a
 * local staging folder and checks it before handing it back. Settings are cloned and normalized,
 * then BuildSourceOrder puts a pingable NAS host first, then Web sources, then the other NAS
 * paths. SelectFirstValidExeCandidate checks each source in that order under a per-type timeout
 * and returns the first staged file that passes the size, MZ/PE header and version checks. A NAS
 * check may open a temporary Windows network connection with a password kept under DPAPI for the
 * current user, and closes it when the check ends. Failures never reach the caller as exceptions;
 * they become skip messages sent to the optional log callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VpnClient2
{
    /// <summary>
    /// Holds no mutable state of its own; the only process-wide side effect is the
    /// ServicePointManager settings changed by web checks.
    /// </summary>
    internal static class UpdateSourceManager
    {
        public const string RuntimeExeName = "VpnClient2.exe";
        /// <summary>
        /// GetExeLocation appends this name, like RuntimeExeName, to a source path, or puts it in
        /// place of the path's own file name.
        /// </summary>
        public const string UpdaterExeName = "VpnClientSetup.exe";
        /// <summary>
        /// GetExeLocation returns this URL unchanged for RuntimeExeName, because its last segment
        /// already matches; for any other name it swaps only that segment.
        /// </summary>
        public const string DefaultWebRuntimeUrl = "https://updates.example/REP/VPN/VpnClient2.exe";

        /// <summary>
        /// The comparisons use &lt;=, so a file of exactly 1024 bytes is still rejected.
        /// </summary>
        private const long MinimumReasonableExeSizeBytes = 1024;
        /// <summary>
        /// Passed as dwType in NetResource so WNetAddConnection2 connects a disk share.
        /// </summary>
        private const int ResourceTypeDisk = 1;
        /// <summary>
        /// Flag for WNetAddConnection2 so the connection is not remembered across logons.
        /// </summary>
        private const int ConnectTemporary = 4;
        private const int ErrorSessionCredentialConflict = 1219;

        /// <summary>
        /// ProtectPassword and TryUnprotectPassword must use the same entropy bytes; if they
        /// change, every saved password fails to unprotect and shows as Invalid.
        /// </summary>
        private static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes("VPNCLIENT.UpdateSourcePassword.v1");

        /// <summary>
        /// Result of GetPasswordDisplayState; NotApplicable is used for Web sources and for null.
        /// </summary>
        public enum PasswordDisplayState
        {
            NotApplicable,
            Missing,
            Saved,
            Invalid,
        }

        /// <summary>
        /// Defaults apply whenever SelectFirstValidExeCandidate receives null options.
        /// </summary>
        public sealed class UpdateSourceSelectionOptions
        {
            /// <summary>
            /// IsHostReachable raises any value below 100 ms to 100 ms.
            /// </summary>
            public int HostPingTimeoutMilliseconds { get; set; } = 450;
            /// <summary>
            /// Upper bound on the whole check of one NAS source, including the connect, the copy
            /// and the validation.
            /// </summary>
            public int NasTimeoutMilliseconds { get; set; } = 2500;
            /// <summary>
            /// Used both as the overall bound on a web check and as the request and read timeout of
            /// TimeoutWebClient.
            /// </summary>
            public int WebTimeoutMilliseconds { get; set; } = 5000;
            public string UserAgent { get; set; } = "VPN Client SelfUpdate";
            /// <summary>
            /// Compared case-insensitively with the host part of each NAS UNC path; a host that no
            /// NAS source uses is never pinged.
            /// </summary>
            public string[] HostReachabilityOrder { get; set; } = new string[] { "NAS", "10.200.10.100", "10.0.10.100" };
        }

        /// <summary>
        /// Result of a successful selection; Source is the normalized clone, SourceLocation is the
        /// resolved UNC path or URL, and StagedPath is the local copy the caller goes on to use.
        /// </summary>
        public sealed class UpdateSourceCandidate
        {
            public UpdateSourceCandidate(UpdateSourceSettings source, string sourceLocation, string stagedPath, Version version)
            {
                Source = source;
                SourceLocation = sourceLocation;
                StagedPath = stagedPath;
                Version = version;
            }

            public UpdateSourceSettings Source { get; private set; }
            public string SourceLocation { get; private set; }
            public string StagedPath { get; private set; }
            public Version Version { get; private set; }
        }

        /// <summary>
        /// Version is non-null only when IsValid is true; Message holds the reason either way.
        /// </summary>
        public sealed class CandidateValidation
        {
            private CandidateValidation(bool isValid, Version version, string message)
            {
                IsValid = isValid;
                Version = version;
                Message = message;
            }

            public bool IsValid { get; private set; }
            public Version Version { get; private set; }
            public string Message { get; private set; }

            public static CandidateValidation Ok(Version version, string message)
            {
                return new CandidateValidation(true, version, message);
            }

            public static CandidateValidation Fail(string message)
            {
                return new CandidateValidation(false, null, message);
            }
        }

        /// <summary>
        /// Builds a new list on each call, so callers may change it freely; the three NAS entries
        /// use the hosts from HostReachabilityOrder, so the ping step can match them.
        /// </summary>
        public static List<UpdateSourceSettings> CreateDefaultSources()
        {
            return new List<UpdateSourceSettings>
            {
                CreateDefaultNasSource("\\\\NAS\\02copy\\INSTALL\\INSTALLinONE\\SYSTEM\\BRAVONIX-SOFT"),
                CreateDefaultNasSource("\\\\10.200.10.100\\02copy\\INSTALL\\INSTALLinONE\\SYSTEM\\BRAVONIX-SOFT"),
                CreateDefaultNasSource("\\\\10.0.10.100\\02copy\\INSTALL\\INSTALLinONE\\SYSTEM\\BRAVONIX-SOFT"),
                new UpdateSourceSettings
                {
                    Enabled = true,
                    Type = "Web",
                    Path = DefaultWebRuntimeUrl,
                },
            };
        }

        /// <summary>
        /// Returns normalized clones and never changes settings; null entries are skipped, and a
        /// list with no usable entries (for example only nulls) falls back to the defaults.
        /// </summary>
        public static List<UpdateSourceSettings> GetEffectiveSources(SettingsVars settings)
        {
            if (settings == null || settings.UpdateSources == null || settings.UpdateSources.Count == 0)
            {
                return CreateDefaultSources();
            }

            List<UpdateSourceSettings> result = new List<UpdateSourceSettings>();
            foreach (UpdateSourceSettings source in settings.UpdateSources)
            {
                if (source == null)
                {
                    continue;
                }

                UpdateSourceSettings clone = source.Clone();
                NormalizeSource(clone);
                result.Add(clone);
            }

            return result.Count == 0 ? CreateDefaultSources() : result;
        }

        /// <summary>
        /// Changes settings in place, unlike GetEffectiveSources; null entries stay in the list
        /// because NormalizeSource ignores them.
        /// </summary>
        public static void EnsureSettingsSources(SettingsVars settings)
        {
            if (settings == null)
            {
                return;
            }

            if (settings.UpdateSources == null || settings.UpdateSources.Count == 0)
            {
                settings.UpdateSources = CreateDefaultSources();
                return;
            }

            foreach (UpdateSourceSettings source in settings.UpdateSources)
            {
                NormalizeSource(source);
            }
        }

        /// <summary>
        /// DataProtectionScope.CurrentUser means only the same Windows user can unprotect the
        /// result; an empty input gives an empty string, which TryGetNasPassword treats as no saved
        /// password.
        /// </summary>
        public static string ProtectPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }

            byte[] protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password),
                PasswordEntropy,
                DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Any failure, such as bad Base64, another user's blob or different entropy, returns false
        /// with an empty password instead of throwing.
        /// </summary>
        public static bool TryUnprotectPassword(string protectedPassword, out string password)
        {
            password = string.Empty;
            if (string.IsNullOrWhiteSpace(protectedPassword))
            {
                return false;
            }

            try
            {
                byte[] unprotectedBytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedPassword),
                    PasswordEntropy,
                    DataProtectionScope.CurrentUser);

                password = Encoding.UTF8.GetString(unprotectedBytes);
                return true;
            }
            catch
            {
                password = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// A saved password wins over UseDefaultNasPassword, so an unreadable saved password shows
        /// Invalid even when the default flag is set.
        /// </summary>
        public static PasswordDisplayState GetPasswordDisplayState(UpdateSourceSettings source)
        {
            if (source == null || !IsNasSource(source))
            {
                return PasswordDisplayState.NotApplicable;
            }

            if (!string.IsNullOrWhiteSpace(source.ProtectedPassword))
            {
                string ignored;
                return TryUnprotectPassword(source.ProtectedPassword, out ignored) ? PasswordDisplayState.Saved : PasswordDisplayState.Invalid;
            }

            return source.UseDefaultNasPassword ? PasswordDisplayState.Saved : PasswordDisplayState.Missing;
        }

        /// <summary>
        /// Uses the same precedence as GetPasswordDisplayState; status is a short text for the log,
        /// and the password comes back in plain text.
        /// </summary>
        public static bool TryGetNasPassword(UpdateSourceSettings source, out string password, out string status)
        {
            password = string.Empty;
            status = "password missing";
            if (source == null || !IsNasSource(source))
            {
                status = "not a NAS source";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(source.ProtectedPassword))
            {
                if (TryUnprotectPassword(source.ProtectedPassword, out password))
                {
                    status = "password saved";
                    return true;
                }

                status = "saved password invalid";
                return false;
            }

            if (source.UseDefaultNasPassword)
            {
                password = DefaultNasCredentials.GetPassword();
                status = "default password";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Main entry point: it creates the staging folder, orders the sources and checks them one
        /// at a time, returning the first valid candidate or null. The 1-based index gives each
        /// source its own staged file name. Rejected staged files are deleted, and the selected one
        /// is left for the caller.
        /// </summary>
        public static UpdateSourceCandidate SelectFirstValidExeCandidate(
            IEnumerable<UpdateSourceSettings> rawSources,
            string exeFileName,
            string stagingRoot,
            Action<string> log,
            UpdateSourceSelectionOptions options)
        {
            if (options == null)
            {
                options = new UpdateSourceSelectionOptions();
            }

            // Must run before any check, because NAS copies and web downloads write straight into
            // stagingRoot.
            Directory.CreateDirectory(stagingRoot);

            List<UpdateSourceSettings> orderedSources = BuildSourceOrder(rawSources, log, options);
            // GetSafeDisplayPath shows only the type and path, so user names and passwords never
            // reach the log.
            SafeLog(log, "source order used: " + string.Join(" -> ", orderedSources.Select(GetSafeDisplayPath).ToArray()));

            int index = 0;
            foreach (UpdateSourceSettings source in orderedSources)
            {
                index++;
                SourceCheckResult result = CheckSourceWithTimeout(source, exeFileName, stagingRoot, index, log, options);
                if (result.Candidate != null)
                {
                    SafeLog(log, "selected source: " + GetSafeDisplayPath(source));
                    return result.Candidate;
                }

                SafeLog(log, "source skipped: " + GetSafeDisplayPath(source) + " | " + result.Message);
            }

            SafeLog(log, "selected source: none");
            return null;
        }

        /// <summary>
        /// FileVersion is tried first and ProductVersion second; null results when neither holds a
        /// numeric version or when reading throws.
        /// </summary>
        public static Version ReadExeVersion(string path)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                return ParseVersion(info.FileVersion) ?? ParseVersion(info.ProductVersion);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The checks run from cheapest to most costly; for example, a 2048-byte file that starts
        /// with MZ but has no PE signature fails with "MZ/PE header invalid" before any version is
        /// read.
        /// </summary>
        public static CandidateValidation ValidateCandidateFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return CandidateValidation.Fail("file missing");
                }

                FileInfo info = new FileInfo(path);
                if (info.Length <= MinimumReasonableExeSizeBytes)
                {
                    return CandidateValidation.Fail("size invalid: " + info.Length);
                }

                if (!HasValidPeHeader(path))
                {
                    return CandidateValidation.Fail("MZ/PE header invalid");
                }

                Version version = ReadExeVersion(path);
                if (version == null)
                {
                    return CandidateValidation.Fail("version metadata unreadable");
                }

                return CandidateValidation.Ok(version, "valid version " + version + " size=" + info.Length);
            }
            catch (Exception ex)
            {
                return CandidateValidation.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Any type other than Web is labeled NAS here, matching how NormalizeSource treats types.
        /// </summary>
        public static string GetSafeDisplayPath(UpdateSourceSettings source)
        {
            if (source == null)
            {
                return "(null)";
            }

            string type = IsWebSource(source) ? "Web" : "NAS";
            return type + ":" + (source.Path ?? string.Empty);
        }

        /// <summary>
        /// Case-insensitive; an unnormalized type such as "ftp" is neither NAS nor Web until
        /// NormalizeSource runs.
        /// </summary>
        public static bool IsNasSource(UpdateSourceSettings source)
        {
            return source != null && string.Equals(source.Type, "NAS", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWebSource(UpdateSourceSettings source)
        {
            return source != null && string.Equals(source.Type, "Web", StringComparison.OrdinalIgnoreCase);
        }

        public static string GetRuntimeExeLocation(UpdateSourceSettings source)
        {
            return GetExeLocation(source, RuntimeExeName);
        }

        public static string GetUpdaterExeLocation(UpdateSourceSettings source)
        {
            return GetExeLocation(source, UpdaterExeName);
        }

        /// <summary>
        /// These defaults have no ProtectedPassword, so TryGetNasPassword takes the
        /// UseDefaultNasPassword branch and reports "default password".
        /// </summary>
        private static UpdateSourceSettings CreateDefaultNasSource(string path)
        {
            return new UpdateSourceSettings
            {
                Enabled = true,
                Type = "NAS",
                Path = path,
                UserName = "updateuser",
                UseDefaultNasPassword = true,
            };
        }

        /// <summary>
        /// A blank type becomes NAS, and any type that is not Web in any casing becomes NAS too, so
        /// "web" turns into "Web" and "ftp" into "NAS". Null strings become empty so later Trim and
        /// length checks need no null tests.
        /// </summary>
        private static void NormalizeSource(UpdateSourceSettings source)
        {
            if (source == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(source.Type))
            {
                source.Type = "NAS";
            }

            source.Type = IsWebSource(source) ? "Web" : "NAS";
            source.Path = (source.Path ?? string.Empty).Trim();
            source.UserName = source.UserName ?? string.Empty;
            source.ProtectedPassword = source.ProtectedPassword ?? string.Empty;
        }

        /// <summary>
        /// Null rawSources falls back to the defaults; disabled entries, null entries and entries
        /// with a blank path are dropped. Working on clones leaves the caller's objects untouched
        /// and makes the reference comparisons further down reliable.
        /// </summary>
        private static List<UpdateSourceSettings> BuildSourceOrder(
            IEnumerable<UpdateSourceSettings> rawSources,
            Action<string> log,
            UpdateSourceSelectionOptions options)
        {
            List<UpdateSourceSettings> enabled = (rawSources ?? CreateDefaultSources())
                .Where(source => source != null && source.Enabled)
                .Select(source =>
                {
                    UpdateSourceSettings clone = source.Clone();
                    NormalizeSource(clone);
                    return clone;
                })
                .Where(source => !string.IsNullOrWhiteSpace(source.Path))
                .ToList();

            List<UpdateSourceSettings> nasSources = enabled.Where(IsNasSource).ToList();
            List<UpdateSourceSettings> webSources = enabled.Where(IsWebSource).ToList();
            List<UpdateSourceSettings> ordered = new List<UpdateSourceSettings>();

            // Stops at the first host in the list that both has a NAS source and answers a ping.
            // For example, if the first host is down and the second answers, the order becomes the
            // second host's NAS, then all Web sources, then the other NAS sources.
            foreach (string host in options.HostReachabilityOrder)
            {
                // Only the first NAS source for each host is ever placed ahead of the others.
                UpdateSourceSettings nasForHost = nasSources.FirstOrDefault(source =>
                    string.Equals(GetUncHost(source.Path), host, StringComparison.OrdinalIgnoreCase));
                if (nasForHost == null)
                {
                    continue;
                }

                bool reachable = IsHostReachable(host, options.HostPingTimeoutMilliseconds);
                SafeLog(log, "host reachability: " + host + " = " + (reachable ? "reachable" : "unreachable"));
                if (reachable)
                {
                    ordered.Add(nasForHost);
                    return AppendWebAndRemainingSources(ordered, nasSources, webSources);
                }
            }

            // No host answered the ping. Still let SMB try the default UNC path,
            // but keep Web locations ahead of the other NAS paths.
            UpdateSourceSettings defaultNas = nasSources.FirstOrDefault(source => string.Equals(GetUncHost(source.Path), "10.0.10.100", StringComparison.OrdinalIgnoreCase));
            // The hard-coded default host's NAS path goes first even though its ping failed, which
            // leaves it to the SMB access inside CheckNasSource.
            if (defaultNas != null)
            {
                SafeLog(log, "no reachable NAS host detected; trying default UNC fallback: " + GetSafeDisplayPath(defaultNas));
                ordered.Add(defaultNas);
            }

            // The comparison is by reference, so a source is never added twice; Web sources go
            // ahead of the remaining NAS sources.
            foreach (UpdateSourceSettings webSource in webSources)
            {
                if (!ordered.Any(source => source == webSource))
                {
                    ordered.Add(webSource);
                }
            }

            foreach (UpdateSourceSettings nasSource in nasSources)
            {
                if (!ordered.Any(source => source == nasSource))
                {
                    ordered.Add(nasSource);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Same tail as the fallback in BuildSourceOrder: ordered already holds the reachable NAS
        /// source, and Web sources then the other NAS sources follow it without duplicates.
        /// </summary>
        private static List<UpdateSourceSettings> AppendWebAndRemainingSources(
            List<UpdateSourceSettings> ordered,
            List<UpdateSourceSettings> nasSources,
            List<UpdateSourceSettings> webSources)
        {
            foreach (UpdateSourceSettings webSource in webSources)
            {
                if (!ordered.Any(source => source == webSource))
                {
                    ordered.Add(webSource);
                }
            }

            foreach (UpdateSourceSettings nasSource in nasSources)
            {
                if (!ordered.Any(source => source == nasSource))
                {
                    ordered.Add(nasSource);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Runs CheckSource on a thread-pool task and waits up to the per-type timeout. When the
        /// wait ends early, a skip result comes back. An exception from the task surfaces from Wait
        /// or Result, is logged and becomes a skip, so one bad source never stops the loop.
        /// </summary>
        private static SourceCheckResult CheckSourceWithTimeout(
            UpdateSourceSettings source,
            string exeFileName,
            string stagingRoot,
            int index,
            Action<string> log,
            UpdateSourceSelectionOptions options)
        {
            // With the default options, a Web source gets 5000 ms and every other source gets 2500
            // ms.
            int timeout = IsWebSource(source) ? options.WebTimeoutMilliseconds : options.NasTimeoutMilliseconds;
            Task<SourceCheckResult> task = Task.Run(() => CheckSource(source, exeFileName, stagingRoot, index, options));
            try
            {
                if (!task.Wait(timeout))
                {
                    return SourceCheckResult.Skip("timeout after " + timeout + " ms");
                }

                return task.Result;
            }
            catch (Exception ex)
            {
                SafeLog(log, "source exception: " + GetSafeDisplayPath(source) + " | " + ex.Message);
                return SourceCheckResult.Skip("exception: " + ex.Message);
            }
        }

        private static SourceCheckResult CheckSource(UpdateSourceSettings source, string exeFileName, string stagingRoot, int index, UpdateSourceSelectionOptions options)
        {
            return IsWebSource(source)
                ? CheckWebSource(source, exeFileName, stagingRoot, index, options)
                : CheckNasSource(source, exeFileName, stagingRoot, index);
        }

        /// <summary>
        /// Checks that the remote file exists and is large enough before copying it, then validates
        /// the local copy instead of the remote file. The connection is disposed only after the
        /// copy, so the file is already local by then.
        /// </summary>
        private static SourceCheckResult CheckNasSource(UpdateSourceSettings source, string exeFileName, string stagingRoot, int index)
        {
            string location = GetExeLocation(source, exeFileName);
            if (string.IsNullOrWhiteSpace(location))
            {
                return SourceCheckResult.Skip("path missing");
            }

            // TryConnectNasSource returns NasConnection.None when there are no credentials or the
            // connect fails; access then goes ahead with whatever credentials the current user
            // already has.
            using (TryConnectNasSource(source))
            {
                try
                {
                    if (!File.Exists(location))
                    {
                        return SourceCheckResult.Skip("file unavailable");
                    }

                    FileInfo info = new FileInfo(location);
                    if (info.Length <= MinimumReasonableExeSizeBytes)
                    {
                        return SourceCheckResult.Skip("size invalid: " + info.Length);
                    }

                    // For index 2 and VpnClient2.exe, the staged name is
                    // "nas-candidate-2-VpnClient2.exe", so files from different sources never
                    // collide.
                    string stagedPath = Path.Combine(stagingRoot, "nas-candidate-" + index + "-" + exeFileName);
                    // Overwrite is on, so a leftover file from an earlier run with the same index
                    // is replaced.
                    File.Copy(location, stagedPath, true);

                    CandidateValidation validation = ValidateCandidateFile(stagedPath);
                    if (!validation.IsValid)
                    {
                        TryDeleteFile(stagedPath);
                        return SourceCheckResult.Skip("validation failed: " + validation.Message);
                    }

                    return SourceCheckResult.Valid(new UpdateSourceCandidate(source, location, stagedPath, validation.Version));
                }
                catch (Exception ex)
                {
                    return SourceCheckResult.Skip("NAS failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Downloads straight into the staged path; any failure, including a partial download,
        /// deletes that file before returning the skip.
        /// </summary>
        private static SourceCheckResult CheckWebSource(UpdateSourceSettings source, string exeFileName, string stagingRoot, int index, UpdateSourceSelectionOptions options)
        {
            string location = GetExeLocation(source, exeFileName);
            if (string.IsNullOrWhiteSpace(location))
            {
                return SourceCheckResult.Skip("URL missing");
            }

            string stagedPath = Path.Combine(stagingRoot, "web-candidate-" + index + "-" + exeFileName);
            try
            {
                // These are process-wide ServicePointManager settings, so they also apply to later
                // connections made by the rest of the program; only TLS 1.2 is allowed.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (TimeoutWebClient client = new TimeoutWebClient(options.WebTimeoutMilliseconds, options.UserAgent))
                {
                    // GetExeLocation passes a non-absolute web path through unchanged, so new Uri
                    // throws here and the source is skipped as "web failed".
                    client.DownloadFile(new Uri(location), stagedPath);
                }

                CandidateValidation validation = ValidateCandidateFile(stagedPath);
                if (!validation.IsValid)
                {
                    TryDeleteFile(stagedPath);
                    return SourceCheckResult.Skip("validation failed: " + validation.Message);
                }

                return SourceCheckResult.Valid(new UpdateSourceCandidate(source, location, stagedPath, validation.Version));
            }
            catch (Exception ex)
            {
                TryDeleteFile(stagedPath);
                return SourceCheckResult.Skip("web failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Connects to the share root, for example \\host\share for \\host\share\dir. It needs both
        /// a password and a user name, and any nonzero return from WNetAddConnection2 gives None,
        /// so only a connection that succeeded is later disconnected.
        /// </summary>
        private static NasConnection TryConnectNasSource(UpdateSourceSettings source)
        {
            string sharePath = GetUncSharePath(source.Path);
            if (string.IsNullOrWhiteSpace(sharePath))
            {
                return NasConnection.None;
            }

            string password;
            string status;
            bool hasPassword = TryGetNasPassword(source, out password, out status);
            string userName = source.UserName ?? string.Empty;
            if (!hasPassword || string.IsNullOrWhiteSpace(userName))
            {
                return NasConnection.None;
            }

            NetResource netResource = new NetResource
            {
                dwType = ResourceTypeDisk,
                lpRemoteName = sharePath,
            };

            // The credentials are passed to the Windows API as given; flag 4 keeps the connection
            // temporary.
            int result = WNetAddConnection2(ref netResource, password, userName, ConnectTemporary);
            return result == 0 ? new NasConnection(sharePath, true) : NasConnection.None;
        }

        /// <summary>
        /// A non-null Candidate means success; otherwise Message explains the skip for the log.
        /// </summary>
        private sealed class SourceCheckResult
        {
            private SourceCheckResult(UpdateSourceCandidate candidate, string message)
            {
                Candidate = candidate;
                Message = message;
            }

            public UpdateSourceCandidate Candidate { get; private set; }
            public string Message { get; private set; }

            public static SourceCheckResult Valid(UpdateSourceCandidate candidate)
            {
                // The "unknown" branch covers a null candidate, though both callers always pass a
                // new candidate.
                return new SourceCheckResult(candidate, "valid version " + (candidate == null ? "unknown" : candidate.Version.ToString()));
            }

            public static SourceCheckResult Skip(string message)
            {
                return new SourceCheckResult(null, message);
            }
        }

        /// <summary>
        /// None is one shared instance with nothing to disconnect, so disposing it in many using
        /// blocks does nothing.
        /// </summary>
        private sealed class NasConnection : IDisposable
        {
            private readonly string sharePath;
            private readonly bool shouldDisconnect;

            public NasConnection(string sharePath, bool shouldDisconnect)
            {
                this.sharePath = sharePath;
                this.shouldDisconnect = shouldDisconnect;
            }

            public static readonly NasConnection None = new NasConnection(null, false);

            public void Dispose()
            {
                if (!shouldDisconnect || string.IsNullOrWhiteSpace(sharePath))
                {
                    return;
                }

                try
                {
                    // force is true, so the connection closes even with open files; errors are
                    // swallowed so cleanup never replaces the result of the check.
                    WNetCancelConnection2(sharePath, 0, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// WebClient has no timeout setting, so each request it creates gets one here: Timeout for
        /// the request, and ReadWriteTimeout for HTTP stream reads.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int timeoutMilliseconds;
            private readonly string userAgent;

            public TimeoutWebClient(int timeoutMilliseconds, string userAgent)
            {
                this.timeoutMilliseconds = timeoutMilliseconds;
                this.userAgent = userAgent;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request == null)
                {
                    return null;
                }

                request.Timeout = timeoutMilliseconds;
                HttpWebRequest httpRequest = request as HttpWebRequest;
                if (httpRequest != null)
                {
                    httpRequest.ReadWriteTimeout = timeoutMilliseconds;
                    httpRequest.UserAgent = userAgent;
                }

                return request;
            }
        }

        /// <summary>
        /// Mirrors the Win32 NETRESOURCE layout, so field order and the Unicode charset must match
        /// it; only dwType and lpRemoteName are set, and the other fields stay zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Resolves where exeFileName lives for a source. A folder path gets the name appended, and
        /// a path ending in another .exe gets that file name replaced. For example, a NAS path
        /// ending in dir\Old.exe becomes dir\VpnClient2.exe, and a web URL ending in /dir/Old.exe
        /// becomes /dir/VpnClient2.exe.
        /// </summary>
        private static string GetExeLocation(UpdateSourceSettings source, string exeFileName)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.Path))
            {
                return string.Empty;
            }

            string path = source.Path.Trim();
            if (IsWebSource(source))
            {
                Uri uri;
                if (!Uri.TryCreate(path, UriKind.Absolute, out uri))
                {
                    // A web path that is not an absolute URI is returned as it is; the download
                    // then fails and the source is skipped.
                    return path;
                }

                if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(Path.GetFileName(uri.LocalPath), exeFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return path;
                    }

                    // Keeps everything up to and including the last slash, then adds exeFileName.
                    return path.Substring(0, path.LastIndexOf('/') + 1) + exeFileName;
                }

                // Trailing slashes are trimmed first, so both a path ending in /dir and one ending
                // in /dir/ give /dir/ followed by the file name.
                return path.TrimEnd('/') + "/" + exeFileName;
            }

            if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(Path.GetFileName(path), exeFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }

                return Path.Combine(Path.GetDirectoryName(path), exeFileName);
            }

            return Path.Combine(path, exeFileName);
        }

        /// <summary>
        /// Takes "host" from \\host\share\dir; a non-UNC path gives an empty string, so
        /// mapped-drive or local paths never match the ping list.
        /// </summary>
        private static string GetUncHost(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("\\\\"))
            {
                return string.Empty;
            }

            string trimmed = path.TrimStart('\\');
            int slash = trimmed.IndexOf('\\');
            return slash < 0 ? trimmed : trimmed.Substring(0, slash);
        }

        /// <summary>
        /// Needs both a host and a share part; a path of just \\host gives an empty string, so no
        /// connection is attempted.
        /// </summary>
        private static string GetUncSharePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("\\\\"))
            {
                return string.Empty;
            }

            string[] parts = path.TrimStart('\\').Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return string.Empty;
            }

            return "\\\\" + parts[0] + "\\" + parts[1];
        }

        /// <summary>
        /// Any exception from Ping counts as unreachable, and the wait is never shorter than 100
        /// ms.
        /// </summary>
        private static bool IsHostReachable(string host, int timeoutMilliseconds)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(host, Math.Max(100, timeoutMilliseconds));
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks for MZ at offset 0, reads the 4-byte offset stored at 0x3C, then expects PE
        /// followed by two zero bytes at that offset. Files under 64 bytes are rejected because
        /// 0x3C plus 4 is 64.
        /// </summary>
        private static bool HasValidPeHeader(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 64)
                {
                    return false;
                }

                byte[] dosHeader = new byte[2];
                stream.Read(dosHeader, 0, 2);
                if (dosHeader[0] != 'M' || dosHeader[1] != 'Z')
                {
                    return false;
                }

                stream.Position = 0x3C;
                byte[] offsetBytes = new byte[4];
                stream.Read(offsetBytes, 0, 4);
                int peOffset = BitConverter.ToInt32(offsetBytes, 0);
                // The offset must be positive and leave room for the 4 signature bytes before the
                // end of the file.
                if (peOffset <= 0 || peOffset > stream.Length - 4)
                {
                    return false;
                }

                stream.Position = peOffset;
                byte[] pe = new byte[4];
                stream.Read(pe, 0, 4);
                return pe[0] == 'P' && pe[1] == 'E' && pe[2] == 0 && pe[3] == 0;
            }
        }

        private static Version ParseVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            Match match = Regex.Match(value, @"\d+(\.\d+){1,3}");
            if (!match.Success)
            {
                return null;
            }

            Version version;
            return Version.TryParse(match.Value, out version) ? version : null;
        }

        /// <summary>
        /// Errors are swallowed; a file left behind is overwritten on the next run that uses the
        /// same index.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null log is allowed, and an exception thrown by the callback is swallowed so logging
        /// can never stop source selection.
        /// </summary>
        private static void SafeLog(Action<string> log, string message)
        {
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
