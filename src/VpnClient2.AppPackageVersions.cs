/*
 * Holds the validated fields of an app package manifest, along with the installer's build
 * constants.
 */
namespace VpnClient2
{
    internal sealed class AppPackageManifest
    {
        /// <summary>
        /// Stores the values as given without checking them; TryParseManifest validates each one
        /// before calling this constructor.
        /// </summary>
        internal AppPackageManifest(int versionNumber, string versionText, string fileName, long expectedSize, string expectedSha256)
        {
            VersionNumber = versionNumber;
            VersionText = versionText;
            FileName = fileName;
            ExpectedSize = expectedSize;
            ExpectedSha256 = expectedSha256;
        }

        /// <summary>
        /// Setters are private and nothing in the class reassigns them, so values stay as
        /// constructed.
        /// </summary>
        internal int VersionNumber { get; private set; }
        internal string VersionText { get; private set; }
        internal string FileName { get; private set; }
        internal long ExpectedSize { get; private set; }
        internal string ExpectedSha256 { get; private set; }
    }
}
/// <summary>
/// Declared outside the namespace, so other code reaches it without a namespace prefix.
/// </summary>
internal static class InstallerBuildInfo
{
    public const string AppVersion = "7.10.1";
    public const string BuildTimeLocal = "2026-10-20 17:11:30 +03:00";
}
