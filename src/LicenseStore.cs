using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TallyDues.License
{
    /// <summary>
    /// License storage.
    ///
    /// The trust-relevant fields (key, components, random, payload, signature) are bound together
    /// by an HMAC, so a KEY swapped into an otherwise valid file no longer passes the seal.
    ///
    /// Keys are stored DPAPI-protected in one name-independent file (dir\license.dat).
    /// </summary>
    internal sealed class LicenseStore
    {
        private readonly string dir;
        public LicenseStore(string installDir) { this.dir = installDir; }

        private string LicensePath { get { return Path.Combine(this.dir, "license.dat"); } }
        private string StatePath { get { return Path.Combine(this.dir, "state.dat"); } }
        private string StatusPath { get { return Path.Combine(this.dir, "license-status.json"); } }
        private string PendingPath { get { return Path.Combine(this.dir, "license.pending"); } }
        // The seal secret must not live in the file it authenticates (that would be a key
        // file, not a MAC). It is kept here as LocalMachine DPAPI ciphertext, so the
        // plaintext secret never exists on disk.
        private string SealKeyPath { get { return Path.Combine(this.dir, "seal.key"); } }

        public bool StateTampered { get; private set; }

        public LicenseFile Load()
        {
            try
            {
                // Any read, parse or seal failure yields null, and a damaged file counts as no
                // licence.
                var text = File.ReadAllText(this.LicensePath, Encoding.ASCII);
                var file = new JavaScriptSerializer().Deserialize<LicenseFile>(text);
                if (file == null) return null;
                return this.SealMatches(file.SealedText(), file.Seal) ? file : null;
            }
            catch (Exception) { return null; }
        }

        public void Save(LicenseFile license)
        {
            Directory.CreateDirectory(this.dir);
            // The seal is computed before serialising, so the stored Seal always covers the
            // current fields.
            license.Seal = this.SealOf(license.SealedText());
            WriteAtomic(this.LicensePath, AsciiJson(new JavaScriptSerializer().Serialize(license)));
            // The pending file is removed only after the licence is written, so a failed write
            // leaves the pending activation in place.
            this.RemovePending();
        }

        public bool WritePending(string key, string[] machine, string random)
        {
            try
            {
                Directory.CreateDirectory(this.dir);
                // If license.dat is a directory or cannot be opened for writing, nothing is
                // pending, because the activation could never be saved.
                if (!this.LicenseCanBeReplaced()) return false;
                var pending = new LicenseFile
                {
                    KeyProtected = Protect(key),
                    Components = machine,
                    Random = random
                };
                pending.Seal = this.SealOf(pending.SealedText());
                var json = new JavaScriptSerializer().Serialize(pending);
                WriteAtomic(this.PendingPath, json);
                // Reading the file back confirms the pending state actually reached disk before
                // the caller goes on.
                return File.ReadAllText(this.PendingPath, Encoding.ASCII) == json;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (CryptographicException) { return false; }
        }

        public void RemovePending()
        {
            try { File.Delete(this.PendingPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void RemoveLicense()
        {
            File.Delete(this.LicensePath);
            this.RemovePending();
            // An empty state is still written with its seal, so the next LoadState does not report
            // tampering.
            this.SaveState(new Dictionary<string, string>());
            this.WriteStatus("No license on this PC");
        }

        public bool LicenseCanBeReplaced()
        {
            if (Directory.Exists(this.LicensePath)) return false;
            if (!File.Exists(this.LicensePath)) return true;
            // Opening read/write and closing at once only probes whether the file can be written.
            // A lock or permission failure throws to the caller.
            using (new FileStream(this.LicensePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                return true;
        }

        private string SealOf(string text)
        {
            using (var hmac = new HMACSHA256(this.SealSecret()))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private bool SealMatches(string text, string seal)
        {
            // Without seal.key nothing can match. This check also keeps SealOf from creating a
            // fresh secret just to verify.
            if (string.IsNullOrEmpty(seal) || !File.Exists(this.SealKeyPath)) return false;
            // Constant-time comparison of the expected and stored seal.
            var expected = this.SealOf(text);
            if (expected.Length != seal.Length) return false;
            int diff = 0;
            // Every character is compared even after a mismatch, so timing does not reveal how
            // much of the seal matched.
            for (int i = 0; i < seal.Length; i++) diff |= expected[i] ^ seal[i];
            return diff == 0;
        }

        /// The seal secret lives ONLY as LocalMachine DPAPI ciphertext at seal.key - it is
        /// never on disk in the clear.
        ///
        /// On first use a new secret is written to a unique temp file and moved onto
        /// seal.key. A launcher that loses that race reads the winner's file instead.
        private byte[] SealSecret()
        {
            // Later calls only decrypt. A corrupt file throws FormatException or
            // CryptographicException to the caller.
            if (File.Exists(this.SealKeyPath))
                return ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(this.SealKeyPath, Encoding.ASCII)), null, DataProtectionScope.LocalMachine);

            var created = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(created);

            var temp = this.SealKeyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var protectedBytes = ProtectedData.Protect(created, null, DataProtectionScope.LocalMachine);
                File.WriteAllText(temp, Convert.ToBase64String(protectedBytes), Encoding.ASCII);
                // First use: Move (CREATE_NEW on the target). A concurrent first-use
                // creator may win that race; our temp file is then discarded and the
                // caller reads the winner's file.
                File.Move(temp, this.SealKeyPath);
                return created;
            }
            catch (IOException)
            {
                // Lost a first-use race: the other store already completed creation.
                if (!File.Exists(this.SealKeyPath)) throw;
                // The retry reads the winner's file through the first branch.
                return this.SealSecret();
            }
            finally
            {
                // The temp file is deleted whether the move succeeded or lost.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        private string StateText(Dictionary<string, string> state)
        {
            // SEAL is excluded and keys are sorted ordinally, so the sealed text does not depend
            // on dictionary order. For example, {b=2, a=1} seals as "a=1\r\nb=2".
            return string.Join("\r\n", state
                .Where(pair => pair.Key != "SEAL")
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value));
        }

        public static string Protect(string key)
        {
            // CurrentUser scope: another Windows account cannot unprotect the key.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }

        public static string Unprotect(string stored)
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }

        public Dictionary<string, string> LoadState()
        {
            var state = new Dictionary<string, string>();
            this.StateTampered = false;
            try
            {
                foreach (var line in File.ReadAllLines(this.StatePath, Encoding.ASCII))
                {
                    var index = line.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped. A repeated key keeps its
                    // last value.
                    if (index > 0) state[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }

                    string found;
                    state.TryGetValue("SEAL", out found);
                    // A missing file leaves StateTampered false and returns an empty state. Only a
                    // present file with a bad or absent seal is flagged.
                    this.StateTampered = !this.SealMatches(this.StateText(state), found);
                    state.Remove("SEAL");
            }
            catch (CryptographicException) { this.StateTampered = true; }
            catch (FormatException) { this.StateTampered = true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return state;
        }

        public void SaveState(Dictionary<string, string> state)
        {
            try
            {
                var text = this.StateText(state);
                // The seal line always comes last. An empty state is stored as just "SEAL=...".
                WriteAtomic(this.StatePath, (text.Length > 0 ? text + "\r\n" : "") + "SEAL=" + this.SealOf(text));
            }
            catch (CryptographicException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void WriteStatus(string text, string licensee = "")
        {
            var json = AsciiJson(new JavaScriptSerializer()
                .Serialize(new Dictionary<string, object> { { "Status", new[] { new Dictionary<string, string> { { "LicText", text }, { "LicTo", licensee } } } } }));
            try { WriteAtomic(this.StatusPath, json); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string AsciiJson(string json)
        {
            var builder = new StringBuilder(json.Length);
            foreach (var c in json)
            {
                if (c < 128) builder.Append(c);
                else builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        private static void WriteAtomic(string path, string text)
        {
            // Unique replacement source beside the target, then replace or move it into place.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, text, Encoding.ASCII);
                // Replace swaps the contents over the existing file, and Move is used on first
                // write, so readers never see a half-written file.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
