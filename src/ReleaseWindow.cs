/*
 * Window that releases the license and then offers the uninstaller. On the customer's Yes, it runs
 * the release action through the same dispatcher the command line uses, on a worker thread. The
 * uninstall step is offered only when that returns Ok and no license.dat is left in the install
 * directory. A named mutex keeps a second such window from opening. While the release runs, the
 * buttons are disabled and closing is refused. ShowWindow turns the outcome into an exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TallyDues.License
{
    /// <summary>
    /// TallyDues Release License from the Windows Apps list.
    ///
    /// The uninstaller starts only after the server confirms the release, and
    /// only in response to the customer's own Yes.
    /// </summary>
    internal sealed class ReleaseWindow : Form
    {
        /// <summary>
        /// Install directory handed to the release action and searched for license.dat and the
        /// uninstaller.
        /// </summary>
        readonly string dir;
        readonly Label status;
        readonly Button releaseButton;
        readonly Button cancelButton;
        /// <summary>
        /// While true, FormClosing cancels every close request.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set once the release returned Ok; ShowWindow's exit code depends on it alone.
        /// </summary>
        bool released;

        /// Returns 0 once the license was released, otherwise NoChange.
        public static int ShowWindow(string dir)
        {
            bool owned;
            // When another holder already owns the name, owned is false; no window opens and
            // NoChange is returned.
            using (var instance = new Mutex(true, "Local\\TallyDues-KeyChange", out owned))
            {
                if (!owned) return ExitCodes.NoChange;
                Application.EnableVisualStyles();
                using (var window = new ReleaseWindow(dir))
                {
                    // Show and Hide create the window handle before the message loop starts;
                    // Application.Run then shows the form.
                    window.Show();
                    window.Hide();
                    Application.Run(window);
                    // Ok is returned even when the uninstaller was then declined, not found or
                    // failed to start.
                    return window.released ? ExitCodes.Ok : ExitCodes.NoChange;
                }
            }
        }

        ReleaseWindow(string installDir)
        {
            status = new Label();
            releaseButton = new Button();
            cancelButton = new Button();
            this.dir = installDir;
            this.Text = "TallyDues - Release License";
            this.Font = new Font("Segoe UI", 9F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(460, 210);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            // An icon that cannot be extracted leaves the default form icon.
            try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            var info = new Label { Text = "Releasing removes your license from this PC and then uninstalls TallyDues. " +
                "You can then use the same key on this PC or another one. It needs an internet connection.",
                Location = new Point(16, 14), Size = new Size(428, 52) };
            status.Location = new Point(16, 72);
            status.Size = new Size(428, 94);

            releaseButton.Text = "Release";
            releaseButton.Location = new Point(268, 172);
            releaseButton.Size = new Size(84, 28);
            releaseButton.Click += OnRelease;

            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(360, 172);
            cancelButton.Size = new Size(84, 28);
            cancelButton.Click += delegate { Close(); };

            // Enter and Escape both trigger Cancel, so a key press alone never starts a release.
            this.AcceptButton = cancelButton;
            this.CancelButton = cancelButton;

            this.Controls.AddRange(new Control[] { info, status, releaseButton, cancelButton });
            // While busy is set, closing is refused, including from the title bar and Alt+F4.
            this.FormClosing += delegate(object sender, FormClosingEventArgs e) { e.Cancel = busy; };
        }

        async void OnRelease(object sender, EventArgs e)
        {
            string askRelease =
                "Release your TallyDues license and uninstall TallyDues from this PC?\r\n\r\nThe license server " +
                "must confirm the release first. If it does not, nothing is released or uninstalled.";
            // No is the default button, so pressing Enter on this prompt does not release.
            if (MessageBox.Show(this, askRelease, this.Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            SetBusy(true, "Releasing your license...");
            // Going through Guarded on a worker thread turns every exception into an exit code and
            // keeps the window responsive while the server answers.
            int code = await Task.Run<int>(delegate { return Program.Guarded(
                new string[] { "release", "--install-dir", dir }); });
            // SetBusy(false) re-enables both buttons, so a failed release can be tried again from
            // the same window.
            SetBusy(false, "");

            if (code != ExitCodes.Ok)
            {
                // The window stays open, showing why the release failed.
                status.Text = LicenseRelease.Message(code) + " TallyDues was not uninstalled.";
                return;
            }
            released = true;
            if (File.Exists(Path.Combine(dir, "license.dat")))
            {
                // The server only releases this PC's own key. If another key is now in
                // place, removing TallyDues would uninstall someone else's license too.
                const string keptLicense = "The old license is released, but a new license key is now in place " +
                    "on this PC, so TallyDues was not uninstalled.";
                MessageBox.Show(this, keptLicense, this.Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                this.Close();
                return;
            }
            // A missing uninstaller still counts as released; only the message differs.
            string uninstaller = FindUninstaller();
            if (uninstaller == null)
            {
                const string noUninstaller = "Your license is released. The TallyDues uninstaller was not found, so " +
                    "please uninstall TallyDues from Windows Settings > Apps.";
                MessageBox.Show(this, noUninstaller, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.Close();
                return;
            }
            string askUninstall =
                "The license server confirmed that your license is released.\r\n\r\n" +
                "Uninstall TallyDues from this PC now?\r\n\r\n" +
                "If you choose No, TallyDues stays installed without a license. You can uninstall it later " +
                "from Start Menu > TallyDues > Uninstall TallyDues.";
            // Here Yes is the default, because the release has already happened.
            if (MessageBox.Show(this, askUninstall, this.Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                try
                {
                    // Using the temp directory as the working directory means the started
                    // uninstaller does not have the install directory as its current directory.
                    Process.Start(new ProcessStartInfo(uninstaller)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetTempPath()
                    });
                }
                catch (Exception)
                {
                    const string startFailed = "Your license is released, but the uninstaller could not start. " +
                        "Please uninstall TallyDues from Windows Settings > Apps.";
                    MessageBox.Show(this, startFailed, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Closing ends Application.Run, and ShowWindow then returns Ok.
            this.Close();
        }

        /// The uninstaller sits in the install directory as unins???.exe with a
        /// matching .dat file beside it.
        string FindUninstaller()
        {
            try
            {
                // Names sort case-insensitively, so unins000.exe comes before unins001.exe. The
                // first one with a matching .dat is returned. An unreadable or missing directory
                // gives null.
                string[] uninstallers = Directory.GetFiles(dir, "unins???.exe");
                Array.Sort(uninstallers, StringComparer.OrdinalIgnoreCase);
                foreach (string file in uninstallers)
                    if (File.Exists(Path.ChangeExtension(file, ".dat"))) return file;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        void SetBusy(bool isBusy, string message)
        {
            // Cancel is disabled along with Release, and busy makes FormClosing refuse to close.
            busy = isBusy;
            releaseButton.Enabled = !isBusy;
            cancelButton.Enabled = !isBusy;
            status.Text = message;
        }
    }
}
