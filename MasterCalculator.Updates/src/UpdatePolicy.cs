/*
 * Reads the update publication. Latest asks the publication service for its newest release; the
 * release's authorization is a signed document (version, sequence, sha256, package address, issued
 * and expiry dates) that Verify checks against the product's public key. Download fetches the
 * package, checks its SHA-256 and keeps it beside the authorization; what Install recorded tells the
 * installed version and sequence. The service address is the single line of atualizacoes.url beside
 * the program or in one of the parent folders, since the updater runs from a copy under the root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MasterCalculator.Updates
{
    public static class UpdatePolicy
    {
        /// <summary>
        /// The product's public key, the same value the licence store holds; the updater's copied
        /// folder carries only this library, so the key cannot be read from the licensing library.
        /// </summary>
        const string PublicKeyXml = "<RSAKeyValue><Modulus>rpmuZWf78QdoBXfzd17vbIf1uwYxmxxFuMt09samNe/31vzgi91UHBNvKDAMi7GTdqrDgyiJPtUNhgVloIZvisnm6/7u7NFUimguLWUvzNT/2zUVsoYM/59njMOcZeEUEJjiyvCcfrd0ZHv0bW0k1BD3qhR7K0fqUdP8kemJ14nVIUIK4DlWiOibxzF5LHdyePih9Xd3H5YZtXlDDOo/7Tb4Q3HUnPl7fQUhsNCBWYdlhgvNHzWTmka/J2P6IDk8FWJ9QdrPn2Sotmw9UrpswbUaUFDBwIfICQX9zXZ54UtyAZ8jDOKJHuwE9JsRgdA+vpmNpwdRzsh4+GO4Wbx9I+ngSclXzeH48fz591j6xXS+Ftw70M1r9+N73yVI4vhqgWVt+Mh/rTLrPd8rrigATRPEqnq5NY5qQ5bUWzqGnS+m5jraiA1nxtyryCcs0nNvcDhWM8EVwIy24uY90Hy+NNzJiMwcWVuJOR9N3eFZt3i0Oa6cZUl2qea2skA1J9uJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        static string Address
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                for (int i = 0; dir != null && i < 4; i++, dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "atualizacoes.url"))) return File.ReadAllText(Path.Combine(dir.FullName, "atualizacoes.url")).Trim();
                throw new FileNotFoundException("O endereço de publicação das atualizações está ausente.");
            }
        }

        static string Fetch(string address)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) return web.DownloadString(address);
        }

        /// <summary>Asks the publication service for its newest release: "available" and "authorization".</summary>
        public static Dictionary<string, object> Latest()
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Fetch(Address));
        }

        public static string Text(Dictionary<string, object> doc, string key)
        {
            object value;
            if (!doc.TryGetValue(key, out value) || value == null) throw new InvalidDataException("Publicação inválida: falta " + key + ".");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static long Number(Dictionary<string, object> doc, string key)
        {
            return long.Parse(Text(doc, key), CultureInfo.InvariantCulture);
        }

        static DateTime Date(Dictionary<string, object> doc, string key)
        {
            return DateTime.Parse(Text(doc, key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Checks the token "base64 document.base64 signature" (RSA, SHA-256) with the given public
        /// key, or the product's when null, and with checkDates that now lies between its issue and
        /// expiry dates; returns the document.
        /// </summary>
        public static Dictionary<string, object> Verify(string token, DateTime now, bool checkDates, string publicKeyXml)
        {
            string[] parts = (token ?? "").Trim().Split('.');
            if (parts.Length != 2) throw new InvalidDataException("Autorização de atualização inválida.");
            byte[] body = Convert.FromBase64String(parts[0]);
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(publicKeyXml ?? PublicKeyXml);
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(parts[1])))
                    throw new CryptographicException("A assinatura da atualização não é válida.");
            }
            var doc = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body));
            if (checkDates && (now < Date(doc, "issued") || now >= Date(doc, "expires")))
                throw new InvalidDataException("Autorização de atualização fora da validade.");
            return doc;
        }

        /// <summary>
        /// A release is newer when its sequence passes the installed one and its version is not lower.
        /// </summary>
        public static bool Newer(Dictionary<string, object> doc, string installedVersion, long installedSequence)
        {
            return Number(doc, "sequence") > installedSequence && new Version(Text(doc, "version")) >= new Version(installedVersion);
        }

        internal static Dictionary<string, object> Installed(string root)
        {
            string file = Path.Combine(root, ".master-updates", "installed.json");
            return File.Exists(file) ? (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) : null;
        }

        public static string InstalledVersion(string root)
        {
            var installed = Installed(root);
            return installed == null ? "0.0.0.0" : Text(installed, "version");
        }

        public static long InstalledSequence(string root)
        {
            var installed = Installed(root);
            return installed == null ? 0 : Number(installed, "sequence");
        }

        internal static string Sha256(string file)
        {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Downloads the release's package into a per-user folder, refuses it when its SHA-256
        /// differs from the document's, and writes the token beside it as authorization.txt.
        /// </summary>
        public static string Download(string token, Dictionary<string, object> doc)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MasterCalculator", "Updates", "pacote-" + Number(doc, "sequence"));
            string package = Path.Combine(folder, "package.zip");
            Directory.CreateDirectory(folder);
            using (var web = new WebClient()) web.DownloadFile(new Uri(new Uri(Address), Text(doc, "package")), package);
            if (!string.Equals(Sha256(package), Text(doc, "sha256"), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(package);
                throw new InvalidDataException("O pacote baixado não confere com a publicação.");
            }
            File.WriteAllText(Path.Combine(folder, "authorization.txt"), token);
            return folder;
        }

        /// <summary>True while an updater worker holds the install mutex.</summary>
        public static bool Installing()
        {
            try
            {
                using (Mutex mutex = Mutex.OpenExisting("Global\\MasterCalculator.Update.Install"))
                {
                    bool owned = false;
                    try
                    {
                        try { owned = mutex.WaitOne(0); }
                        catch (AbandonedMutexException) { owned = true; }
                        return !owned;
                    }
                    finally { if (owned) mutex.ReleaseMutex(); }
                }
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
        }
    }
}
