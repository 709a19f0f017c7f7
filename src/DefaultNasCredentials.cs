using System.Configuration;

namespace VpnClient2
{
    /// <summary>
    /// The password of the built-in NAS sources, read from the appSettings key DefaultNasPassword
    /// of VpnClient2.exe.config. Empty when the key is unset.
    /// </summary>
    internal static class DefaultNasCredentials
    {
        public static string GetPassword()
        {
            return ConfigurationManager.AppSettings["DefaultNasPassword"] ?? string.Empty;
        }
    }
}
