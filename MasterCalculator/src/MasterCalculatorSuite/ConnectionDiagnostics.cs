/*
 * The connection test of the diagnostics page, reported in the hub's language: whether this PC has
 * a network, whether the licence service's host (from licencas.url beside the program) resolves,
 * and whether a connection to it opens. Nothing on the PC is changed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace MasterCalculatorSuite {
    internal static class ConnectionDiagnostics {
        internal static string Run(string language) {
            Func<string, string, string, string> t = (pt, en, es) => language == "en" ? en : language == "es" ? es : pt;
            StringBuilder report = new StringBuilder();
            report.AppendLine(t("Diagnóstico de conexão", "Connection diagnostics", "Diagnóstico de conexión") + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            try {
                report.AppendLine(t("Rede: ", "Network: ", "Red: ") + (NetworkInterface.GetIsNetworkAvailable() ? t("disponível", "available", "disponible") : t("indisponível", "unavailable", "no disponible")));
                Uri service = new Uri(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licencas.url")).Trim());
                report.AppendLine(t("Serviço de licenças: ", "Licence service: ", "Servicio de licencias: ") + service.Host + ":" + service.Port);
                IPAddress[] addresses = Dns.GetHostAddresses(service.Host);
                report.AppendLine(t("Endereço: ", "Address: ", "Dirección: ") + string.Join(", ", Array.ConvertAll(addresses, a => a.ToString())));
                using (TcpClient client = new TcpClient()) {
                    if (!client.ConnectAsync(addresses[0], service.Port).Wait(5000)) throw new TimeoutException(t("Tempo esgotado.", "Timed out.", "Tiempo agotado."));
                }
                report.AppendLine(t("Conexão: OK", "Connection: OK", "Conexión: OK"));
            } catch (Exception error) {
                Exception cause = error is AggregateException && error.InnerException != null ? error.InnerException : error;
                report.AppendLine(t("Conexão: falhou — ", "Connection: failed — ", "Conexión: falló — ") + cause.Message);
            }
            return report.ToString();
        }
    }
}
