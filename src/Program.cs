/*
 * Command-line dispatcher for the license helper. The first argument picks an action, later --name
 * value pairs become options, and every failure becomes an exit code. Activation takes two server
 * calls, validate and then confirm, and passes a one-time token between them through the file
 * named by --state. The confirmed, signed answer is stored as the local license. Check reads that
 * license and a small state record to detect a different machine, a clock set back, expiry and
 * which reminder level is due. Renew-check asks the server for a later end date. Saves of the
 * license and of the state record go through WithLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;

namespace TallyDues.License
{
    internal static class Program
    {
        /// <summary>
        /// Name of the scheduled task that RemoveRenewTask deletes once a renewal has been saved.
        /// </summary>
        const string RenewTask = "TallyDues-RenewCheck";
        /// <summary>
        /// Minimum gap between two unforced renew-check requests, measured against the ticks stored
        /// under LAST_TRY.
        /// </summary>
        static readonly TimeSpan RetryGap = TimeSpan.FromMinutes(10);

        static int Main(string[] args) { return Guarded(args); }

        /// The console uses the same dispatcher, so a test exercises the code that ships.
        internal static int Guarded(string[] args)
        {
            // A PortalException carries its own exit code. Any other exception, such as a missing
            // --state or --key-file option or an unreadable file, is reported as NoLicense.
            try { return Run(args); }
            catch (PortalException failure) { return failure.ExitCode; }
            catch (Exception) { return ExitCodes.NoLicense; }
        }

        internal static int Run(string[] args)
        {
            // With no arguments there is no action to choose.
            if (args.Length == 0) return ExitCodes.Usage;
            // Options are read from args[1] on, so the action name itself is never taken as an
            // option.
            Dictionary<string, string> options = ReadOptions(args);
            // An absent or empty --install-dir falls back to a folder under the common application
            // data directory.
            string dir = Option(options, "install-dir", Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "TallyDues"));
            // Action names match case-sensitively, and any unknown name returns Usage.
            switch (args[0])
            {
                case "validate": return Validate(options);
                case "confirm": return Confirm(options, dir);
                case "check": return Check(options, dir);
                case "renew-check": return RenewCheck(options, dir);
                case "open-renewal": return OpenRenewal();
                case "can-renew": return CanRenew(dir);
                case "release": return LicenseRelease.Run(dir);
                case "change-key": return KeyChangeWindow.ShowWindow(dir);
                case "release-window": return ReleaseWindow.ShowWindow(dir);
                default: return ExitCodes.Usage;
            }
        }

        /// One request at a time across both proofs on this PC.
        internal static T WithLock<T>(Func<T> action)
        {
            // The Local\ prefix scopes the mutex to the current session. It is created unowned and
            // disposed after each call.
            using (var mutex = new Mutex(false, "Local\\TallyDues-License"))
            {
                bool held = false;
                try
                {
                    // An AbandonedMutexException still grants ownership, so it counts as held.
                    // Only a held mutex is released, because ReleaseMutex on an unowned mutex
                    // throws.
                    try { held = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { held = true; }
                    return action();
                }
                finally { if (held) mutex.ReleaseMutex(); }
            }
        }

        // ----- Activation -------------------------------------------------

        static int Validate(Dictionary<string, string> options)
        {
            // ReadKey returns null unless the key file holds a well-formed key, so no request is
            // sent for a malformed key.
            string key = ReadKey(options);
            if (key == null) return ExitCodes.InvalidKey;
            string[] machine = Machine.Components();
            string random = NewRandom();
            // The nonce is built from this machine's components and a fresh random value. The same
            // nonce also goes to Portal.Post alongside the request.
            string nonce = Machine.Nonce(machine, random);
            SignedAnswer answer = Portal.Post("/api/v1/tally/validate", Request("key", key, machine, nonce), nonce);
            string token = Portal.AsString(answer.Payload, "confirm_token");
            // An answer whose token is not exactly 48 characters counts as malformed, and the
            // state file is left unwritten.
            if (token.Length != 48) return ExitCodes.BadResponse;
            // The token is written as ASCII to the --state file, where Confirm reads it back.
            File.WriteAllText(options["state"], token, System.Text.Encoding.ASCII);
            return ExitCodes.Ok;
        }

        /// Reads the token itself, then the key and the token are one action.
        static int Confirm(Dictionary<string, string> options, string dir)
        {
            string key = ReadKey(options);
            if (key == null) return ExitCodes.InvalidKey;
            string[] machine = Machine.Components();
            // Trim removes any surrounding whitespace or line ending, so only the token itself is
            // sent.
            string token = File.ReadAllText(options["state"], System.Text.Encoding.ASCII).Trim();
            string random = NewRandom();
            string nonce = Machine.Nonce(machine, random);
            // The pending record of key, machine and random is written before the server call. If
            // it cannot be written, nothing is sent and NoLicense is returned.
            var store = new LicenseStore(dir);
            if (!store.WritePending(key, machine, random)) return ExitCodes.NoLicense;
            SignedAnswer answer;
            try
            {
                try {
                    answer = Portal.Post("/api/v1/tally/confirm", Request("confirm_token", token, machine, nonce), nonce);
                } catch (PortalException failure) {
                    // The server accepts a token once. An invalid-key answer fetches a
                    // fresh token and confirms again.
                    if (failure.ExitCode != ExitCodes.InvalidKey) throw;
                    // Validate rewrites the --state file with a fresh token. If it fails, the
                    // pending record is removed and Validate's code is returned.
                    int reissued = Validate(options);
                    if (reissued != ExitCodes.Ok) { store.RemovePending(); return reissued; }
                    token = File.ReadAllText(options["state"], System.Text.Encoding.ASCII).Trim();
                    // The retry reuses the same machine, random and nonce, so the pending record
                    // still matches. A second failure here falls through to the outer handler.
                    answer = Portal.Post("/api/v1/tally/confirm", Request("confirm_token", token, machine, nonce), nonce);
                }
            }
            catch (PortalException failure)
            {
                // Only a network failure keeps the pending request for a later retry.
                if (failure.ExitCode != ExitCodes.Network) store.RemovePending();
                // Rethrowing lets Guarded turn the failure into the process exit code.
                throw;
            }
            return StoreConfirmed(store, key, machine, random, answer);
        }

        /// <summary>
        /// Builds the local license from the signed answer and the protected key, and checks it. It
        /// then saves the license, resets clock and reminder state, and writes the status line.
        /// </summary>
        internal static int StoreConfirmed(LicenseStore store, string key, string[] machine, string random, SignedAnswer answer)
        {
            // Only the protected form of the key is stored. The machine components kept here are
            // what Evaluate later compares with the current PC.
            var license = new LicenseFile {
                KeyProtected = LicenseStore.Protect(key),
                Components = machine,
                Random = random,
                PayloadRaw = answer.PayloadRaw,
                Signature = answer.Signature
            };
            // The server signed this, so a receipt that does not verify here means a
            // damaged answer.
            if (!license.IsAuthentic()) { store.RemovePending(); return ExitCodes.BadResponse; }
            // An I/O or access failure while saving reports NoLicense. This method does not remove
            // the pending record in that case.
            try
            {
                WithLock<object>(() => { store.Save(license); return null; });
            }
            catch (IOException) { return ExitCodes.NoLicense; }
            catch (UnauthorizedAccessException) { return ExitCodes.NoLicense; }
            // A new clock with new warnings, so a fresh reminder is possible.
            WithLock<object>(() => {
                // LASTSEEN and the warning pair are cleared here. Clearing LAST_TRY also means the
                // next renew-check is not held back by RetryGap.
                var state = store.LoadState();
                state.Remove("LASTSEEN"); state.Remove("WARN_FOR"); state.Remove("WARN_LEVEL");
                state.Remove("LAST_TRY"); state.Remove("KEY_FAILS"); state.Remove("KEY_FAIL_AT");
                store.SaveState(state);
                // The status line is written inside the same lock hold as the state reset.
                store.WriteStatus("License valid until " + ShowDate(license.ValidUntil()), license.Licensee());
                return null;
            });
            return ExitCodes.Ok;
        }

        // ----- Expiry reminders ------------------------------------------

        static int CanRenew(string dir)
        {
            LicenseFile license = new LicenseStore(dir).Load();
            // A missing or unauthentic license cannot be renewed.
            if (license == null || !license.IsAuthentic()) return ExitCodes.NoLicense;
            // Offered only from the fortnight before expiry on.
            if ((license.ValidUntil() - new DateTimeOffset(Now())).TotalDays > 14) return ExitCodes.NoChange;
            return ExitCodes.Ok;
        }

        /// Laptops and offline systems mean a missed day is expected. A date more
        /// than a day back is assumed to be a clock set by hand, and the alerts
        /// stop rather than run on a guess.
        static int Check(Dictionary<string, string> options, string dir)
        {
            var store = new LicenseStore(dir);
            string warnLevel = "0";
            string message = "";
            // Evaluate runs while WithLock holds the mutex. It hands back the level and message
            // through out parameters, which the lambda writes into the captured locals.
            int exitCode = WithLock<int>(() => Evaluate(store, out warnLevel, out message));
            // The alert is shown here, never inside the lock.
            string outFile = Option(options, "out", null);
            // The --out file holds the warning level on the first line and the message on the
            // second. Without --out, only the exit code reports the result.
            if (outFile != null) File.WriteAllText(outFile, warnLevel + "\r\n" + message, System.Text.Encoding.ASCII);
            return exitCode;
        }

        /// <summary>
        /// Checks in a fixed order: license missing or unauthentic, different machine, tampered
        /// state, clock set back, expired, then the reminder level. Each early return sets the
        /// message. Every case except the clock-back case writes a status line.
        /// </summary>
        static int Evaluate(LicenseStore store, out string warnLevel, out string message)
        {
            warnLevel = "0";
            LicenseFile license = store.Load();
            if (license == null || !license.IsAuthentic())
            {
                message = "TallyDues has no valid license on this PC. Enter your license key with " +
                          "TallyDues Change License Key. If that key is active on another PC, release " +
                          "it there first, or contact JalraZo Solutions.";
                store.WriteStatus("No valid license", "");
                return ExitCodes.NoLicense;
            }
            // The components stored at activation are compared with the ones read from the PC now.
            if (!Machine.IsSameMachine(license.Components, Machine.Components()))
            {
                message = "This TallyDues license belongs to a different PC. Release it on that PC, " +
                          "then enter your key here with TallyDues Change License Key. If you cannot " +
                          "reach that PC, please contact JalraZo Solutions.";
                store.WriteStatus("License belongs to a different PC", "");
                return ExitCodes.OtherMachine;
            }
            // StateTampered is read only after LoadState has run.
            var state = store.LoadState();
            // A corrupted or tampered record would reset the clock to "just seen" and
            // let an expired license keep running, so it stops the alerts instead.
            if (store.StateTampered)
            {
                message = "The TallyDues license records on this PC were changed, so alerts have " +
                          "stopped. Please contact JalraZo Solutions.";
                store.WriteStatus("License records were changed", "");
                return ExitCodes.NoLicense;
            }
            DateTime today = Now().Date;
            DateTime seen;
            string stamp;
            // If LASTSEEN is day D, a date of D-1 still passes, but D-2 or earlier returns
            // ClockBack and saves nothing. A stamp that cannot be parsed skips this check.
            if (state.TryGetValue("LASTSEEN", out stamp)
                && DateTime.TryParseExact(stamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out seen)
                && today < seen.AddDays(-1))
            {
                message = "The Windows date on this PC looks wrong, so TallyDues has paused its alerts. " +
                          "Please correct the date and time.";
                return ExitCodes.ClockBack;
            }
            // LASTSEEN only moves forward. The yyyyMMdd form makes ordinal comparison follow date
            // order, so a date one day back leaves it unchanged.
            if (!state.ContainsKey("LASTSEEN") || string.CompareOrdinal(today.ToString("yyyyMMdd", CultureInfo.InvariantCulture), state["LASTSEEN"]) > 0)
                state["LASTSEEN"] = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            DateTimeOffset end = license.ValidUntil();
            string endText = ShowDate(end);
            // Local time is compared with the end instant. The advanced LASTSEEN is still saved
            // before ExitCodes.Expired returns.
            if (new DateTimeOffset(Now()) > end)
            {
                store.SaveState(state);
                store.WriteStatus("License ended on " + endText, license.Licensee());
                message = "Your TallyDues license ended on " + endText + ", so alerts have stopped. " +
                          "Click Renew to renew it. If you have a new license key, use TallyDues " +
                          "Change License Key on the Gateway of Tally.";
                return ExitCodes.Expired;
            }
            // For example, 6.5 days left becomes level 7 in NextWarning.
            double daysLeft = (end - new DateTimeOffset(Now())).TotalDays;
            warnLevel = NextWarning(state, end, daysLeft);
            store.SaveState(state);
            store.WriteStatus("License valid until " + endText, license.Licensee());
            // "OK" is the message whenever no new reminder is due, even while a reminder window is
            // open.
            message = warnLevel == "0" ? "OK" : "Your TallyDues license ends on " + endText + ". Click Renew to keep your alerts.";
            return ExitCodes.Ok;
        }

        /// 14, then 7, then 1, each at most once. A matching record with an equal or
        /// more urgent level never warns again, so a lowered clock is ignored.
        static string NextWarning(Dictionary<string, string> state, DateTimeOffset end, double days)
        {
            // For example, 20 days gives 0, 10 gives 14, 3 gives 7, and 0.5 or a negative value
            // gives 1.
            string level = days <= 1 ? "1" : days <= 7 ? "7" : days <= 14 ? "14" : "0";
            if (level == "0") return "0";
            // Reminders are keyed on the end date in UTC, so a different end date makes every
            // level due again.
            string target = end.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string shown;
            // Levels compare as integers, and a smaller number is more urgent. A recorded 7
            // suppresses both 14 and 7, but not 1. A non-numeric WARN_LEVEL throws, and Guarded
            // reports it as NoLicense.
            if (state.TryGetValue("WARN_FOR", out shown) && shown == target
                && state.TryGetValue("WARN_LEVEL", out shown)
                && int.Parse(shown, CultureInfo.InvariantCulture) <= int.Parse(level, CultureInfo.InvariantCulture))
                return "0";
            // The pair is only changed in memory here. The caller saves the state afterwards.
            state["WARN_FOR"] = target;
            state["WARN_LEVEL"] = level;
            return level;
        }

        // ----- Renewal ----------------------------------------------------

        static int RenewCheck(Dictionary<string, string> options, string dir)
        {
            var store = new LicenseStore(dir);
            LicenseFile license = store.Load();
            if (license == null || !license.IsAuthentic()) return ExitCodes.NoLicense;
            Dictionary<string, string> state = store.LoadState();
            string last;
            long ticks;
            // This throttle reads state outside the lock, and --force skips it. For example, a
            // LAST_TRY five minutes old returns NoChange, while one eleven minutes old, or one
            // that does not parse, lets the request go ahead.
            if (!options.ContainsKey("force") && state.TryGetValue("LAST_TRY", out last)
                && long.TryParse(last, out ticks) && Now() - new DateTime(ticks) < RetryGap)
                return ExitCodes.NoChange;
            WithLock<object>(() => {
                // State is reloaded inside the lock, so changes saved by another run since the
                // first read are kept.
                var latest = store.LoadState();
                // The timestamp is taken when the check runs, not later.
                latest["LAST_TRY"] = Now().Ticks.ToString(CultureInfo.InvariantCulture);
                store.SaveState(latest);
                return null;
            });

            // The key is unprotected only to send it. The renewed license keeps the stored
            // protected copy unchanged.
            string key = LicenseStore.Unprotect(license.KeyProtected);
            string[] machine = Machine.Components();
            string random = NewRandom();
            string nonce = Machine.Nonce(machine, random);
            SignedAnswer answer = Portal.Post("/api/v1/tally/heartbeat", Request("key", key, machine, nonce), nonce);
            var renewed = new LicenseFile {
                KeyProtected = license.KeyProtected,
                Components = machine,
                Random = random,
                PayloadRaw = answer.PayloadRaw,
                Signature = answer.Signature
            };
            // An answer that does not verify against the machine and random used here is rejected,
            // and the current license stays.
            if (!renewed.IsAuthentic()) return ExitCodes.BadResponse;
            // Renewal only ever moves the end date forward, and only when it really
            // moved. The same day's extra run stops here.
            if (renewed.ValidUntil() <= license.ValidUntil()) return ExitCodes.NoChange;

            string endText = ShowDate(renewed.ValidUntil());
            bool replaced = false;
            WithLock<object>(() => {
                // A change-key activation may have finished while this check waited for
                // the lock. Then that newer license stands, which is what that activation
                // reported; this run must not overwrite it.
                LicenseFile current = store.Load();
                // Comparing the protected key text shows whether a different key, or no license at
                // all, has appeared since this run's first Load.
                if (current == null || current.KeyProtected != license.KeyProtected)
                {
                    replaced = true;
                    return null;
                }
                // Saving, clearing the warning pair and writing the status all happen within one
                // lock hold.
                store.Save(renewed);
                ClearWarnings(store);
                store.WriteStatus("License valid until " + endText, renewed.Licensee());
                return null;
            });
            if (replaced) return ExitCodes.NoChange;
            // The retry task is removed only after the new license was saved. --quiet suppresses
            // the notice.
            RemoveRenewTask();
            if (!options.ContainsKey("quiet")) ShowRenewed(dir, endText);
            return ExitCodes.Ok;
        }

        /// Opens the portal's own login in the browser. The key is never placed in the
        /// address bar.
        static int OpenRenewal()
        {
            // Without configuration, no browser starts.
            if (!Config.IsConfigured) return ExitCodes.NotConfigured;
            string baseAddress = "https://slm.jalrazo.example";
            // UseShellExecute lets Windows open the address in the default browser.
            var startInfo = new System.Diagnostics.ProcessStartInfo(baseAddress.TrimEnd('/') + "/portal");
            startInfo.UseShellExecute = true;
            System.Diagnostics.Process.Start(startInfo);
            return ExitCodes.Ok;
        }

        /// The alert script's own small window carries the message, so no message
        /// handler loop is needed here.
        static void ShowRenewed(string dir, string endText)
        {
            string toast = Path.Combine(dir, "TDV2Toast.vbs");
            // The notice needs a script in the install directory. Without it, the renewal still
            // reports Ok, just silently.
            if (!File.Exists(toast)) return;
            string args = "//B //Nologo \"" + toast + "\" TallyDues general Your TallyDues license is renewed until "
                        + endText + ". Alerts are back on.";
            // wscript runs the script in batch mode without a logo, and this process does not wait
            // for it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wscript.exe", args)
                { UseShellExecute = false, CreateNoWindow = true });
        }

        /// Removes the scheduled renewal retry once a renewal went through.
        internal static void RemoveRenewTask()
        {
            try
            {
                // Output is redirected so nothing shows, and the wait is capped at ten seconds.
                // The tool's exit code is not checked, and any exception from starting it is
                // ignored.
                using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "schtasks.exe", "/Delete /TN " + RenewTask + " /F")
                    { UseShellExecute = false, CreateNoWindow = true,
                      RedirectStandardOutput = true, RedirectStandardError = true }))
                    process.WaitForExit(10000);
            }
            catch (Exception) { }
        }

        /// Called under the lock, after the renewed license is saved.
        static void ClearWarnings(LicenseStore store)
        {
            // Only the warning pair is cleared. LASTSEEN and LAST_TRY stay as they were.
            var state = store.LoadState();
            state.Remove("WARN_FOR"); state.Remove("WARN_LEVEL");
            store.SaveState(state);
        }

        // ----- Helpers ----------------------------------------------------

        internal static Dictionary<string, object> Request(string credentialName, string credential, string[] machine, string nonce)
        {
            // Every request carries the machine components and the nonce. Only the credential
            // differs: the key for validate and heartbeat, the token for confirm.
            return new Dictionary<string, object> {
                { credentialName, credential }, { "machine", machine }, { "nonce", nonce }, { "installer_version", "1.0.0" }
            };
        }

        static string ReadKey(Dictionary<string, string> options)
        {
            // A missing --key-file option throws, and Guarded reports it as NoLicense.
            return NormalizeKey(File.ReadAllText(options["key-file"], System.Text.Encoding.ASCII));
        }

        internal static string NormalizeKey(string text)
        {
            // Trimming and upper-casing come first, so surrounding whitespace and lower-case hex
            // are accepted. The result must be exactly eight dash-separated groups of four hex
            // digits, 39 characters; anything else gives null.
            string key = (text ?? "").Trim().ToUpperInvariant();
            return Regex.IsMatch(key, "^[0-9A-F]{4}(-[0-9A-F]{4}){7}$") ? key : null;
        }

        /// 32 random bytes, hex, 64 characters: what the server requires.
        internal static string NewRandom()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);
            // Each byte becomes two lower-case hex digits.
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Shows the instant in local time as two-digit day, English month abbreviation and
        /// four-digit year.
        /// </summary>
        static string ShowDate(DateTimeOffset date) { return date.LocalDateTime.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Every current-time read in this class goes through this method.
        /// </summary>
        internal static DateTime Now() { return DateTime.Now; }

        static Dictionary<string, string> ReadOptions(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                string name = args[i].Substring(2);
                // A value that itself starts with two dashes is an option, not a value.
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                // An option with no value is stored as an empty string. Option treats empty as
                // absent, while ContainsKey, as used for --force and --quiet, treats it as
                // present. A repeated option keeps the last value, and bare arguments are skipped.
                options[name] = hasValue ? args[++i] : "";
            }
            return options;
        }

        static string Option(Dictionary<string, string> options, string name, string fallback)
        {
            string value;
            // An absent option and an empty value both give the fallback.
            return options.TryGetValue(name, out value) && value.Length > 0 ? value : fallback;
        }
    }
}
