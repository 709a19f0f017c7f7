namespace VpnClient2
{
    /// <summary>
    /// One place the update check looks in: a NAS share or folder, or a web URL. Public with
    /// settable properties so that settings.xml can hold it.
    /// </summary>
    public sealed class UpdateSourceSettings
    {
        public bool Enabled { get; set; }
        public string Type { get; set; }
        public string Path { get; set; }
        public string UserName { get; set; }
        public string ProtectedPassword { get; set; }
        public bool UseDefaultNasPassword { get; set; }

        /// <summary>
        /// Every member is a string or a bool, so a shallow copy is independent of the original.
        /// </summary>
        public UpdateSourceSettings Clone()
        {
            return (UpdateSourceSettings)MemberwiseClone();
        }
    }
}
