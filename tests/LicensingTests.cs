/*
 * Tests the licensing library. It covers querying the online licence service, signing and
 * verifying licence tickets with RSA keys, and the client store that imports signed tickets and
 * reports status. CodecTests makes the key pair once per run and shares it with ClientStoreTests.
 * That store lives in a fresh temporary folder that is removed after each test, and a fixed UTC
 * time lets expiry and clock-skew limits be checked to the tick and the minute.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using MasterCalculator.Licensing;
using MeldeZa;
using Xunit;

namespace MasterCalculator.Tests
{
    public class OnlineClientTests
    {
        /// <summary>
        /// Writes the service address into licencas.url in the test's base folder. Tests run one at
        /// a time, so each write holds until the next one.
        /// </summary>
        internal static void Address(string url) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licencas.url"), url); }

        [Fact]
        public void RunningServiceRefusalIsShown()
        {
            int port;
            using (var service = Stubs.Start("servico-licencas.py", out port))
            {
                Address("http://127.0.0.1:" + port + "/");
                try
                {
                    // The service refuses this machine's device, so the status is invalid and
                    // names the device code.
                    var status = ClientStore.Production.Status(DateTime.UtcNow);
                    Assert.False(status.Valid);
                    Assert.Equal("Licença não liberada para este PC: o dispositivo " + Codec.MachineDevice() + " não tem licença ativa neste serviço.", status.Message);
                }
                finally { service.Kill(); }
            }
        }

        [Fact]
        public void StoppedServiceGivesReadableMessage()
        {
            // Nothing listens on a free port, so the query fails with the readable prefix.
            Address("http://127.0.0.1:" + Stubs.FreePort() + "/");
            var status = OnlineClient.Status(DateTime.UtcNow);
            Assert.False(status.Valid);
            Assert.StartsWith("Não foi possível consultar o serviço de licenças: ", status.Message);
        }
    }

    public class CodecTests
    {
        /// <summary>
        /// A 3072-bit key pair made once per run; the XML includes the private parameters needed
        /// for signing.
        /// </summary>
        internal static readonly string Key = new RSACryptoServiceProvider(3072).ToXmlString(true);
        internal static readonly string PublicKey = Codec.Rsa(Key).ToXmlString(false);
        internal const string Device = "0123456789ABCDEF0123456789ABCDEF";

        /// <summary>
        /// Keeps plan and expiry consistent. No expiry gives a lifetime plan with ExpiresUtc 0;
        /// otherwise it gives a one-year plan with the expiry's ticks.
        /// </summary>
        internal static LicenseTicket Ticket(long revision, DateTime issued, DateTime? expires, bool active = true, string modules = ModuleAccess.All)
        {
            return new LicenseTicket { Device = Device, Id = Guid.NewGuid().ToString("D"), Customer = "Cliente", Plan = expires == null ? "Vitalícia" : "1 ano",
                Modules = modules, Revision = revision, IssuedUtc = issued.Ticks, ExpiresUtc = expires == null ? 0 : expires.Value.Ticks, Active = active };
        }

        [Fact]
        public void DeviceCodesNormalizeAndRejectWrongLength()
        {
            // Normalizing trims spaces, drops the DR prefix and the dashes, and upper-cases the
            // hex into 32 characters. DisplayDevice restores DR and four groups of eight.
            Assert.Equal(Device, Codec.NormalizeDevice(" dr-01234567-89abcdef-01234567-89ABCDEF "));
            Assert.Equal("DR-01234567-89ABCDEF-01234567-89ABCDEF", Codec.DisplayDevice(Device));
            Assert.Throws<InvalidDataException>(() => Codec.NormalizeDevice("DR-0123"));
            // G is not a hex digit, so a string of the right length is still refused.
            Assert.Throws<InvalidDataException>(() => Codec.NormalizeDevice(Device.Replace('A', 'G')));
        }

        [Fact]
        public void SignedTicketVerifiesAndTamperingIsRefused()
        {
            string envelope = Codec.Sign(Ticket(1, new DateTime(2026, 1, 1), null), Key);
            Assert.Equal("Cliente", Codec.Verify(envelope, PublicKey).Customer);
            // The envelope splits into three lines, the second being the base64 payload. Flipping
            // its last bit must break verification.
            string[] parts = envelope.TrimEnd('\n').Split('\n');
            byte[] payload = Convert.FromBase64String(parts[1]); payload[payload.Length - 1] ^= 1;
            Assert.Throws<CryptographicException>(() => Codec.Verify(parts[0] + "\n" + Convert.ToBase64String(payload) + "\n" + parts[2], PublicKey));
            Assert.Throws<CryptographicException>(() => Codec.Verify(envelope, new RSACryptoServiceProvider(3072).ToXmlString(false)));
            // An unknown header is refused as bad data, not as a cryptographic failure.
            Assert.Throws<InvalidDataException>(() => Codec.Verify("MCLIC9\na\nb", PublicKey));
        }

        [Fact]
        public void InconsistentTicketsAreNotSigned()
        {
            // A lifetime plan that also carries an expiry date is inconsistent.
            var lifetimeWithDate = Ticket(1, new DateTime(2026, 1, 1), new DateTime(2027, 1, 1)); lifetimeWithDate.Plan = "Vitalícia";
            Assert.Throws<InvalidDataException>(() => Codec.Sign(lifetimeWithDate, Key));
            Assert.Throws<InvalidDataException>(() => Codec.Sign(Ticket(0, new DateTime(2026, 1, 1), null), Key));
            Assert.Throws<InvalidDataException>(() => Codec.Sign(Ticket(1, new DateTime(2026, 1, 1), new DateTime(2025, 1, 1)), Key));
        }
    }

    public class ClientStoreTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "mc-loja-" + Guid.NewGuid().ToString("N"));
        readonly ClientStore store;
        static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each test gets its own store, bound to the test device and public key and protected for
        /// the current user.
        /// </summary>
        public ClientStoreTests() { store = new ClientStore(root, CodecTests.Device, CodecTests.PublicKey, DataProtectionScope.CurrentUser); }
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        static string Sign(LicenseTicket ticket) { return Codec.Sign(ticket, CodecTests.Key); }

        [Fact]
        public void ImportedLicenseIsActiveUntilExclusiveExpiry()
        {
            Assert.Equal("Este PC ainda não foi ativado.", store.Status(Now).Message);
            var expires = Now.AddDays(30);
            store.Import(Sign(CodecTests.Ticket(1, Now, expires)), Now, false);
            Assert.True(store.Status(Now).Valid);
            // Expiry is exclusive: one tick before it the licence is active, and at it the licence
            // has expired.
            Assert.StartsWith("Licença ativa até ", store.Status(expires.AddTicks(-1)).Message);
            Assert.StartsWith("Licença expirada em ", store.Status(expires).Message);
            // A check made 6 minutes before issue counts as a wrong clock, while 4 minutes before
            // is still accepted.
            Assert.Equal("Confira a data e a hora do Windows para validar a licença.", store.Status(Now.AddMinutes(-6)).Message);
            Assert.True(store.Status(Now.AddMinutes(-4)).Valid);
        }

        [Fact]
        public void ImportRejectsOtherDeviceFutureExpiredAndOlderRevision()
        {
            var other = CodecTests.Ticket(1, Now, null); other.Device = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
            Assert.Equal("Esta licença pertence a outro computador.", Assert.Throws<InvalidDataException>(() => store.Import(Sign(other), Now, false)).Message);
            // A ticket issued 6 minutes in the future is refused.
            Assert.Throws<InvalidDataException>(() => store.Import(Sign(CodecTests.Ticket(1, Now.AddMinutes(6), null)), Now, false));
            Assert.Equal("O arquivo de ativação já expirou.", Assert.Throws<InvalidDataException>(() => store.Import(Sign(CodecTests.Ticket(1, Now.AddDays(-2), Now.AddDays(-1))), Now, false)).Message);
            string second = Sign(CodecTests.Ticket(2, Now, null));
            store.Import(second, Now, false);
            // Importing the same signed envelope again is accepted. A newly signed ticket with the
            // same revision 2, or an older revision 1, is refused.
            store.Import(second, Now, false);
            Assert.Throws<InvalidDataException>(() => store.Import(Sign(CodecTests.Ticket(2, Now, null)), Now, false));
            Assert.Throws<InvalidDataException>(() => store.Import(Sign(CodecTests.Ticket(1, Now, null)), Now, false));
            Assert.Equal("Licença vitalícia ativa", store.Status(Now).Message);
        }

        [Fact]
        public void DisabledLicenseAndMissingModuleAreInvalid()
        {
            store.Import(Sign(CodecTests.Ticket(1, Now, null, modules: ModuleAccess.Calculator)), Now, false);
            Assert.True(store.Status(Now, ModuleAccess.Calculator).Valid);
            // A licence for the calculator alone leaves the editor locked.
            Assert.StartsWith("Sua licença não libera este módulo: ", store.Status(Now, ModuleAccess.Editor).Message);
            store.Import(Sign(CodecTests.Ticket(2, Now, null, active: false)), Now, false);
            // A later revision marked inactive replaces the earlier one and disables the licence.
            Assert.Equal("Licença desativada pelo emissor.", store.Status(Now).Message);
        }
    }
}
