namespace TallyDues.License
{
    /// <summary>
    /// Keys pinned at build time.
    /// </summary>
    internal static class Keys
    {
        /// <summary>
        /// Base64 Ed25519 public key that IsTrusted checks every signature against.
        /// </summary>
        public static string PublicKey { get { return "yh1nlWsvtqzDfkDIo4x8mHCXToB0BTLangrcyb0Sui4="; } }
    }
}
