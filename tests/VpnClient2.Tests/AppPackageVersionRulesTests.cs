/*
 * These tests check local version markers and manifest parsing. A marker is a top-level file named
 * v plus five digits, with an optional .txt, and the highest one gives the local version. A
 * manifest is accepted only when version, file name, size and hash all agree.
 */
using System.IO;
using Xunit;

namespace VpnClient2.Tests
{
    public class AppPackageVersionRulesTests
    {
        private const string Hash = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";

        [Fact]
        public void LocalAppPackageVersionIsTheHighestMarkerFile()
        {
            int number;
            // The leading letter is matched without regard to case, and the .txt extension is
            // optional. Both forms give 42.
            Assert.True(AppPackageVersionRules.TryParseLocalMarkerName("v00042.txt", out number) && number == 42);
            Assert.True(AppPackageVersionRules.TryParseLocalMarkerName("V00042", out number) && number == 42);
            // Four digits, a different extension, trailing letters and null are each rejected.
            foreach (string rejected in new string[] { "v0042", "v00042.bak", "v12345abc", null })
            {
                Assert.False(AppPackageVersionRules.TryParseLocalMarkerName(rejected, out number));
            }

            // v00042 wins over v00007. v99999abc is not a marker, and the v00090 directory and
            // sub/v00091.txt are ignored, so only top-level files count.
            string folder = UpdateSourceManagerTests.NewFolder();
            File.WriteAllText(Path.Combine(folder, "v00007.txt"), string.Empty);
            File.WriteAllText(Path.Combine(folder, "v00042"), string.Empty);
            File.WriteAllText(Path.Combine(folder, "v99999abc"), string.Empty);
            Directory.CreateDirectory(Path.Combine(folder, "v00090"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "v00091.txt"), string.Empty);

            Assert.Equal("v00042", AppPackageVersionRules.FormatVersion(AppPackageVersionRules.ReadLocalAppPackageVersion(folder)));
            // A folder that does not exist is not an error; its version formats as "none".
            Assert.Equal("none", AppPackageVersionRules.FormatVersion(AppPackageVersionRules.ReadLocalAppPackageVersion(Path.Combine(folder, "missing"))));
            Assert.Equal(0, AppPackageVersionRules.GetHighestLocalMarker(null));
        }

        [Fact]
        public void ManifestIsAcceptedOnlyWhenEveryCheckPasses()
        {
            AppPackageManifest manifest;
            Assert.True(AppPackageVersionRules.TryParseManifest(
                "{ \"version\": \"v00042\", \"file\": \"v00042.zip\", \"size\": 1234, \"sha256\": \"" + Hash + "\" }", out manifest));
            Assert.Equal(42, manifest.VersionNumber);
            Assert.Equal("v00042.zip", manifest.FileName);
            Assert.Equal(1234L, manifest.ExpectedSize);
            Assert.Equal(Hash, manifest.ExpectedSha256);

            // Each entry changes one field of the accepted manifest: a file name that disagrees
            // with the version, a 63-digit hash, zero size, size as a JSON string, and negative
            // size.
            string[] rejected = new string[]
            {
                "{ \"version\": \"v00042\", \"file\": \"v00043.zip\", \"size\": 1234, \"sha256\": \"" + Hash + "\" }",
                "{ \"version\": \"v00042\", \"file\": \"v00042.zip\", \"size\": 1234, \"sha256\": \"" + Hash.Substring(1) + "\" }",
                "{ \"version\": \"v00042\", \"file\": \"v00042.zip\", \"size\": 0, \"sha256\": \"" + Hash + "\" }",
                "{ \"version\": \"v00042\", \"file\": \"v00042.zip\", \"size\": \"1234\", \"sha256\": \"" + Hash + "\" }",
                "{ \"version\": \"v00042\", \"file\": \"v00042.zip\", \"size\": -1234, \"sha256\": \"" + Hash + "\" }",
            };
            foreach (string text in rejected)
            {
                Assert.False(AppPackageVersionRules.TryParseManifest(text, out manifest));
                // On rejection the out parameter is reset to null, so callers cannot read a partly
                // filled manifest.
                Assert.Null(manifest);
            }
        }
    }
}
