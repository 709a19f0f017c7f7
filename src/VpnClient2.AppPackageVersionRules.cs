/*
 * Validates app package version markers and manifests with regular expressions. Local versions
 * come from file names in a directory: ReadLocalAppPackageVersion lists candidate names,
 * GetHighestLocalMarker keeps the largest one that TryParseLocalMarkerName accepts, and 0 stands
 * for no version. TryParseManifest pulls version, file, sha256 and size out of manifest text by
 * pattern, not with a JSON parser. It builds an AppPackageManifest only when all four values pass
 * their checks and agree. FormatVersion turns a number back into the marker form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace VpnClient2
{
    internal static class AppPackageVersionRules
    {
        internal const string ManifestFileName = "app-package.json";

        /// <summary>
        /// Accepts "v" plus exactly five digits with an optional ".txt", ignoring case, so
        /// "V00042.TXT" gives 42. Names such as "v123456" or "v00042.zip" fail and leave the output
        /// at 0.
        /// </summary>
        internal static bool TryParseLocalMarkerName(string fileName, out int versionNumber)
        {
            versionNumber = 0;
            Match match = Regex.Match(fileName ?? string.Empty, @"^v(?<number>\d{5})(?:\.txt)?$", RegexOptions.IgnoreCase);
            return match.Success && int.TryParse(match.Groups["number"].Value, out versionNumber);
        }

        internal static int GetHighestLocalMarker(IEnumerable<string> fileNames)
        {
            // Starts at 0, so a null or empty list, or one holding only "v00000", reports no local
            // version.
            int highest = 0;
            if (fileNames == null)
            {
                return highest;
            }

            foreach (string fileName in fileNames)
            {
                int value;
                if (TryParseLocalMarkerName(fileName, out value) && value > highest)
                {
                    highest = value;
                }
            }

            return highest;
        }

        internal static int ReadLocalAppPackageVersion(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return 0;
            }

            List<string> names = new List<string>();
            // The wildcard only narrows the listing; each name is still checked by the regex in
            // GetHighestLocalMarker.
            foreach (string path in Directory.GetFiles(directory, "v?????*", SearchOption.TopDirectoryOnly))
            {
                names.Add(Path.GetFileName(path));
            }

            return GetHighestLocalMarker(names);
        }

        internal static bool TryParseManifest(string manifest, out AppPackageManifest result)
        {
            result = null;

            // Each key is found by its first quoted occurrence anywhere in the text. A missing key
            // yields an empty string, which then fails the checks below.
            string versionText = GetManifestStringValue(manifest, "version");
            string file = GetManifestStringValue(manifest, "file");
            string sha = GetManifestStringValue(manifest, "sha256");
            string sizeText = GetManifestNumberValue(manifest, "size");

            Match versionMatch = Regex.Match(versionText ?? string.Empty, @"^v(?<number>\d{5})$", RegexOptions.IgnoreCase);
            Match fileMatch = Regex.Match(file ?? string.Empty, @"^v(?<number>\d{5})\.zip$", RegexOptions.IgnoreCase);
            long expectedSize;
            // Version and file must carry the same five digits, e.g. "v00042" with "v00042.zip".
            // The hash must be 64 hex characters, and the size a positive number that fits a long,
            // so an over-long digit run fails.
            if (!versionMatch.Success ||
                !fileMatch.Success ||
                !string.Equals(versionMatch.Groups["number"].Value, fileMatch.Groups["number"].Value, StringComparison.Ordinal) ||
                !Regex.IsMatch(sha ?? string.Empty, "^[A-Fa-f0-9]{64}$") ||
                !long.TryParse(sizeText, out expectedSize) ||
                expectedSize <= 0)
            {
                return false;
            }

            int versionNumber;
            if (!int.TryParse(versionMatch.Groups["number"].Value, out versionNumber))
            {
                return false;
            }

            result = new AppPackageManifest(versionNumber, versionText, file, expectedSize, sha);
            return true;
        }

        internal static string FormatVersion(int versionNumber)
        {
            // 42 becomes "v00042", while zero or a negative number prints "none", matching the
            // 0-means-none rule above.
            return versionNumber > 0 ? "v" + versionNumber.ToString("00000") : "none";
        }

        private static string GetManifestStringValue(string manifest, string key)
        {
            // The captured value runs up to the next double quote and is then trimmed of
            // surrounding whitespace.
            Match match = Regex.Match(manifest ?? string.Empty, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<value>[^\\\"]*)\\\"", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups["value"].Value.Trim();
        }

        private static string GetManifestNumberValue(string manifest, string key)
        {
            // Only a bare run of digits matches, so a quoted, negative or decimal size gives an
            // empty string.
            Match match = Regex.Match(manifest ?? string.Empty, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*(?<value>\\d+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups["value"].Value;
        }
    }
}
