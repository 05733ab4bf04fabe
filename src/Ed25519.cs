using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032;

namespace TallyDues.License
{
    /// <summary>
    /// Ed25519 (RFC 8032) signature check, handed on to BouncyCastle.
    /// </summary>
    internal static class Ed25519
    {
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            // A key or signature of the wrong length is untrusted, not a crash.
            if (publicKey == null || publicKey.Length != Rfc8032.Ed25519.PublicKeySize) return false;
            if (signature == null || signature.Length != Rfc8032.Ed25519.SignatureSize) return false;
            return Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }
}
