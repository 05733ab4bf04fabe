/*
 * Holds one saved license record and decides whether it still stands for this machine. SealedText
 * joins the five trust fields with newlines into the text that the seal is computed over and
 * checked against. ValidUntil and Licensee parse the raw payload JSON again on each call.
 * IsAuthentic checks the record's shape first, then the payload signature, and only then reads
 * payload fields, ending with a nonce recomputed from the stored components and random value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TallyDues.License
{
    internal sealed class LicenseFile
    {
        public string KeyProtected { get; set; }
        public string[] Components { get; set; }
        public string Random { get; set; }
        public string PayloadRaw { get; set; }
        public string Signature { get; set; }
        public string Seal { get; set; }  // HMAC over the five fields above

        public string SealedText()
        {
            // A null and an empty Components both become an empty line, so they produce the same
            // sealed text.
            return string.Join("\n", new[] {
                this.KeyProtected,
                this.Components == null ? "" : string.Join(",", this.Components),
                this.Random,
                this.PayloadRaw,
                this.Signature });
        }

        public DateTimeOffset ValidUntil()
        {
            var payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(this.PayloadRaw);
            // A missing valid_until reads as an empty string, which Parse rejects with a
            // FormatException.
            return DateTimeOffset.Parse(Portal.AsString(payload, "valid_until"), CultureInfo.InvariantCulture);
        }

        public string Licensee()
        {
            var payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(this.PayloadRaw);
            var organisation = new string(Portal.AsString(payload, "organisation").Where(c => !char.IsControl(c)).ToArray()).Trim();
            // Control characters are dropped first; a 100-character name keeps its first 80,
            // trimmed again in case the cut lands next to a space.
            return organisation.Length > 80 ? organisation.Substring(0, 80).Trim() : organisation;
        }

        /// <summary>Corrupt saved data is not a valid license.</summary>
        public bool IsAuthentic()
        {
            if (this.Components == null || this.Components.Length != 4) return false;
            if (string.IsNullOrEmpty(this.Random)) return false;

            // Crypto first.
            if (string.IsNullOrEmpty(this.PayloadRaw) || !Portal.IsTrusted(this.PayloadRaw, this.Signature)) return false;

            var payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(this.PayloadRaw);
            if (Portal.AsString(payload, "result") != "ok") return false;
            if (payload.ContainsKey("confirm_token")) return false;
            if (Portal.AsString(payload, "valid_until").Length == 0) return false;
            if (Portal.AsString(payload, "nonce") != Machine.Nonce(this.Components, this.Random)) return false;
            return true;
        }
    }
}
