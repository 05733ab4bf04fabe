using System;
using System.IO;
using System.Security.Cryptography;

namespace TallyDues.License
{
    /// <summary>
    /// Releases this PC's license on the portal, then removes it here, so the same key can be
    /// used on this PC or another one.
    /// </summary>
    internal static class LicenseRelease
    {
        public static int Run(string dir)
        {
            var store = new LicenseStore(dir);
            LicenseFile license = store.Load();
            if (license == null || !license.IsAuthentic()) return ExitCodes.NoLicense;
            string key;
            // The key is protected for the Windows account that entered it, so another account
            // cannot release it and nothing is sent.
            try { key = LicenseStore.Unprotect(license.KeyProtected); }
            catch (CryptographicException) { return ExitCodes.OtherAccount; }
            string[] machine = Machine.Components();
            string random = Program.NewRandom();
            string nonce = Machine.Nonce(machine, random);
            // A portal failure reaches Guarded as its exit code, and the license stays.
            Portal.Post("/api/v1/tally/release", Program.Request("key", key, machine, nonce), nonce);
            return Program.WithLock<int>(() => {
                // A key change may have saved another license meanwhile; that one stands.
                LicenseFile current = store.Load();
                if (current != null && current.KeyProtected != license.KeyProtected) return ExitCodes.Ok;
                try { store.RemoveLicense(); }
                catch (IOException) { return ExitCodes.ReleaseUnfinished; }
                catch (UnauthorizedAccessException) { return ExitCodes.ReleaseUnfinished; }
                return ExitCodes.Ok;
            });
        }

        /// One plain sentence for each code that a release or a key change ends in.
        public static string Message(int code)
        {
            switch (code)
            {
                case ExitCodes.NoLicense: return "There is no valid license on this PC.";
                case ExitCodes.OtherAccount: return "This license was entered under another Windows account. Please sign in with that account and try again.";
                case ExitCodes.InvalidKey: return "This license key is not valid. Please check it and try again.";
                case ExitCodes.KeyExpired: return "This license key has expired.";
                case ExitCodes.Revoked: return "This license key has been revoked.";
                case ExitCodes.Suspended: return "The subscription for this license key is suspended.";
                case ExitCodes.KeyUsed: return "This license key is already in use on another PC. Release it there first.";
                case ExitCodes.RateLimited: return "The license server is busy. Please try again in a few minutes.";
                case ExitCodes.Network: return "The license server could not be reached. Please check the internet connection and try again.";
                case ExitCodes.BadResponse: return "The license server's answer could not be verified.";
                case ExitCodes.NotConfigured: return "This copy is not set up to contact the license server.";
                case ExitCodes.ReleaseUnfinished: return "The license was released on the server, but the license files on this PC could not be removed.";
                case ExitCodes.SameKey: return "This license key is already active on this PC.";
                case ExitCodes.TooManyTries: return "Too many keys were refused. Please wait an hour and try again.";
                default: return "The request ended with code " + code + ".";
            }
        }
    }
}
