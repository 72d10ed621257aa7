/*
 * Asks the licence service about this PC. The device code goes in the query; an approval comes
 * back as a signed MCLIC3 envelope, which is judged by the existing store code (signature with the
 * product's public key, device, active flag, clock and expiry) in a per-user online store. A
 * refusal or any failure becomes an invalid LicenseStatus with a readable message. The service
 * address is the single line of licencas.url beside the program.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MasterCalculator.Licensing;

namespace MeldeZa
{
    public static class OnlineClient
    {
        /// <summary>
        /// UTC instant until which the last online approval holds; MinValue until one is received.
        /// </summary>
        public static DateTime CurrentDeadline { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// This PC's device code in the "DR-" display form that the issuer asks for.
        /// </summary>
        public static string DeviceSerial
        {
            get { return Codec.DisplayDevice(Codec.MachineDevice()); }
        }

        public static LicenseStatus Status(DateTime now)
        {
            try
            {
                string device = Codec.MachineDevice();
                string address = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licencas.url")).Trim();
                string answer;
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    try { answer = web.DownloadString(address + "?dispositivo=" + Uri.EscapeDataString(device)); }
                    catch (WebException ex) when (ex.Response is HttpWebResponse)
                    {
                        // The service answers a refusal with an error status and its reason as text.
                        using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                            return new LicenseStatus { Message = "Licença não liberada para este PC: " + reader.ReadToEnd().Trim() };
                    }
                }
                var store = new ClientStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MasterCalculator", "Online"),
                    device, ClientStore.PublicKeyXml, DataProtectionScope.CurrentUser);
                store.Import(answer, now, false);
                LicenseStatus status = store.Status(now);
                if (status.Valid) CurrentDeadline = status.Ticket.ExpiresUtc == 0 ? DateTime.MaxValue : new DateTime(status.Ticket.ExpiresUtc, DateTimeKind.Utc);
                return status;
            }
            catch (Exception ex) { return new LicenseStatus { Message = "Não foi possível consultar o serviço de licenças: " + ex.Message }; }
        }
    }
}
