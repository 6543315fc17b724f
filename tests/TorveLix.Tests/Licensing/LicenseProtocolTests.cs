/*
 * Tests the signed license format and the status and login rules built on it. Grants are signed
 * with a fresh 2048-bit RSA key, and its public PEM is the only trusted key, listed under the
 * owner key id. The tests cover URL-safe encoding, tampering, each rule Verify enforces, the
 * states reported to users, machine fingerprints, and which accounts may log in in each state.
 */
using System.Security.Cryptography;
using System.Text;
using TorveLix.Core.Licensing;
using Xunit;

namespace TorveLix.Tests.Licensing
{
    public class LicenseProtocolTests
    {
        /// <summary>
        /// One key is created for the class and used for every test in it. Trusted maps the owner
        /// key id to that key's public half, which is what Verify checks signatures against.
        /// </summary>
        private static readonly RSA Key = RSA.Create(2048);
        private static readonly Dictionary<string, string> Trusted = new() { [SharedLicenseProtocol.SpruceOwnerV1] = Key.ExportSubjectPublicKeyInfoPem() };

        /// <summary>
        /// With the defaults, the grant was issued a day ago and expires in 30 days, which Verify
        /// accepts. Tests override either date to reach the time rules.
        /// </summary>
        private static LicenseGrant Grant(DateTimeOffset? issued = null, DateTimeOffset? expires = null) => new()
        {
            CustomerId = "c1", CustomerName = "Customer", MachineCode = "SP1-AB",
            IssuedAt = issued ?? DateTimeOffset.UtcNow.AddDays(-1), ServiceExpiresAt = expires ?? DateTimeOffset.UtcNow.AddDays(30)
        };

        [Fact]
        public void EncodeDecodeRoundTripIsUnpaddedBase64Url()
        {
            // In standard Base64, 0xfb 0xff 0xfe encodes as "+//+". Seven bytes leave one byte
            // over after groups of three, which would need two '=' signs. The asserts therefore
            // prove the output uses the URL-safe alphabet without padding.
            var bytes = new byte[] { 0xfb, 0xff, 0xfe, 0x01, 0x02, 0x03, 0x04 };
            var text = LicenseProtocol.Encode(bytes);
            Assert.DoesNotContain('=', text);
            Assert.DoesNotContain('+', text);
            Assert.DoesNotContain('/', text);
            Assert.Equal(bytes, LicenseProtocol.Decode(text));
        }

        [Fact]
        public void SignThenVerifyWithTrustedKey()
        {
            var grant = Grant();
            // Verify returns the decoded grant, and it is compared with the original by record
            // value equality.
            Assert.Equal(grant, LicenseProtocol.Verify(LicenseProtocol.Sign(grant, Key), Trusted));
        }

        /// <summary>
        /// Each case breaks exactly one rule: an unknown key id, another product, a blank customer
        /// id, an empty customer name or machine code, an issue time an hour in the future, or an
        /// expiry equal to the issue time. The last case shows that expiry must be strictly later.
        /// </summary>
        public static IEnumerable<object[]> Refused()
        {
            var now = DateTimeOffset.UtcNow;
            yield return new object[] { Grant() with { KeyId = "unknown" } };
            yield return new object[] { Grant() with { Product = "Other" } };
            yield return new object[] { Grant() with { CustomerId = " " } };
            yield return new object[] { Grant() with { CustomerName = "" } };
            yield return new object[] { Grant() with { MachineCode = "" } };
            yield return new object[] { Grant(issued: now.AddHours(1)) };
            yield return new object[] { Grant(issued: now, expires: now) };
        }

        [Theory]
        [MemberData(nameof(Refused))]
        public void VerifyRefusesBadGrants(LicenseGrant grant)
        {
            Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(LicenseProtocol.Sign(grant, Key), Trusted));
        }

