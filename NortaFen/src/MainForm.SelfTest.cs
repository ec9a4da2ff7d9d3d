/*
 * Builds parts of the diagnostic self-test report. The network self-test entry point awaits the
 * deep self-test. The network path section lists each up, non-loopback interface with MTU, IPv4
 * addresses, gateways and DNS servers, and a helper appends the tail of a captured process log
 * under a prefix while holding that log's lock.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace NortaFen
{
    internal sealed partial class MainForm
    {
        private async Task RunNetworkSelfTestAsync()
        {
            await RunDeepSelfTestAsync();
        }

        private void AppendNetworkPathSelfTest(StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("[NETWORK PATH]");
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                // A failure reading one interface becomes an error line in the report and the loop
                // continues.
                try
                {
                    var props = adapter.GetIPProperties();
                    var ipv4 = props.UnicastAddresses
                        .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(x => x.Address.ToString()).ToArray();
                    var gateways = props.GatewayAddresses
                        .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(x => x.Address.ToString()).ToArray();
                    var dns = props.DnsAddresses
                        .Where(x => x.AddressFamily == AddressFamily.InterNetwork)
                        .Select(x => x.ToString()).ToArray();
                    var ipv4Properties = props.GetIPv4Properties();
                    // A null IPv4 property set prints "?" for MTU and empty lists print "-";
                    // invariant culture keeps the number free of locale formatting.
                    report.AppendLine("NIC " + adapter.Name + " • type=" + adapter.NetworkInterfaceType
                                      + " • mtu=" + (ipv4Properties == null ? "?" : ipv4Properties.Mtu.ToString(System.Globalization.CultureInfo.InvariantCulture))
                                      + " • IPv4=" + (ipv4.Length == 0 ? "-" : string.Join(",", ipv4))
                                      + " • GW=" + (gateways.Length == 0 ? "-" : string.Join(",", gateways))
                                      + " • DNS=" + (dns.Length == 0 ? "-" : string.Join(",", dns)));
                }
                catch (Exception ex)
                {
                    report.AppendLine("NIC " + adapter.Name + ": ERROR " + ex.Message);
                }
            }
        }

        private static void AppendDiagnosticProcessTail(
            StringBuilder report,
            StringBuilder processLog,
            object processLogSync,
            string prefix,
            int maxLines)
        {
            string tail;
            // Reading under processLogSync keeps the snapshot from racing with any code appending
            // under the same lock.
            lock (processLogSync)
            {
                tail = TailLines(processLog.ToString(), maxLines);
            }
            if (string.IsNullOrWhiteSpace(tail))
            {
                report.AppendLine(prefix + ": <no diagnostic output>");
                return;
            }
            // Splitting on both CR and LF and dropping empty entries turns CRLF into one break;
            // example: "a\r\nb" with prefix P gives "P: a" and "P: b".
            foreach (var line in tail.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                report.AppendLine(prefix + ": " + line);
            }
        }
    }
}
