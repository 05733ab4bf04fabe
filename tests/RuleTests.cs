/*
 * Tests the rules the commands depend on, without any network. Unsigned builds a LicenseFile whose
 * fields are consistent but whose signature is all zeros. That lets the store's seal check be
 * tested apart from the signature check. Further tests cover state tampering and slicing the raw
 * payload out of a portal answer. The rest cover signature and key checks, key normalization and
 * the three-of-four machine match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using TallyDues.License;
using Xunit;

namespace LicenseClient.Tests
{
    /// The rules the commands rest on.
    public class RuleTests
    {
        /// <summary>
        /// Four components and a payload nonce made by Machine.Nonce from those components and "r",
        /// so only the signature is wrong.
        /// </summary>
        static LicenseFile Unsigned()
        {
            string[] machine = { "a", "b", "c", "d" };
            return new LicenseFile {
                KeyProtected = LicenseStore.Protect(CommandTests.WellFormedKey),
                Components = machine,
                Random = "r",
                PayloadRaw = "{\"result\":\"ok\",\"valid_until\":\"2099-01-01T00:00:00Z\",\"nonce\":\"" + Machine.Nonce(machine, "r") + "\"}",
                Signature = Convert.ToBase64String(new byte[64])
            };
        }

        [Fact]
        public void SealRejectsAnEditedLicenseFile()
        {
            string dir = CommandTests.NewDir();
            var store = new LicenseStore(dir);
            // Load accepts the unsigned file, so the seal covers the stored fields and does not
            // depend on the signature.
            store.Save(Unsigned());
            Assert.NotNull(store.Load());
            string path = Path.Combine(dir, "license.dat");
            // Changing Random from "r" to "s" in the saved file makes Load return null.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"Random\":\"r\"", "\"Random\":\"s\""));
            Assert.Null(store.Load());
        }

        [Fact]
        public void EditedStateIsTamperedButMissingStateIsNot()
        {
            string dir = CommandTests.NewDir();
            var store = new LicenseStore(dir);
            // A missing state file gives an empty map and does not set StateTampered.
            Assert.Empty(store.LoadState());
            Assert.False(store.StateTampered);
            store.SaveState(new Dictionary<string, string> { { "LASTSEEN", "20240510" } });
            Assert.Equal("20240510", store.LoadState()["LASTSEEN"]);
            Assert.False(store.StateTampered);
            string path = Path.Combine(dir, "state.dat");
            // Changing a saved value on disk is detected on the next LoadState through
            // StateTampered.
            File.WriteAllText(path, File.ReadAllText(path).Replace("20240510", "20990101"));
            store.LoadState();
            Assert.True(store.StateTampered);
        }

        [Fact]
        public void BadlySignedOrIncompleteLicenseIsNotAuthentic()
        {
            // The all-zero signature fails, and so does a license with only three components.
            Assert.False(Unsigned().IsAuthentic());
            LicenseFile threeParts = Unsigned();
            threeParts.Components = new[] { "a", "b", "c" };
            Assert.False(threeParts.IsAuthentic());
        }

        [Fact]
        public void RawPayloadIsTheExactSignedSlice()
        {
            // The braces and escaped quote inside a string do not end the payload object. The
            // result keeps them, while the escaped slash comes back as a plain slash.
            string text = "{\"payload\":{\"a\":\"}\\\"{\",\"b\":{\"u\":\"x\\/y\"}},\"signature\":\"s\"}";
            Assert.Equal("{\"a\":\"}\\\"{\",\"b\":{\"u\":\"x/y\"}}", Portal.RawPayload(text));
            // A missing payload and an unbalanced one both throw PortalException with BadResponse.
            Assert.Equal(ExitCodes.BadResponse, Assert.Throws<PortalException>(() => Portal.RawPayload("{\"signature\":\"s\"}")).ExitCode);
            Assert.Equal(ExitCodes.BadResponse, Assert.Throws<PortalException>(() => Portal.RawPayload("{\"payload\":{\"a\":{}")).ExitCode);
        }

        [Fact]
        public void MalformedSignatureIsUntrusted()
        {
            // Text that is not Base64, a 10-byte signature and a 64-byte all-zero signature are
            // all untrusted.
            Assert.False(Portal.IsTrusted("{}", "not base64!"));
            Assert.False(Portal.IsTrusted("{}", Convert.ToBase64String(new byte[10])));
            Assert.False(Portal.IsTrusted("{}", Convert.ToBase64String(new byte[64])));
        }

        [Fact]
        public void Ed25519AcceptsOnlyTheSignedMessage()
        {
            // A fresh key pair each run, so the test relies on no fixed key.
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            byte[] message = { 1, 2, 3 };
            byte[] signature = new byte[64];
            ((Ed25519PrivateKeyParameters)pair.Private).Sign(Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Algorithm.Ed25519,
                null, message, 0, message.Length, signature, 0);
            byte[] publicKey = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
            Assert.True(Ed25519.Verify(publicKey, message, signature));
            // Changing the message's last byte from 3 to 4 makes the signature fail, and a 31-byte
            // key is refused by the length check.
            Assert.False(Ed25519.Verify(publicKey, new byte[] { 1, 2, 4 }, signature));
            Assert.False(Ed25519.Verify(new byte[31], message, signature));
        }

        [Fact]
        public void NormalizeKeyAcceptsOnlyEightGroupsOfHex()
        {
            // Surrounding spaces and CRLF are trimmed and lowercase hex is raised to upper case.
            Assert.Equal(CommandTests.WellFormedKey, Program.NormalizeKey(" " + CommandTests.WellFormedKey.ToLowerInvariant() + "\r\n"));
            // Seven groups, a non-hex G and null all give null.
            Assert.Null(Program.NormalizeKey("1234-5678-9ABC-DEF0-1234-5678-9ABC"));
            Assert.Null(Program.NormalizeKey("1234-5678-9ABC-DEF0-1234-5678-9ABC-DEFG"));
            Assert.Null(Program.NormalizeKey(null));
        }

        [Fact]
        public void SameMachineNeedsThreeOfFourParts()
        {
            // Matching is by value regardless of order: three shared parts out of four pass, and
            // two do not.
            Assert.True(Machine.IsSameMachine(new[] { "a", "b", "c", "d" }, new[] { "d", "c", "b", "x" }));
            Assert.False(Machine.IsSameMachine(new[] { "a", "b", "c", "d" }, new[] { "a", "b", "x", "y" }));
        }
    }
}
