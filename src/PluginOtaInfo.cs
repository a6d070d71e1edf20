namespace VectorM5Homing
{
    /// <summary>
    /// Informations de mise à jour du plugin SimHub.
    /// </summary>
    public class PluginOtaInfo
    {
        /// <summary>
        /// Public fields with no checks; each string stays null until assigned.
        /// </summary>
        public bool Available;
        public string CurrentVersion;
        public string LatestVersion;
        public string DllUrl;
        public string Sha256;
        public string Notes;
        public string Error;
    }
}
