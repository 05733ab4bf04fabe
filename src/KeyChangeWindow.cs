/*
 * Lets the user replace the installed license key from a small dialog. ShowWindow takes a named
 * mutex, runs the form and reports whether a change took effect. The Change button reads the typed
 * text and runs ChangeKey on a worker thread, while SetBusy locks the form. ChangeKey normalizes
 * the key and stops early when it matches the current license or when refusals are too recent.
 * Otherwise it runs the validate and confirm commands through Program.Guarded, using temporary key
 * and state files. Refused keys are counted in the store's state under a lock, and that count
 * drives the one-hour lockout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TallyDues.License
{
    /// <summary>
    /// TallyDues Change License Key, opened from the host's menu.
    ///
    /// A new key replaces the installed one only after the portal has validated and confirmed it.
    /// </summary>
    internal sealed class KeyChangeWindow : Form
    {
        /// <summary>
        /// ChangeKey refuses to ask the portal only when both limits hold: at least MaxKeyFails
        /// refusals counted, and the last refusal less than LockoutGap ago.
        /// </summary>
        static readonly TimeSpan LockoutGap = TimeSpan.FromHours(1);
        const int MaxKeyFails = 5;

        readonly string dir;
        readonly TextBox keyBox;
        readonly Label status;
        readonly Button changeButton;
        readonly Button cancelButton;
        /// <summary>
        /// busy is read by the FormClosing handler, so it also blocks closing by Escape, the title
        /// bar or Alt+F4 while ChangeKey runs.
        /// </summary>
        bool busy;
        /// <summary>
        /// changed is set only after ChangeKey returned Ok, and ShowWindow turns it into the exit
        /// code.
        /// </summary>
        bool changed;

        /// Returns 0 once a new key is active, otherwise NoChange.
        public static int ShowWindow(string dir)
        {
            bool owned;
            // The same name as the release window's, so only one of the two dialogs is open.
            using (var instance = new Mutex(true, "Local\\TallyDues-KeyChange", out owned))
            {
                // Another process already holds the mutex, so nothing is shown and the caller sees
                // NoChange.
                if (!owned) return ExitCodes.NoChange;
                Application.EnableVisualStyles();
                using (var window = new KeyChangeWindow(dir))
                {
                    // Show then Hide creates the form's handle before the message loop starts;
                    // Application.Run makes it visible again.
                    window.Show();
                    window.Hide();
                    Application.Run(window);
                    return window.changed ? ExitCodes.Ok : ExitCodes.NoChange;
                }
            }
        }

        KeyChangeWindow(string installDir)
        {
            keyBox = new TextBox();
            status = new Label();
            changeButton = new Button();
            cancelButton = new Button();
            this.dir = installDir;
            this.Text = "TallyDues - Change License Key";
            this.Font = new Font("Segoe UI", 9F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(460, 210);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            // The catch keeps the default form icon when no icon can be taken from the executable.
            try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            var info = new Label { Text = "Enter your new TallyDues license key. It replaces the license on this PC " +
                "once the license server confirms it. It needs an internet connection.",
                Location = new Point(16, 14), Size = new Size(428, 40) };
            keyBox.Location = new Point(16, 60);
            keyBox.Size = new Size(428, 24);
            // The box shows the key in upper case as typed; ChangeKey still normalizes the text
            // itself.
            keyBox.CharacterCasing = CharacterCasing.Upper;
            status.Location = new Point(16, 94);
            status.Size = new Size(428, 72);

            changeButton.Text = "Change";
            changeButton.Location = new Point(268, 172);
            changeButton.Size = new Size(84, 28);
            changeButton.Click += OnChange;

            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(360, 172);
            cancelButton.Size = new Size(84, 28);
            cancelButton.Click += delegate { Close(); };

            // Enter triggers Change and Escape triggers Cancel, and both go through the same busy
            // checks as the buttons.
            this.AcceptButton = changeButton;
            this.CancelButton = cancelButton;

            this.Controls.AddRange(new Control[] { info, keyBox, status, changeButton, cancelButton });
            // The window cannot be closed while a change is in progress.
            this.FormClosing += delegate(object sender, FormClosingEventArgs e) { e.Cancel = busy; };
        }

        async void OnChange(object sender, EventArgs e)
        {
            // The text is read here on the UI thread, because the worker must not touch the
            // controls.
            string typed = keyBox.Text;
            SetBusy(true, "Checking your license key...");
            // The change runs on a worker thread, so the window stays responsive.
            int code = await Task.Run<int>(delegate { return ChangeKey(dir, typed); });
            // On failure the status label shows the sentence for the code, for example
            // TooManyTries gives the wait-an-hour message, and the form stays open for another
            // try.
            SetBusy(false, code == ExitCodes.Ok ? "" : LicenseRelease.Message(code));
            if (code != ExitCodes.Ok) return;
            changed = true;
            MessageBox.Show(this, "Your new license key is active on this PC.", this.Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Close();
        }

        /// Validates and confirms the typed key; the portal is asked only when the key is
        /// well formed, new on this PC, and the tries are not used up.
        internal static int ChangeKey(string dir, string typed)
        {
            // A malformed key returns InvalidKey before any state is read, so it never counts
            // towards the lockout.
            string key = Program.NormalizeKey(typed);
            if (key == null) return ExitCodes.InvalidKey;
            var store = new LicenseStore(dir);
            LicenseFile license = store.Load();
            // Only an authentic license is compared. If its key was protected under another
            // Windows account, Unprotect throws and the change stops with OtherAccount.
            if (license != null && license.IsAuthentic())
            {
                try { if (LicenseStore.Unprotect(license.KeyProtected) == key) return ExitCodes.SameKey; }
                catch (CryptographicException) { return ExitCodes.OtherAccount; }
            }
            Dictionary<string, string> state = store.LoadState();
            string fails, at;
            int count;
            long ticks;
            // Every part must hold for a lockout, so a missing or unparseable entry lets the key
            // through. For example, KEY_FAILS "5" with KEY_FAIL_AT 59 minutes ago gives
            // TooManyTries, while 61 minutes ago goes on to the portal.
            if (state.TryGetValue("KEY_FAILS", out fails) && int.TryParse(fails, out count) && count >= MaxKeyFails
                && state.TryGetValue("KEY_FAIL_AT", out at) && long.TryParse(at, out ticks)
                && Program.Now() - new DateTime(ticks) < LockoutGap)
                return ExitCodes.TooManyTries;

            // The key goes to the commands through a file, and validate and confirm share the
            // second file as their state.
            string keyFile = Path.GetTempFileName();
            string stateFile = Path.GetTempFileName();
            int code;
            try
            {
                File.WriteAllText(keyFile, key, System.Text.Encoding.ASCII);
                code = Program.Guarded(new[] { "validate", "--key-file", keyFile, "--state", stateFile, "--install-dir", dir });
                // confirm runs only after validate returned Ok, so any validate failure is the
                // result as it stands.
                if (code == ExitCodes.Ok)
                    code = Program.Guarded(new[] { "confirm", "--key-file", keyFile, "--state", stateFile, "--install-dir", dir });
            }
            finally
            {
                // The finally deletes both temporary files whether the commands return or throw.
                File.Delete(keyFile);
                File.Delete(stateFile);
            }
            // A refused key counts towards the lockout; StoreConfirmed clears the count on success.
            if (code >= ExitCodes.InvalidKey && code <= ExitCodes.KeyUsed)
                Program.WithLock<object>(() => {
                    // The state is reloaded inside the lock so that a write made since the earlier
                    // LoadState is kept. A missing or unparseable count starts from 0. The time is
                    // reset on each refusal, so the hour runs from the latest one; a fourth
                    // refusal makes 5 and locks the next try.
                    var latest = store.LoadState();
                    string previous;
                    int before;
                    if (!latest.TryGetValue("KEY_FAILS", out previous) || !int.TryParse(previous, out before)) before = 0;
                    latest["KEY_FAILS"] = (before + 1).ToString(CultureInfo.InvariantCulture);
                    latest["KEY_FAIL_AT"] = Program.Now().Ticks.ToString(CultureInfo.InvariantCulture);
                    store.SaveState(latest);
                    return null;
                });
            return code;
        }

        void SetBusy(bool isBusy, string message)
        {
            // SetBusy(false) re-enables every control, so the user can correct the key after a
            // failure.
            busy = isBusy;
            changeButton.Enabled = !isBusy;
            cancelButton.Enabled = !isBusy;
            keyBox.Enabled = !isBusy;
            status.Text = message;
        }
    }
}
