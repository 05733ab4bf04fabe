/*
 * Runs each command through Program.Guarded with an argument array, as the executable would,
 * against fresh directories under the temp path. The first class checks usage errors and the
 * no-license and malformed-key paths, which stop before any request. The second class points
 * LICENSE_PORTAL_URL at a closed local port or at a plain http address. That shows how confirm
 * treats its pending file and how ChangeKey's lockout count behaves. Both classes share NewDir,
 * Write and WellFormedKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TallyDues.License;
using Xunit;

namespace LicenseClient.Tests
{
    /// Each command through Program.Guarded, as the executable runs it; none reaches the network.
    public class CommandTests
    {
        /// <summary>
        /// Eight groups of four hex digits, the form NormalizeKey accepts.
        /// </summary>
        internal const string WellFormedKey = "1234-5678-9ABC-DEF0-1234-5678-9ABC-DEF0";

        /// <summary>
        /// Each call makes a new uniquely named directory, so tests never see each other's files.
        /// The directories are not removed afterwards.
        /// </summary>
        internal static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "licence-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Returns the full path, so a call can be used directly as a command argument.
        /// </summary>
        internal static string Write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void NoOrUnknownCommandIsUsage()
        {
            // An empty argument list and an unknown command name both end in Usage.
            Assert.Equal(ExitCodes.Usage, Program.Guarded(new string[0]));
            Assert.Equal(ExitCodes.Usage, Program.Guarded(new[] { "activate", "--install-dir", NewDir() }));
        }

        [Fact]
        public void ValidateRefusesMalformedKeyAndWritesNoState()
        {
            string dir = NewDir();
            string state = Path.Combine(dir, "token");
            // A two-group key is refused, and the state file is never created.
            Assert.Equal(ExitCodes.InvalidKey, Program.Guarded(new[] {
                "validate", "--key-file", Write(dir, "key", "1234-5678"), "--state", state }));
            Assert.False(File.Exists(state));
        }

        [Fact]
        public void ConfirmRefusesMalformedKeyWithNothingPending()
        {
            string dir = NewDir();
            // With a malformed key, confirm returns before it creates license.pending in the
            // install directory.
            Assert.Equal(ExitCodes.InvalidKey, Program.Guarded(new[] { "confirm", "--key-file", Write(dir, "key", "nonsense"),
                "--state", Write(dir, "token", "abc"), "--install-dir", dir }));
            Assert.False(File.Exists(Path.Combine(dir, "license.pending")));
        }

        [Fact]
        public void CheckWithoutLicenseWritesOutFileAndStatus()
        {
            string dir = NewDir();
            string outFile = Path.Combine(dir, "alert.txt");
            // With no license, check still writes the out file and license-status.json.
            Assert.Equal(ExitCodes.NoLicense, Program.Guarded(new[] { "check", "--install-dir", dir, "--out", outFile }));
            // The out file's lines are split on CRLF. The first line is "0" and the second holds
            // the no-license message.
            string[] lines = File.ReadAllText(outFile).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal("0", lines[0]);
            Assert.Contains("no valid license", lines[1]);
            Assert.Contains("\"LicText\":\"No valid license\"", File.ReadAllText(Path.Combine(dir, "license-status.json")));
        }

        [Fact]
        public void RenewCheckWithoutLicenseIsNoLicense()
        {
            // Even with --force, renew-check stops at NoLicense.
            Assert.Equal(ExitCodes.NoLicense, Program.Guarded(new[] { "renew-check", "--install-dir", NewDir(), "--force" }));
        }

        [Fact]
        public void CanRenewWithoutLicenseIsNoLicense()
        {
            Assert.Equal(ExitCodes.NoLicense, Program.Guarded(new[] { "can-renew", "--install-dir", NewDir() }));
        }

        [Fact]
        public void ReleaseOfDamagedLicenseSendsNothingAndKeepsIt()
        {
            string dir = NewDir();
            // A license.dat holding only KeyProtected is not authentic. Release returns NoLicense
            // before sending anything and leaves the file in place.
            string license = Write(dir, "license.dat", "{\"KeyProtected\":\"x\"}");
            Assert.Equal(ExitCodes.NoLicense, Program.Guarded(new[] { "release", "--install-dir", dir }));
            Assert.True(File.Exists(license));
        }
    }

    /// Requests aimed by LICENSE_PORTAL_URL at a closed port on this machine.
    public class PortalAddressTests : IDisposable
    {
        public PortalAddressTests()
        {
            // Binding to port 0 gets a free port from the system, and stopping the listener leaves
            // that port closed, so connecting to it fails at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("LICENSE_PORTAL_URL", "https://localhost:" + port);
        }

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the variable is
        /// cleared after every test here.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("LICENSE_PORTAL_URL", null); }

        static string[] Confirm(string dir)
        {
            return new[] { "confirm", "--key-file", CommandTests.Write(dir, "key", CommandTests.WellFormedKey),
                "--state", CommandTests.Write(dir, "token", "abc"), "--install-dir", dir };
        }

        [Fact]
        public void UnreachablePortalKeepsPendingConfirm()
        {
            string dir = CommandTests.NewDir();
            // An unreachable portal gives Network, and the pending file stays for a later confirm.
            Assert.Equal(ExitCodes.Network, Program.Guarded(Confirm(dir)));
            Assert.True(File.Exists(Path.Combine(dir, "license.pending")));
        }

        [Fact]
        public void PlainHttpPortalIsRefusedAndPendingRemoved()
        {
            // The constructor's address is replaced by a plain http one. confirm refuses it as
            // NotConfigured and removes the pending file.
            Environment.SetEnvironmentVariable("LICENSE_PORTAL_URL", "http://localhost:8443");
            string dir = CommandTests.NewDir();
            Assert.Equal(ExitCodes.NotConfigured, Program.Guarded(Confirm(dir)));
            Assert.False(File.Exists(Path.Combine(dir, "license.pending")));
        }

        [Fact]
        public void KeyChangeStopsOnMalformedKeyAndWhileLockedOut()
        {
            string dir = CommandTests.NewDir();
            var store = new LicenseStore(dir);
            // Whitespace normalizes to nothing, so the result is InvalidKey and no KEY_FAILS entry
            // is written.
            Assert.Equal(ExitCodes.InvalidKey, KeyChangeWindow.ChangeKey(dir, "  "));
            Assert.False(store.LoadState().ContainsKey("KEY_FAILS"));

            // Five failures 59 minutes ago is inside the one-hour gap.
            store.SaveState(new Dictionary<string, string> { { "KEY_FAILS", "5" },
                { "KEY_FAIL_AT", Program.Now().AddMinutes(-59).Ticks.ToString(CultureInfo.InvariantCulture) } });
            Assert.Equal(ExitCodes.TooManyTries, KeyChangeWindow.ChangeKey(dir, CommandTests.WellFormedKey));

            // An hour on, the key is tried again; a network failure is not a refusal and is not counted.
            store.SaveState(new Dictionary<string, string> { { "KEY_FAILS", "5" },
                { "KEY_FAIL_AT", Program.Now().AddMinutes(-61).Ticks.ToString(CultureInfo.InvariantCulture) } });
            // The lowercase key is normalized and sent, because 61 minutes is past the gap. The
            // closed port gives Network, which is not counted, so KEY_FAILS stays "5".
            Assert.Equal(ExitCodes.Network, KeyChangeWindow.ChangeKey(dir, CommandTests.WellFormedKey.ToLowerInvariant()));
            Assert.Equal("5", store.LoadState()["KEY_FAILS"]);
        }
    }
}