        [Fact]
        public void VerifyRefusesChangedPayloadOrSignature()
        {
            // A signed license is the payload and the signature, joined by a dot. Changing one
            // payload letter, flipping one signature bit, or dropping the signature each makes
            // Verify throw.
            var parts = LicenseProtocol.Sign(Grant(), Key).Split('.');
            var changed = LicenseProtocol.Encode(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(LicenseProtocol.Decode(parts[0])).Replace("Customer", "Customes")));
            Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(changed + "." + parts[1], Trusted));
            var signature = LicenseProtocol.Decode(parts[1]);
            signature[0] ^= 1;
            Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(parts[0] + "." + LicenseProtocol.Encode(signature), Trusted));
            Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(parts[0], Trusted));
        }

        [Fact]
        public void StatusStatesAndDetailOnlyForAdministrators()
        {
            var now = DateTimeOffset.UtcNow;
            // Status gives Invalid when an error is passed and Unregistered when there is neither
            // a grant nor an error. Detail carries the error text only when the administrator flag
            // is true.
            Assert.Equal("Invalid", LicenseProtocol.Status(null, "bad", true, now).State);
            Assert.Equal("bad", LicenseProtocol.Status(null, "bad", true, now).Detail);
            Assert.Null(LicenseProtocol.Status(null, "bad", false, now).Detail);
            Assert.Equal("Unregistered", LicenseProtocol.Status(null, null, false, now).State);
            var grant = Grant();
            Assert.Equal("Valid", LicenseProtocol.Status(grant, null, false, now).State);
            // At exactly ServiceExpiresAt the state is already Expired, so the expiry instant
            // itself counts as expired.
            Assert.Equal("Expired", LicenseProtocol.Status(grant, null, false, grant.ServiceExpiresAt).State);
        }

        [Fact]
        public void FingerprintIsStableAndPrefixed()
        {
            // Surrounding whitespace is trimmed before the code is derived, so " abc\n" gives the
            // same code as "abc". Inputs that differ by one character give different codes.
            Assert.StartsWith("SP1-", LicenseProtocol.Fingerprint("abc"));
            Assert.Equal(LicenseProtocol.Fingerprint("abc"), LicenseProtocol.Fingerprint(" abc\n"));
            Assert.NotEqual(LicenseProtocol.Fingerprint("abc"), LicenseProtocol.Fingerprint("abd"));
        }

        [Fact]
        public void MachineCodeReadsMachineIdFileAndRefusesEmpty()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "machine-1\n");
            // The machine code is the fingerprint of the id file's trimmed content, so the
            // trailing newline is ignored. A file holding only whitespace is refused.
            Assert.Equal(LicenseProtocol.Fingerprint("machine-1"), LicenseRuntime.GetMachineCode(new LicenseOptions { MachineIdFile = file }));
            File.WriteAllText(file, " ");
            Assert.Throws<InvalidDataException>(() => LicenseRuntime.GetMachineCode(new LicenseOptions { MachineIdFile = file }));
            File.Delete(file);
        }

        [Fact]
        public void ShippedTrustedKeysTrustNoKey()
        {
            // The shipped trusted-key set is empty, so even a correctly signed grant fails
            // verification.
            var keys = LicenseRuntime.GetTrustedKeys();
            Assert.Empty(keys);
            Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(LicenseProtocol.Sign(Grant(), Key), keys));
        }

        /// <summary>
        /// admin may log in even when the state is Invalid, and license_keeper when it is
        /// Unregistered. Other accounts log in only when the state is exactly Valid or Expired; the
        /// match is case-sensitive, so "valid" is refused.
        /// </summary>
        [Theory]
        [InlineData("admin", "Invalid", true)]
        [InlineData("license_keeper", "Unregistered", true)]
        [InlineData("user", "Valid", true)]
        [InlineData("user", "Expired", true)]
        [InlineData("user", "Unregistered", false)]
        [InlineData("user", "Invalid", false)]
        [InlineData("user", "valid", false)]
        public void LoginGate(string account, string state, bool allowed)
        {
            Assert.Equal(allowed, LicenseAccess.CanLogin(account, new LicenseStatus(state, "", false)));
        }
    }
}
