using System.Collections.Generic;

namespace VpnClient2
{
    /// <summary>
    /// The program's settings, kept as settings.xml in the AppData install folder.
    /// </summary>
    public sealed class SettingsVars
    {
        public List<UpdateSourceSettings> UpdateSources { get; set; }
    }
}
