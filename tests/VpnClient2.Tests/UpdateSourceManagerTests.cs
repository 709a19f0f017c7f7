/*
 * These tests cover UpdateSourceManager: choosing and staging the first valid runtime exe from
 * folder and web sources, ordering sources by host reachability, checking candidate files, and
 * normalizing settings sources. They also cover protected NAS passwords and the runtime and
 * updater locations built from a source path. All folders are made under one temp root that is
 * cleared once per process, and web sources are served by a loopback HttpListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace VpnClient2.Tests
{
    public class UpdateSourceManagerTests
    {
        /// <summary>
        /// The built app assembly itself is the known-good exe. The tests expect its file version
        /// to be 7.10.1.0.
        /// </summary>
        private static readonly string BuiltExe = typeof(UpdateSourceManager).Assembly.Location;
        /// <summary>
        /// Static initializers run in textual order, so BuiltExe is set first. TestRoot is cleared
        /// when this class is first touched, including from the other test classes that call
        /// NewFolder.
        /// </summary>
        private static readonly string TestRoot = ClearedTestRoot();

        /// <summary>
        /// One temporary folder for all tests; what an earlier run left in it is removed first.
        /// </summary>
        private static string ClearedTestRoot()
        {
            // The root itself is not recreated here, because CreateDirectory in NewFolder also
            // creates any missing parent folders.
            string root = Path.Combine(Path.GetTempPath(), "vpnclient2-tests");
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }

            return root;
        }

        internal static string NewFolder()
        {
            // The N format gives 32 hex digits with no hyphens. A fresh GUID per call keeps tests
            // apart when xUnit runs classes in parallel.
            string path = Path.Combine(TestRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private static string FolderHolding(string root, string name, byte[] exeContent)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            // Null content leaves the folder empty, which the selection reports as "file
            // unavailable".
            if (exeContent != null)
            {
                File.WriteAllBytes(Path.Combine(folder, UpdateSourceManager.RuntimeExeName), exeContent);
            }

            return folder;
        }

        private static UpdateSourceSettings Source(string type, string path)
        {
            // UserName and the password fields stay null, so the code under test must cope with
            // unnormalized sources.
            return new UpdateSourceSettings { Enabled = true, Type = type, Path = path };
        }

        /// <summary>
        /// Serves the built exe under /good/ and 2000 zero bytes elsewhere on 127.0.0.1, and
        /// records each request's User-Agent.
        /// </summary>
        private static HttpListener Serve(List<string> userAgents, out string prefix)
        {
            // Binding port 0 makes the OS choose a free port. The probe is then stopped so the
            // HttpListener can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // HttpListener prefixes must end with a slash.
            prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            byte[] good = File.ReadAllBytes(BuiltExe);
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext blocks until a request arrives. It throws once the listener
                        // is closed by the test's using block, and that throw ends the loop at the
                        // return below.
                        context = listener.GetContext();
                    }
                    catch
                    {
                        return;
                    }

                    // The list is filled on this background thread while the test thread reads it,
                    // so additions are locked.
                    lock (userAgents)
                    {
                        userAgents.Add(context.Request.UserAgent);
                    }

                    // Only paths under /good/ get real exe bytes. Everything else gets 2000 zero
                    // bytes, which the selection rejects, as the third call in the first test
                    // shows.
                    byte[] body = context.Request.Url.AbsolutePath.StartsWith("/good/") ? good : new byte[2000];
                    // Setting the length before writing sends a fixed-length response instead of a
                    // chunked one.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void UpdateCheckSkipsDisabledAndMissingSourcesAndStagesFolderAndWebCandidates()
        {
            string root = NewFolder();
            // The full folder holds the real exe, the empty folder holds nothing, and the junk
            // folder holds 2000 zero bytes.
            string full = FolderHolding(root, "full", File.ReadAllBytes(BuiltExe));
            string empty = FolderHolding(root, "empty", null);
            string junk = FolderHolding(root, "junk", new byte[2000]);
            List<string> userAgents = new List<string>();
            string prefix;
            using (HttpListener listener = Serve(userAgents, out prefix))
            {
                UpdateSourceManager.UpdateSourceSelectionOptions options = new UpdateSourceManager.UpdateSourceSelectionOptions { UserAgent = "VpnClient2 test agent" };
                List<string> log = new List<string>();
                UpdateSourceSettings disabled = Source("NAS", full);
                disabled.Enabled = false;

                string folderStaging = Path.Combine(root, "staging-folder");
                UpdateSourceManager.UpdateSourceCandidate fromFolder = UpdateSourceManager.SelectFirstValidExeCandidate(
                    new List<UpdateSourceSettings> { disabled, Source("NAS", empty), Source("NAS", full) },
                    UpdateSourceManager.RuntimeExeName, folderStaging, log.Add, options);
                Assert.Equal(full, fromFolder.Source.Path);
                Assert.Equal(new Version(7, 10, 1, 0), fromFolder.Version);
                // The staged copy lands directly in the staging folder given, not in a subfolder.
                Assert.Equal(folderStaging, Path.GetDirectoryName(fromFolder.StagedPath));
                Assert.True(File.Exists(fromFolder.StagedPath));
                Assert.Contains("source order used: NAS:" + empty + " -> NAS:" + full, log);
                Assert.Contains("source skipped: NAS:" + empty + " | file unavailable", log);

                string webStaging = Path.Combine(root, "staging-web");
                // A null log is accepted here.
                UpdateSourceManager.UpdateSourceCandidate fromWeb = UpdateSourceManager.SelectFirstValidExeCandidate(
                    new List<UpdateSourceSettings> { Source("Web", prefix + "good/") },
                    UpdateSourceManager.RuntimeExeName, webStaging, null, options);
                // SourceLocation is the web folder URL with RuntimeExeName appended.
                Assert.Equal(prefix + "good/VpnClient2.exe", fromWeb.SourceLocation);
                Assert.Equal(new Version(7, 10, 1, 0), fromWeb.Version);
                Assert.Equal(webStaging, Path.GetDirectoryName(fromWeb.StagedPath));
                Assert.True(File.Exists(fromWeb.StagedPath));
                // Exactly one request was made, and it carried the configured User-Agent.
                Assert.Equal(new string[] { "VpnClient2 test agent" }, userAgents.ToArray());

                string noneStaging = Path.Combine(root, "staging-none");
                Assert.Null(UpdateSourceManager.SelectFirstValidExeCandidate(
                    new List<UpdateSourceSettings> { Source("NAS", junk), Source("Web", prefix + "junk/") },
                    UpdateSourceManager.RuntimeExeName, noneStaging, null, options));
                // No staged file is left behind when every source fails. GetFiles would throw on a
                // missing folder, so this also shows the staging folder was created.
                Assert.Empty(Directory.GetFiles(noneStaging));
            }
        }

        [Fact]
        public void SourceWhoseCheckThrowsIsSkippedAndTheNextIsChosen()
        {
            string root = NewFolder();
            string full = FolderHolding(root, "full", File.ReadAllBytes(BuiltExe));
            List<string> log = new List<string>();

            UpdateSourceManager.UpdateSourceCandidate candidate = UpdateSourceManager.SelectFirstValidExeCandidate(
                new List<UpdateSourceSettings> { Source("NAS", "bad\0path"), Source("NAS", full) },
                UpdateSourceManager.RuntimeExeName, Path.Combine(root, "staging"), log.Add, null);

            Assert.Equal(full, candidate.Source.Path);
            Assert.Contains(log, line => line.StartsWith("source skipped: NAS:bad\0path | exception: "));
        }

        [Fact]
        public void SourceOrderPutsReachableNasFirstElseWebAheadOfNas()
        {
            // localhost is the only host whose reachability is probed. The short web timeout keeps
            // the unreachable web source from slowing the test.
            UpdateSourceManager.UpdateSourceSelectionOptions options = new UpdateSourceManager.UpdateSourceSelectionOptions
            {
                HostReachabilityOrder = new string[] { "localhost" },
                WebTimeoutMilliseconds = 1000,
            };
            // None of these paths holds a file, so no candidate is chosen. The test checks only
            // the logged order. Port 1 on loopback is not expected to answer.
            UpdateSourceSettings other = Source("NAS", "\\\\127.0.0.1\\share\\missing");
            UpdateSourceSettings web = Source("Web", "http://127.0.0.1:1/missing/");
            UpdateSourceSettings local = Source("NAS", "\\\\localhost\\share\\missing");

            List<string> log = new List<string>();
            UpdateSourceManager.SelectFirstValidExeCandidate(new UpdateSourceSettings[] { other, web, local }, UpdateSourceManager.RuntimeExeName, NewFolder(), log.Add, options);
            Assert.Contains("host reachability: localhost = reachable", log);
            // The source on the reachable listed host moves to the front, ahead of the web source.
            // The NAS source on an unlisted host goes last even though it came first in the input.
            Assert.Contains("source order used: NAS:" + local.Path + " -> Web:" + web.Path + " -> NAS:" + other.Path, log);

            log.Clear();
            UpdateSourceManager.SelectFirstValidExeCandidate(new UpdateSourceSettings[] { other, web }, UpdateSourceManager.RuntimeExeName, NewFolder(), log.Add, options);
            // With no source on a reachable listed host, the web source goes ahead of the NAS
            // source.
            Assert.Contains("source order used: Web:" + web.Path + " -> NAS:" + other.Path, log);
        }

        [Fact]
        public void CandidateValidationNamesEachFault()
        {
            string root = NewFolder();
            // This builds the smallest file that passes the header check but has no version
            // resource: MZ at offset 0, the header offset at 0x3C pointing to 0x40, and PE at 0x40
            // followed by two zero bytes.
            byte[] noVersion = new byte[2048];
            noVersion[0] = (byte)'M';
            noVersion[1] = (byte)'Z';
            noVersion[0x3C] = 0x40;
            noVersion[0x40] = (byte)'P';
            noVersion[0x41] = (byte)'E';
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
            {
                { "size invalid: 1024", new byte[1024] },
                { "MZ/PE header invalid", new byte[2048] },
                { "version metadata unreadable", noVersion },
            };
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                string path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".exe");
                File.WriteAllBytes(path, file.Value);
                Assert.Equal(file.Key, UpdateSourceManager.ValidateCandidateFile(path).Message);
            }

            Assert.Equal("file missing", UpdateSourceManager.ValidateCandidateFile(Path.Combine(root, "none.exe")).Message);
            UpdateSourceManager.CandidateValidation valid = UpdateSourceManager.ValidateCandidateFile(BuiltExe);
            Assert.True(valid.IsValid);
            Assert.Equal(new Version(7, 10, 1, 0), valid.Version);
            // ReadExeVersion must agree with the version found during validation.
            Assert.Equal(valid.Version, UpdateSourceManager.ReadExeVersion(BuiltExe));
        }

        [Fact]
        public void SettingsSourcesDefaultWhenEmptyAndAreNormalized()
        {
            // A null settings object and an empty list both yield the built-in defaults.
            foreach (SettingsVars empty in new SettingsVars[] { null, new SettingsVars { UpdateSources = new List<UpdateSourceSettings>() } })
            {
                List<UpdateSourceSettings> defaults = UpdateSourceManager.GetEffectiveSources(empty);
                Assert.Equal(new string[] { "NAS", "NAS", "NAS", "Web" }, defaults.Select(source => source.Type).ToArray());
                // The first three defaults are UNC NAS paths that use the default NAS password,
                // and the fourth is the default web URL.
                Assert.True(defaults.Take(3).All(source => source.UseDefaultNasPassword && source.Path.StartsWith("\\\\")));
                Assert.Equal(UpdateSourceManager.DefaultWebRuntimeUrl, defaults[3].Path);
            }

            // A blank type becomes NAS, lowercase web becomes Web, paths are trimmed, and null
            // credentials become empty strings.
            SettingsVars settings = new SettingsVars
            {
                UpdateSources = new List<UpdateSourceSettings>
                {
                    new UpdateSourceSettings { Type = " ", Path = "  /srv/updates  " },
                    new UpdateSourceSettings { Type = "web", Path = "http://127.0.0.1/VPN/", UserName = "user" },
                },
            };

            List<UpdateSourceSettings> effective = UpdateSourceManager.GetEffectiveSources(settings);
            Assert.Equal(new string[] { "NAS", "Web" }, effective.Select(source => source.Type).ToArray());
            Assert.Equal("/srv/updates", effective[0].Path);
            Assert.Equal(string.Empty, effective[0].UserName);
            Assert.Equal(string.Empty, effective[0].ProtectedPassword);
            Assert.Equal("user", effective[1].UserName);
            // GetEffectiveSources returns normalized copies and leaves the caller's objects
            // untouched.
            Assert.Equal(" ", settings.UpdateSources[0].Type);
            Assert.Null(settings.UpdateSources[0].UserName);

            // EnsureSettingsSources, unlike GetEffectiveSources, writes the normalized values back
            // into the settings object.
            UpdateSourceManager.EnsureSettingsSources(settings);
            Assert.Equal("NAS", settings.UpdateSources[0].Type);
            Assert.Equal("/srv/updates", settings.UpdateSources[0].Path);
            Assert.Equal("Web", settings.UpdateSources[1].Type);

            SettingsVars unset = new SettingsVars();
            UpdateSourceManager.EnsureSettingsSources(unset);
            // An unset list is replaced by the four defaults, the same as an empty one.
            Assert.Equal(4, unset.UpdateSources.Count);
        }

        [Fact]
        public void NasPasswordsRoundTripAndReportTheirState()
        {
            string password;
            string status;
            string saved = UpdateSourceManager.ProtectPassword("s3cret");
            Assert.True(UpdateSourceManager.TryUnprotectPassword(saved, out password));
            Assert.Equal("s3cret", password);
            // An empty password is stored as an empty string rather than as protected bytes.
            Assert.Equal(string.Empty, UpdateSourceManager.ProtectPassword(string.Empty));
            // Valid Base64 that cannot be unprotected stands for a saved password that has been
            // damaged.
            string damaged = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 });
            Assert.False(UpdateSourceManager.TryUnprotectPassword(damaged, out password));

            UpdateSourceSettings web = Source("Web", "http://127.0.0.1/");
            UpdateSourceSettings withSaved = Source("NAS", "\\\\localhost\\share");
            withSaved.ProtectedPassword = saved;
            UpdateSourceSettings withDefault = Source("NAS", "\\\\localhost\\share");
            withDefault.UseDefaultNasPassword = true;
            UpdateSourceSettings withDamaged = Source("NAS", "\\\\localhost\\share");
            withDamaged.ProtectedPassword = damaged;
            UpdateSourceSettings without = Source("NAS", "\\\\localhost\\share");

            Assert.Equal(UpdateSourceManager.PasswordDisplayState.NotApplicable, UpdateSourceManager.GetPasswordDisplayState(web));
            Assert.Equal(UpdateSourceManager.PasswordDisplayState.Saved, UpdateSourceManager.GetPasswordDisplayState(withSaved));
            // The default-password flag counts as Saved even with no ProtectedPassword.
            Assert.Equal(UpdateSourceManager.PasswordDisplayState.Saved, UpdateSourceManager.GetPasswordDisplayState(withDefault));
            Assert.Equal(UpdateSourceManager.PasswordDisplayState.Invalid, UpdateSourceManager.GetPasswordDisplayState(withDamaged));
            Assert.Equal(UpdateSourceManager.PasswordDisplayState.Missing, UpdateSourceManager.GetPasswordDisplayState(without));

            // A web source has no NAS password. Only the saved case hands back the decrypted text
            // alongside its status.
            Assert.False(UpdateSourceManager.TryGetNasPassword(web, out password, out status));
            Assert.Equal("not a NAS source", status);
            Assert.True(UpdateSourceManager.TryGetNasPassword(withSaved, out password, out status));
            Assert.Equal("password saved|s3cret", status + "|" + password);
            Assert.True(UpdateSourceManager.TryGetNasPassword(withDefault, out password, out status));
            Assert.Equal("default password", status);
            Assert.False(UpdateSourceManager.TryGetNasPassword(withDamaged, out password, out status));
            Assert.Equal("saved password invalid", status);
            Assert.False(UpdateSourceManager.TryGetNasPassword(without, out password, out status));
            Assert.Equal("password missing", status);
        }

        [Fact]
        public void SourceLocationsPointAtTheRuntimeAndUpdaterExes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "updates");
            UpdateSourceSettings nasFolder = Source("NAS", folder);
            // A NAS path ending in an exe name is replaced by its folder before the runtime name
            // is appended.
            UpdateSourceSettings nasExe = Source("NAS", Path.Combine(folder, "Other.exe"));
            UpdateSourceSettings webExe = Source("Web", "http://127.0.0.1/VPN/Other.exe");
            UpdateSourceSettings webFolder = Source("Web", "http://127.0.0.1/VPN");

            Assert.Equal(Path.Combine(folder, "VpnClient2.exe"), UpdateSourceManager.GetRuntimeExeLocation(nasFolder));
            Assert.Equal(Path.Combine(folder, "VpnClientSetup.exe"), UpdateSourceManager.GetUpdaterExeLocation(nasFolder));
            Assert.Equal(Path.Combine(folder, "VpnClient2.exe"), UpdateSourceManager.GetRuntimeExeLocation(nasExe));
            // Web sources follow the same rule, with URL segments joined by forward slashes.
            Assert.Equal("http://127.0.0.1/VPN/VpnClient2.exe", UpdateSourceManager.GetRuntimeExeLocation(webExe));
            Assert.Equal("http://127.0.0.1/VPN/VpnClientSetup.exe", UpdateSourceManager.GetUpdaterExeLocation(webFolder));
            // The display form is Type:Path and carries no credentials.
            Assert.Equal("NAS:" + folder, UpdateSourceManager.GetSafeDisplayPath(nasFolder));
            Assert.Equal("Web:http://127.0.0.1/VPN", UpdateSourceManager.GetSafeDisplayPath(webFolder));
        }
    }
}
