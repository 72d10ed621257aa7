/*
 * Licenses here are signed, bound to one PC, stored and checked. Codec.Sign packs a LicenseTicket
 * into a binary payload, signs it with RSA and SHA-256, and wraps it in a three-line text
 * envelope; Codec.Verify reverses that, checking format, sizes, signature, product tag and field
 * rules. ClientStore.Import checks an envelope against this PC's device code and clock, can lock
 * down the storage folder's ACL, and then, under a machine-wide mutex, writes DPAPI-protected JSON
 * state that refuses older revisions. ClientStore.Status reads that state back, verifies it again
 * and judges the active flag, clock and expiry; its module overload adds the ModuleAccess bit
 * test. LicenseGate.Ensure connects this to the UI, explaining a module gap or running the
 * activation executable and then checking again.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MasterCalculator.Licensing
{
    /// <summary>
    /// Holds the fields covered by the signature; Sign and Verify write and read them in one fixed
    /// order.
    /// </summary>
    public sealed class LicenseTicket
    {
        /// <summary>
        /// ValidateFields requires Device to be an already normalized 32-hex code, Id a "D"-format
        /// GUID and Plan one of five plan labels.
        /// </summary>
        public string Device, Id, Customer, Plan;
        public string Modules = ModuleAccess.All;
        /// <summary>
        /// IssuedUtc and ExpiresUtc are UTC DateTime ticks. ExpiresUtc 0 means lifetime, and
        /// ValidateFields requires it exactly when Plan is "Vitalícia". Revision must be positive
        /// and is compared on import.
        /// </summary>
        public long Revision, IssuedUtc, ExpiresUtc;
        public bool Active;
        public string ModulesText {
            get { return ModuleAccess.Label(Modules); }
        }
        public string ExpiryText
        {
            get
            {
                // ExpiresUtc is an exclusive bound, because Status treats now >= ExpiresUtc as
                // expired. One tick is removed before converting so the shown date is the last
                // valid day: an expiry at local midnight opening 11/03 displays 10/03.
                if (ExpiresUtc != 0) return Calendar.Brazil(new DateTime(ExpiresUtc, DateTimeKind.Utc).AddTicks(-1)).ToString("dd/MM/yyyy");
                return "Vitalícia";
            }
        }
    }

    /// <summary>
    /// Maps module names to a 3-bit mask: 1 calculator, 2 editor, 4 checksum.
    /// </summary>
    public static class ModuleAccess
    {
        /// <summary>
        /// "both" is the legacy name and has the same mask as "all"; combined names join their
        /// members with '+'.
        /// </summary>
        public const string Both = "both", All = "all", Calculator = "calculadora", Editor = "editor", Checksum = "checksum",
            CalculatorEditor = "calculadora+editor", CalculatorChecksum = "calculadora+checksum", EditorChecksum = "editor+checksum";

        public static int Mask(string value)
        {
            // Exact, case-sensitive match. Any other string, including null or "", gives 0, which
            // Valid treats as invalid.
            switch (value)
            {
                case Calculator: return 1;
                case Editor: return 2;
                case Checksum: return 4;
                case CalculatorEditor: return 3;
                case CalculatorChecksum: return 5;
                case EditorChecksum: return 6;
                case All: case Both: return 7;
                default: return 0;
            }
        }

        public static bool Valid(string value) { return Mask(value) != 0; }
        /// <summary>
        /// Only single modules count here, so Allows rejects a request for "all" or a combined
        /// name.
        /// </summary>
        public static bool IsModule(string value) { return value == Calculator || value == Editor || value == Checksum; }

        public static string Selection(bool calculator, bool editor, bool checksum)
        {
            // Example: calculator and checksum checked gives 1|4 = 5, which returns
            // CalculatorChecksum.
            int mask = (calculator ? 1 : 0) | (editor ? 2 : 0) | (checksum ? 4 : 0);
            switch (mask)
            {
                case 1: return Calculator;
                case 2: return Editor;
                case 3: return CalculatorEditor;
                case 4: return Checksum;
                case 5: return CalculatorChecksum;
                case 6: return EditorChecksum;
                case 7: return All;
                // Nothing selected gives "", whose mask is 0, so Valid rejects it.
                default: return "";
            }
        }

        /// <summary>
        /// Used for older envelope formats. Each legacy grant gains checksum: calculator becomes
        /// calculator+checksum, editor becomes editor+checksum, both becomes all. Any other value
        /// throws, and that makes Verify reject the license.
        /// </summary>
        public static string UpgradeLegacy(string value)
        {
            if (value == Both) return All;
            if (value == Calculator) return CalculatorChecksum;
            if (value == Editor) return EditorChecksum;
            throw new InvalidDataException("Permissões da licença antiga inválidas.");
        }

        public static string Label(string value)
        {
            int mask = Mask(value);
            // A zero mask returns a prompt text instead of an empty label.
            if (mask == 0) return "Marque pelo menos uma ferramenta";
            // Parts are added in bit order, so mask 3 gives "Calculadora + Editor".
            var parts = new System.Collections.Generic.List<string>();
            if ((mask & 1) != 0) parts.Add("Calculadora");
            if ((mask & 2) != 0) parts.Add("Editor");
            if ((mask & 4) != 0) parts.Add("Cheksum");
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// A null or empty module lets any valid module set pass. Otherwise the module must be a
        /// single one with its bit set in the ticket: ticket "editor+checksum" (6) with module
        /// "editor" (2) gives 6&amp;2=2 and is allowed, while "calculadora" (1) gives 0 and is
        /// denied.
        /// </summary>
        public static bool Allows(LicenseTicket ticket, string module)
        {
            return ticket != null && Valid(ticket.Modules) && (string.IsNullOrEmpty(module) || IsModule(module) && (Mask(ticket.Modules) & Mask(module)) != 0);
        }
    }

    /// <summary>
    /// Every helper looks up the Windows zone "E. South America Standard Time" on each call, so
    /// FindSystemTimeZoneById throws if that zone is absent.
    /// </summary>
    public static class Calendar
    {
        public static DateTime Brazil(DateTime utc)
        {
            // SpecifyKind makes the input count as UTC whatever its Kind, because
            // ConvertTimeFromUtc rejects a Local kind.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time"));
        }
        public static long EndOfDay(DateTime date)
        {
            // Only the date part is used. The result is the UTC ticks of the following local
            // midnight, which fits an exclusive ExpiresUtc: 10/03 yields the instant of 11/03
            // 00:00 in that zone.
            var day = date.Date;
            // Unspecified kind lets ConvertTimeToUtc interpret the value in the given zone instead
            // of rejecting a mismatched Kind.
            DateTime next = DateTime.SpecifyKind(day.AddDays(1), DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(next, TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time")).Ticks;
        }
        /// <summary>
        /// Plan labels must match the list in ValidateFields; an unknown label throws instead of
        /// guessing a date.
        /// </summary>
        public static DateTime PlanDate(string plan, DateTime today, DateTime custom)
        {
            if (plan == "1 ano") return today.AddYears(1);
            if (plan == "6 meses") return today.AddMonths(6);
            if (plan == "3 meses") return today.AddMonths(3);
            if (plan == "Data personalizada") return custom.Date;
            // The lifetime plan is marked with MaxValue here, whereas ValidateFields requires a
            // lifetime ticket to carry ExpiresUtc 0.
            if (plan == "Vitalícia") return DateTime.MaxValue;
            throw new InvalidDataException("Plano desconhecido.");
        }
    }

    public static class Codec
    {
        /// <summary>
        /// The product tag opens every payload and is hashed into the device code, so changing it
        /// invalidates existing licenses and device codes.
        /// </summary>
        public const string Product = "MasterCalculator.License/1";
        public static string NormalizeDevice(string code)
        {
            // Null becomes "". After uppercasing, an optional "DR-" prefix, dashes, spaces and
            // line breaks are dropped, and the rest must be exactly 32 hex digits.
            string value = (code ?? "").Trim().ToUpperInvariant();
            if (value.StartsWith("DR-")) value = value.Substring(3);
            value = value.Replace("-", "").Replace(" ", "").Replace("\r", "").Replace("\n", "");
            if (value.Length != 32 || value.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("O código do PC precisa ter os 32 caracteres fornecidos pelo MasterCalculator.");
            return value;
        }
        public static string DisplayDevice(string code)
        {
            var value = NormalizeDevice(code);
            // Produces "DR-" plus four groups of eight, a form that NormalizeDevice accepts back.
            return "DR-" + string.Join("-", Enumerable.Range(0, 4).Select(i => value.Substring(i * 8, 8)).ToArray());
        }
        public static string MachineDevice()
        {
            // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same
            // MachineGuid value as a 64-bit one.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
            {
                string raw = key == null ? "" : Convert.ToString(key.GetValue("MachineGuid"));
                Guid id;
                // A missing key, a missing value, unparsable text or an empty GUID all throw
                // instead of producing a device code.
                if (!Guid.TryParse(raw, out id) || id == Guid.Empty) throw new InvalidOperationException("Não foi possível identificar esta instalação do Windows.");
                // The device code is the SHA-256 of the product tag, a colon and the canonical "D"
                // form of the GUID, written as uppercase hex and cut to 32 characters (16 bytes).
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Product + ":" + id.ToString("D")))).Replace("-", "").Substring(0, 32);
            }
        }
        /// <summary>
        /// The key is loaded into an ephemeral container that is not persisted, so importing it
        /// leaves nothing in the key store. The caller owns the returned object and must dispose
        /// it; on failure it is disposed here and the exception rethrown.
        /// </summary>
        public static RSACryptoServiceProvider Rsa(string xml)
        {
            // 24 = PROV_RSA_AES.
            var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey });
            rsa.PersistKeyInCsp = false;
            // A key of at least 3072 bits gives 384-byte signatures, which matches the length
            // check in Verify.
            try { rsa.FromXmlString(xml); if (rsa.KeySize < 3072) throw new CryptographicException("Chave de emissão inválida."); return rsa; }
            catch { rsa.Dispose(); throw; }
        }
        public static string Sign(LicenseTicket ticket, string privateXml)
        {
            // An invalid ticket is rejected before anything is signed.
            ValidateFields(ticket);
            byte[] payload;
            using (var ms = new MemoryStream()) {
                // leaveOpen keeps ms usable for ToArray after the writer is disposed, and that
                // disposal flushes it. Each string is written length-prefixed, so Verify must read
                // the same types in the same order.
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) {
                    w.Write(Product); w.Write(ticket.Device); w.Write(ticket.Id); w.Write(ticket.Customer); w.Write(ticket.Plan);
                    w.Write(ticket.Revision); w.Write(ticket.IssuedUtc); w.Write(ticket.ExpiresUtc); w.Write(ticket.Active);
                    // Module section tag, then the module name; "both" is written as "all" so new
                    // envelopes never carry the legacy name.
                    w.Write("MasterCalculator.Modules/3"); w.Write(ticket.Modules == ModuleAccess.Both ? ModuleAccess.All : ticket.Modules);
                }
                payload = ms.ToArray();
            }
            using (var rsa = Rsa(privateXml)) {
                var oid = CryptoConfig.MapNameToOID("SHA256");
                // The envelope is header "MCLIC3", the base64 payload and the base64 PKCS#1 v1.5
                // SHA-256 signature, each ending in a newline.
                return "MCLIC3\n" + Convert.ToBase64String(payload) + "\n" + Convert.ToBase64String(rsa.SignData(payload, oid)) + "\n";
            }
        }
        public static LicenseTicket Verify(string envelope, string publicXml)
        {
            // The length cap bounds base64 decoding before any cryptographic work; every failure
            // throws instead of returning null.
            if (envelope == null || envelope.Length > 16000) throw new InvalidDataException("Arquivo de licença inválido ou muito grande.");
            // CR is removed and trailing newlines are trimmed, so CRLF files and files without a
            // final newline still split into exactly three lines.
            string content = envelope.Replace("\r", "").TrimEnd('\n');
            var parts = content.Split('\n');
            if (parts.Length != 3 || (parts[0] != "MCLIC1" && parts[0] != "MCLIC2" && parts[0] != "MCLIC3")) throw new InvalidDataException("Este arquivo não é uma licença MasterCalculator.");
            // Invalid base64 throws FormatException here.
            byte[] payload = Convert.FromBase64String(parts[1]), sig = Convert.FromBase64String(parts[2]);
            // 384 bytes is the size of a 3072-bit RSA signature; payloads are capped at 4096
            // bytes.
            if (payload.Length > 4096 || sig.Length != 384) throw new InvalidDataException("Estrutura da licença inválida.");
            // The signature is checked before parsing, so the reader below only sees signed bytes.
            using (var rsa = Rsa(publicXml)) if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new CryptographicException("A assinatura da licença não é válida.");
            var t = new LicenseTicket();
            using (var ms = new MemoryStream(payload)) using (var r = new BinaryReader(ms, Encoding.UTF8)) {
                // The reads mirror Sign's writes: product tag, four strings, three longs and a
                // bool.
                if (r.ReadString() != Product) throw new InvalidDataException("Licença de outro produto.");
                t.Device = r.ReadString(); t.Id = r.ReadString(); t.Customer = r.ReadString(); t.Plan = r.ReadString();
                t.Revision = r.ReadInt64(); t.IssuedUtc = r.ReadInt64(); t.ExpiresUtc = r.ReadInt64(); t.Active = r.ReadBoolean();
                // MCLIC3 carries a module tag and a current name, taken as is. MCLIC2 carries a
                // legacy name, and MCLIC1 has none and is read as "both"; legacy names are widened
                // by UpgradeLegacy.
                if (parts[0] == "MCLIC3") { if (r.ReadString() != "MasterCalculator.Modules/3") throw new InvalidDataException("Versão de permissões inválida."); t.Modules = r.ReadString(); }
                else t.Modules = ModuleAccess.UpgradeLegacy(parts[0] == "MCLIC2" ? r.ReadString() : ModuleAccess.Both);
                // Leftover bytes are rejected, so the payload must match the layout exactly.
                if (ms.Position != ms.Length) throw new InvalidDataException("Conteúdo adicional na licença.");
            }
            // The same field rules that Sign enforced are applied to the parsed ticket.
            ValidateFields(t); return t;
        }
        private static void ValidateFields(LicenseTicket ticket)
        {
            // The device must already be normalized, so a code with lowercase letters or dashes
            // fails here. The customer must be non-null, at most 120 characters and free of
            // control characters.
            if (!ModuleAccess.Valid(ticket.Modules) || ticket.Device != NormalizeDevice(ticket.Device) || ticket.Customer == null || ticket.Customer.Length > 120 || ticket.Customer.Any(char.IsControl) ||
                !new[] { "Vitalícia", "1 ano", "6 meses", "3 meses", "Data personalizada" }.Contains(ticket.Plan)) throw new InvalidDataException("Dados da licença inválidos.");
            // Revision must be positive and IssuedUtc not before the lower bound. ExpiresUtc must
            // be non-negative, and an active ticket with an expiry must expire after issue;
            // inactive tickets skip that ordering rule.
            Guid id; if (!Guid.TryParseExact(ticket.Id, "D", out id) || ticket.Revision <= 0 || ticket.IssuedUtc < new DateTime(2020,1,1).Ticks || ticket.IssuedUtc > DateTime.MaxValue.Ticks || ticket.ExpiresUtc < 0 || ticket.ExpiresUtc > DateTime.MaxValue.Ticks || (ticket.Active && ticket.ExpiresUtc != 0 && ticket.ExpiresUtc <= ticket.IssuedUtc) || (ticket.Plan == "Vitalícia") != (ticket.ExpiresUtc == 0)) throw new InvalidDataException("Datas ou identificação da licença inválidas.");
        }
    }

    /// <summary>
    /// Helpers for atomic writes, DPAPI protection with fixed entropy, JSON and bounded reads.
    /// </summary>
    public static class Files
    {
        public static void AtomicText(string path, string text) { Atomic(path, Encoding.UTF8.GetBytes(text)); }
        public static void Atomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The temp file sits next to the target so the swap stays on one volume; CreateNew
            // refuses to reuse an existing name.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // Flush(true) forces the bytes to disk before the swap, so the target is never
                // replaced by a partly written file.
                using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
                // File.Replace needs an existing destination, so a first write uses File.Move; no
                // backup is kept.
                if (File.Exists(path)) File.Replace(temp, path, null, false); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Protected data can only be unprotected with the same entropy, so changing this string
        /// makes existing state and clock files unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MasterCalculator.SignedLicenses.State.1");
        /// <summary>
        /// LocalMachine scope lets any account on the PC decrypt, while CurrentUser ties the data
        /// to one user profile.
        /// </summary>
        public static byte[] Protect(byte[] bytes, DataProtectionScope scope) { return ProtectedData.Protect(bytes, Entropy, scope); }
        public static byte[] Unprotect(byte[] bytes, DataProtectionScope scope) { return ProtectedData.Unprotect(bytes, Entropy, scope); }
        public static byte[] Json<T>(T value)
        {
            using (var ms = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value); return ms.ToArray(); }
        }
        public static T Parse<T>(byte[] value)
        {
            using (var ms = new MemoryStream(value)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
        /// <summary>
        /// The size limit is checked before allocating. The loop covers short reads, and a file
        /// that shrinks meanwhile throws EndOfStreamException.
        /// </summary>
        public static byte[] Read(string path, int limit)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (f.Length > limit) throw new InvalidDataException("Arquivo muito grande.");
                byte[] bytes = new byte[(int)f.Length]; int offset = 0, read;
                while (offset < bytes.Length && (read = f.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                if (offset != bytes.Length) throw new EndOfStreamException();
                return bytes;
            }
        }
    }

/// <summary>
/// Persisted record: the signed envelope, its revision and the latest UTC tick seen at import. Read
/// cross-checks the revision against the signed one.
/// </summary>
[DataContract] internal sealed class ClientState { [DataMember] public string Envelope; [DataMember] public long Revision, LastSeenUtc; }
    /// <summary>
    /// An invalid result carries a message; Ticket is set whenever an envelope verified.
    /// </summary>
    public sealed class LicenseStatus { public bool Valid; public string Message; public LicenseTicket Ticket; }

    public sealed class ClientStore
    {
        /// <summary>
        /// device is normalized in the constructor, so a malformed device code fails when the store
        /// is built.
        /// </summary>
        private readonly string root, device, publicXml; private readonly DataProtectionScope scope;
        private readonly bool userClock;
        public ClientStore(string root, string device, string publicXml, DataProtectionScope scope) : this(root, device, publicXml, scope, false) { }
        public ClientStore(string root, string device, string publicXml, DataProtectionScope scope, bool userClock)
        {
            this.root = root; this.device = Codec.NormalizeDevice(device); this.publicXml = publicXml; this.scope = scope; this.userClock = userClock;
        }
        private string StatePath { get { return Path.Combine(root, "licenca.dat"); } }
        /// <summary>
        /// A new store is built on each access, reading MachineGuid again. It uses common
        /// application data, LocalMachine scope and userClock true.
        /// </summary>
        public static ClientStore Production
        {
            get { return new ClientStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MasterCalculator", "Licenciamento"), Codec.MachineDevice(), PublicKeyXml, DataProtectionScope.LocalMachine, true); }
        }
        /// <summary>
        /// Public half of the issuing key; every envelope is verified against it, and Rsa requires
        /// it to be at least 3072 bits.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>rpmuZWf78QdoBXfzd17vbIf1uwYxmxxFuMt09samNe/31vzgi91UHBNvKDAMi7GTdqrDgyiJPtUNhgVloIZvisnm6/7u7NFUimguLWUvzNT/2zUVsoYM/59njMOcZeEUEJjiyvCcfrd0ZHv0bW0k1BD3qhR7K0fqUdP8kemJ14nVIUIK4DlWiOibxzF5LHdyePih9Xd3H5YZtXlDDOo/7Tb4Q3HUnPl7fQUhsNCBWYdlhgvNHzWTmka/J2P6IDk8FWJ9QdrPn2Sotmw9UrpswbUaUFDBwIfICQX9zXZ54UtyAZ8jDOKJHuwE9JsRgdA+vpmNpwdRzsh4+GO4Wbx9I+ngSclXzeH48fz591j6xXS+Ftw70M1r9+N73yVI4vhqgWVt+Mh/rTLrPd8rrigATRPEqnq5NY5qQ5bUWzqGnS+m5jraiA1nxtyryCcs0nNvcDhWM8EVwIy24uY90Hy+NNzJiMwcWVuJOR9N3eFZt3i0Oa6cZUl2qea2skA1J9uJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static bool Administrator { get { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); } }
        /// <summary>
        /// Returns null only when the file is missing; a bad file, signature or device mismatch
        /// throws.
        /// </summary>
        private ClientState Read()
        {
            if (!File.Exists(StatePath)) return null;
            // The file is read with a 64000-byte cap, unprotected with the store's scope and
            // parsed as JSON.
            var state = Files.Parse<ClientState>(Files.Unprotect(Files.Read(StatePath, 64000), scope));
            if (state == null || state.Envelope == null || state.LastSeenUtc < 0 || state.LastSeenUtc > DateTime.MaxValue.Ticks) throw new InvalidDataException("Estado de licença inválido.");
            // Always verify the signed envelope and match it against the stored revision and this PC.
            var ticket = Codec.Verify(state.Envelope, publicXml);
            // Rejects a stored revision that disagrees with the signed one, and a license for
            // another device, such as a state file copied from another PC.
            if (ticket.Revision != state.Revision || ticket.Device != device) throw new InvalidDataException("Estado de licença não corresponde ao PC.");
            return state;
        }
        /// <summary>
        /// Exceptions become an invalid status with the message appended, so callers get a result
        /// instead of an exception.
        /// </summary>
        public LicenseStatus Status(DateTime now)
        {
            // With userClock set, the result is whatever MeldeZa.OnlineClient.Status returns
            // for now.
            if (userClock) return MeldeZa.OnlineClient.Status(now);
            try {
                // A missing state file means the PC is not activated, and the status carries no
                // ticket.
                var state = Read(); if (state == null) return new LicenseStatus { Message = "Este PC ainda não foi ativado." };
                var ticket = Codec.Verify(state.Envelope, publicXml);
                // An inactive ticket is reported as disabled by the issuer and keeps the ticket
                // attached.
                if (!ticket.Active) return new LicenseStatus { Message = "Licença desativada pelo emissor.", Ticket = ticket };
                // Clock check: now may be at most five minutes behind the later of the last import
                // time and the issue time. With LastSeenUtc 10:00, now 09:54 fails (09:59 < 10:00)
                // and 09:56 passes.
                if (now.Ticks + TimeSpan.FromMinutes(5).Ticks < Math.Max(state.LastSeenUtc, ticket.IssuedUtc)) return new LicenseStatus { Message = "Confira a data e a hora do Windows para validar a licença.", Ticket = ticket };
                // Expiry is exclusive: now equal to ExpiresUtc already counts as expired.
                if (ticket.ExpiresUtc != 0 && now.Ticks >= ticket.ExpiresUtc) return new LicenseStatus { Message = "Licença expirada em " + ticket.ExpiryText + ".", Ticket = ticket };
                if (userClock) CheckUserClock(now);
                return new LicenseStatus { Valid = true, Message = ticket.ExpiresUtc == 0 ? "Licença vitalícia ativa" : "Licença ativa até " + ticket.ExpiryText, Ticket = ticket };
            } catch (Exception ex) { return new LicenseStatus { Message = "Não foi possível validar a licença: " + ex.Message }; }
        }
        /// <summary>
        /// Only narrows a valid status; an invalid one is returned unchanged. When a module is
        /// missing, Ticket is kept so callers can show what the license does unlock.
        /// </summary>
        public LicenseStatus Status(DateTime now, string module)
        {
            var status = Status(now);
            if (status.Valid && !ModuleAccess.Allows(status.Ticket, module)) return new LicenseStatus { Ticket = status.Ticket, Message = "Sua licença não libera este módulo: " + ModuleAccess.Label(module) + "." };
            return status;
        }
        private void CheckUserClock(DateTime now)
        {
            // The file is kept per user and per device, and protected with CurrentUser scope.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MasterCalculator", "relogio-" + device + ".dat");
            if (File.Exists(path))
            {
                byte[] raw = Files.Unprotect(Files.Read(path, 4096), DataProtectionScope.CurrentUser);
                // The content must be one 8-byte Int64, and a stored tick more than five minutes
                // ahead of now is read as the clock going back.
                if (raw.Length != 8 || BitConverter.ToInt64(raw, 0) > now.Ticks + TimeSpan.FromMinutes(5).Ticks) throw new InvalidDataException("O relógio do Windows voltou no tempo. Corrija a data e a hora.");
            }
            // Records now after each passing check and replaces the earlier value atomically.
            Files.Atomic(path, Files.Protect(BitConverter.GetBytes(now.Ticks), DataProtectionScope.CurrentUser));
        }
        /// <summary>
        /// Checks run as signature, device, issue time, expiry, optional folder lockdown, then a
        /// serialized write; each failure throws.
        /// </summary>
        public LicenseTicket Import(string envelope, DateTime now, bool secureMachineDirectory)
        {
            // Stores with userClock, such as Production, refuse imports.
            if (userClock) throw new InvalidOperationException("Esta versao de teste usa aprovacao online.");
            var ticket = Codec.Verify(envelope, publicXml);
            if (ticket.Device != device) throw new InvalidDataException("Esta licença pertence a outro computador.");
            // Tolerates an issuer clock up to five minutes ahead of this PC.
            if (ticket.IssuedUtc > now.AddMinutes(5).Ticks) throw new InvalidDataException("A emissão está no futuro. Confira o relógio deste PC e o do emissor.");
            // Inactive tickets skip the expiry test, so a disabling license can still be imported
            // after its expiry.
            if (ticket.Active && ticket.ExpiresUtc != 0 && now.Ticks >= ticket.ExpiresUtc) throw new InvalidDataException("O arquivo de ativação já expirou.");
            if (secureMachineDirectory)
            {
                if (!Administrator) throw new UnauthorizedAccessException("Importe a licença com permissão de administrador.");
                // Walks root and every ancestor; any existing folder that is a reparse point
                // aborts, so the ACL is never applied through a redirected path.
                for (var d = new DirectoryInfo(root); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Pasta de licenças inválida.");
                Directory.CreateDirectory(root);
                // The new ACL blocks inheritance from the parent, copies no inherited rules, and
                // makes Administrators the owner.
                var acl = new DirectorySecurity(); acl.SetAccessRuleProtection(true,false); acl.SetOwner(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,null));
                var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                // SYSTEM and Administrators get full control, inherited by subfolders and files.
                foreach (var sid in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid }) acl.AddAccessRule(new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid,null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                // Standard users may read the license state but must not be able to rewrite it.
                acl.AddAccessRule(new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid,null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
                // Replaces the folder's ACL; files created inside afterwards inherit these rules.
                Directory.SetAccessControl(root, acl);
            }
            else Directory.CreateDirectory(root);
            // The Global\ name makes the mutex machine-wide, so imports from different sessions
            // cannot interleave the read, compare and write below.
            using (var mutex = new Mutex(false, @"Global\MasterCalculator.License.Import"))
            {
                // Waits up to five seconds. An abandoned mutex counts as acquired because its
                // previous owner has ended, and a timeout throws IOException; the mutex is
                // released only when owned.
                bool owns = false; try { try { owns = mutex.WaitOne(5000); } catch (AbandonedMutexException) { owns = true; } if (!owns) throw new IOException("Outra importação está em andamento.");
                // With stored revision 4, revision 3 is rejected, revision 4 only as the identical
                // envelope, and revision 5 accepted. A corrupt existing state makes Read throw,
                // which blocks the import.
                var old = Read(); if (old != null && (ticket.Revision < old.Revision || (ticket.Revision == old.Revision && envelope != old.Envelope))) throw new InvalidDataException("Este arquivo é anterior à última alteração de licença deste PC.");
                // LastSeenUtc never moves back; Status uses it to detect a rolled-back clock.
                var state = new ClientState { Envelope = envelope, Revision = ticket.Revision, LastSeenUtc = old == null ? now.Ticks : Math.Max(now.Ticks, old.LastSeenUtc) };
                // The state goes to JSON, is protected with the store's scope, then swapped in
                // atomically.
                Files.Atomic(StatePath, Files.Protect(Files.Json(state), scope));
                return ticket;
                } finally { if (owns) mutex.ReleaseMutex(); }
            }
        }
    }
}
namespace MasterCalculator.Licensing
{
    /// <summary>
    /// Checks the production store and, when no license is valid, starts the activation tool.
    /// </summary>
    public static class LicenseGate
    {
        public static bool Ensure()
        {
            // A null module accepts any valid license.
            return Ensure(null);
        }

        public static bool Ensure(string module)
        {
            // A license that allows the module returns true at once. A valid license without it
            // shows the licensed tools and returns false. Otherwise the base folder and up to
            // three parents are searched for the activation executable; if none is found, or
            // anything throws, a message box is shown and false returned.
            try { if (ClientStore.Production.Status(DateTime.UtcNow, module).Valid) return true; var current = ClientStore.Production.Status(DateTime.UtcNow); if (current.Valid) { MessageBox.Show("Esta licença libera " + current.Ticket.ModulesText + ". Solicite ao emissor a liberação de " + ModuleAccess.Label(module) + ".", "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; } var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); for (int i = 0; dir != null && i < 4; i++, dir = dir.Parent) {
                    string client = Path.Combine(dir.FullName, "MasterCalculator.Licenca.exe");
                    if (!File.Exists(client)) continue;
                    // Starts the tool through the shell in its own folder and blocks until it
                    // exits.
                    using (var process = Process.Start(new ProcessStartInfo(client) { UseShellExecute = true, WorkingDirectory = dir.FullName })) process.WaitForExit();
                    // Only the first executable found is run, and its outcome is judged by
                    // checking the store again.
                    return ClientStore.Production.Status(DateTime.UtcNow, module).Valid;
                } MessageBox.Show("O componente de ativação está ausente. Reinstale o MasterCalculator.", "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; } catch (Exception ex) { MessageBox.Show("Não foi possível conferir a licença.\n" + ex.Message, "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
        }
    }
}
