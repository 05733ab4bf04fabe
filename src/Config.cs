namespace TallyDues.License
{
    /// <summary>
    /// Build configuration.
    /// </summary>
    internal static class Config
    {
        /// <summary>
        /// True when this build carries its pinned portal key; without it nothing is sent.
        /// </summary>
        public static bool IsConfigured { get { return !string.IsNullOrEmpty(Keys.PublicKey); } }
    }
}
