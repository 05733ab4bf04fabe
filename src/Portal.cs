using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TallyDues.License
{
    internal sealed class SignedAnswer
    {
        public string PayloadRaw;
        public string Signature;
        public Dictionary<string, object> Payload;
    }

    internal sealed class PortalException : Exception
    {
        public readonly int ExitCode;
        public PortalException(int exitCode) : base("portal error " + exitCode) { this.ExitCode = exitCode; }
    }

    /// <summary>
    /// Portal HTTP client.
    /// </summary>
    internal static class Portal
    {
        /// <summary>
        /// LICENSE_PORTAL_URL, when set, points the client at another portal; read at each request.
        /// </summary>
        private static string PortalUrl
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("LICENSE_PORTAL_URL");
                return string.IsNullOrEmpty(setting) ? "https://slm.jalrazo.cloud" : setting;
            }
        }

        public static SignedAnswer Post(string endpoint, Dictionary<string, object> body, string expectedNonce)
        {
            var json = new JavaScriptSerializer().Serialize(body);
            var response = Send(endpoint, json);
            var answer = Read(response);
            // The three checks share BadResponse. A reply must be signed, say ok, and echo this
            // request's nonce, which stops a replay of an older signed answer.
            if (!IsTrusted(answer.PayloadRaw, answer.Signature)) throw new PortalException(ExitCodes.BadResponse);
            if (AsString(answer.Payload, "result") != "ok") throw new PortalException(ExitCodes.BadResponse);
            if (AsString(answer.Payload, "nonce") != expectedNonce) throw new PortalException(ExitCodes.BadResponse);
            return answer;
        }

        /// <summary>
        /// True only for a response signed by the pinned key over a byte-exact payload. Cached
        /// verification uses this same check: caching does not weaken the portal contract.
        /// Malformed signature material is non-trusted, not a protocol crash.
        /// </summary>
        public static bool IsTrusted(string payloadRaw, string signature)
        {
            try
            {
                // The signature covers the raw payload text, not a re-serialisation, so parsing
                // cannot change what is verified.
                return Ed25519.Verify(
                    Convert.FromBase64String(Keys.PublicKey),
                    Encoding.UTF8.GetBytes(payloadRaw),
                    Convert.FromBase64String(signature));
            }
            catch (FormatException) { return false; }
        }

        public static string AsString(Dictionary<string, object> values, string name)
        {
            object value;
            // A missing key, a null value and a null dictionary all read as "".
            return values != null && values.TryGetValue(name, out value) && value != null ? value.ToString() : "";
        }

        private static string Send(string endpoint, string json)
        {
            // Fail closed: an unconfigured build must not send signed
            // activation/verification requests.
            if (!Config.IsConfigured) throw new PortalException(ExitCodes.NotConfigured);
            if (!PortalUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new PortalException(ExitCodes.NotConfigured);
            // This sets the process-wide protocol, so it affects every other request in the
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(PortalUrl.TrimEnd('/') + endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.UserAgent = "TallyDues/1.0.0";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.AllowAutoRedirect = false; // never replay the signed meter/key body elsewhere
            var bytes = Encoding.UTF8.GetBytes(json);
            try
            {
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) return ReadBody(response);
            }
            catch (WebException exception)
            {
                var response = exception.Response as HttpWebResponse;
                // No HTTP response means a network failure, as opposed to a portal refusal.
                if (response == null) throw new PortalException(ExitCodes.Network);
                using (response) throw new PortalException(ErrorFrom(response));
            }
            catch (IOException) { throw new PortalException(ExitCodes.Network); }
        }

        private static int ErrorFrom(HttpWebResponse response)
        {
            // A transient infrastructure status may have no portal JSON body.
            if ((int)response.StatusCode >= 500) return ExitCodes.Network;
            // Rate-limited.
            if (response.StatusCode == (HttpStatusCode)429) return ExitCodes.RateLimited;
            try
            {
                var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ReadBody(response));
                int code;
                // The portal's vocabulary takes precedence over HTTP status.
                if (ErrorCodes.TryGetValue(AsString(body, "error"), out code)) return code;
            }
            catch (Exception) { }
            // Any unrecognised error is treated as a protocol failure.
            return ExitCodes.BadResponse;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        private static readonly Dictionary<string, int> ErrorCodes = new Dictionary<string, int> {
            {"invalid_key", ExitCodes.InvalidKey}, {"expired", ExitCodes.KeyExpired}, {"revoked", ExitCodes.Revoked},
            {"subscription_suspended", ExitCodes.Suspended}, {"key_used", ExitCodes.KeyUsed},
            {"limit_reached", ExitCodes.KeyUsed}, {"rate_limited", ExitCodes.RateLimited}
        };

        private static SignedAnswer Read(string text)
        {
            try
            {
                var outer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                // The payload is sliced from the original text, because deserialising and
                // re-serialising could change the bytes that were signed.
                var payloadText = RawPayload(text);
                var answer = new SignedAnswer
                {
                    PayloadRaw = payloadText,
                    Signature = AsString(outer, "signature"),
                    Payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(payloadText)
                };
                // An empty signature is rejected here, before Convert.FromBase64String would
                // accept it.
                if (answer.Payload == null || answer.Signature.Length == 0) throw new PortalException(ExitCodes.BadResponse);
                return answer;
            }
            catch (PortalException) { throw; }
            catch (Exception) { throw new PortalException(ExitCodes.BadResponse); }
        }

        /// <summary>
        /// Return the payload object's bytes exactly as they appear on the wire. The canonical
        /// portal format is compact, but this scanner preserves whatever byte slice was signed.
        /// </summary>
        public static string RawPayload(string text)
        {
            // Object value scanner: skip JSON string escapes, find the balancing right brace.
            int keyAt = text.IndexOf("\"payload\":", StringComparison.Ordinal);
            if (keyAt < 0) throw new PortalException(ExitCodes.BadResponse);
            int start = keyAt + "\"payload\":".Length;
            int depth = 0;
            bool inString = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    // Backslash skips the escaped character, so \" does not end the string.
                    if (c == '\\') { i++; continue; }
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') { depth++; continue; }
                // An escaped "\/" is turned back into "/", matching the payload as signed.
                if (c == '}' && --depth == 0) return text.Substring(start, i - start + 1).Replace("\\/", "/");
            }
            // Unbalanced braces mean the reply is malformed.
            throw new PortalException(ExitCodes.BadResponse);
        }
    }
}
