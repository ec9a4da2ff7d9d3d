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
            await RunSelfTestMachineryAsync(
                useCoreCommandGate: true,
                writeRecoveryArtifact: true,
                allowRuntimeRecovery: true);
        }

        /// <summary>
        /// Both lease reads happen before the target check. A missing active lease skips the whole
        /// direct section.
        /// </summary>
        private async Task AppendDirectSelfTestAsync(StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("[DIRECT]");

            var originalLease = await Task.Run(() => ReadLease(false));
            var lease = await Task.Run(() => ReadLease());
            if (lease == null)
            {
                report.AppendLine("SKIP active single-core lease is missing");
                return;
            }

            var target = (settings.domainRouting ?? "").Trim();
            // Targets containing a slash, backslash or colon are fully hidden. Plain domain
            // targets go through domain redaction.
            var displayTarget = settings.domainRoutingEnabled && target.Length != 0
                ? (target.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                    ? "<redacted>"
                    : RedactDiagnosticDomains(target))
                : "<domain-routing-off>";
            report.AppendLine("TARGET " + displayTarget
                              + " • core=" + lease.serverHost + ":" + lease.serverPort);
            // A core endpoint given as a raw IP is not used as a direct test target.
            if (IPAddress.TryParse(lease.serverHost ?? "", out _))
            {
                report.AppendLine("SKIP raw IP core endpoint is not a public direct target");
                return;
            }

            var result = await Task.Run(() => RunDirect(
                lease,
                "dns,tcp,udp,throughput",
                DirectSidecarMode.Isolated));
            // The loop waits out the socket-close grace period in chunks no longer than the renew
            // interval. For example, with grace 5000 and renew 2000 it sleeps 2000, 2000, then
            // 1000.
            var holdUntil = DateTime.UtcNow.AddMilliseconds(
                DirectCoordinator.SocketCloseGraceMilliseconds);
            while (DateTime.UtcNow < holdUntil)
            {
                var remaining = (int)Math.Max(
                    0,
                    Math.Min(DirectCoordinator.RenewIntervalMilliseconds,
                        (holdUntil - DateTime.UtcNow).TotalMilliseconds));
                if (remaining == 0)
                {
                    break;
                }
                await Task.Delay(remaining);
            }
            DirectLease finalizedLease;
            // A kept lease is reported only by a 12-character hash prefix. Otherwise the lease is
            // revoked and re-read, falling back to the run's lease if the read returns null.
            if (settings.directSelfTestKeepBackendLease)
            {
                finalizedLease = result.Lease;
                report.AppendLine("BACKEND lease retained for 72-hour test group "
                                  + "sha256:"
                                  + HashAssetReference(finalizedLease.id).Substring(0, 12));
            }
            else
            {
                await Task.Run(() => RevokeDirectLease(result.Lease));
                finalizedLease = await Task.Run(() => ReadDirectLease())
                                ?? result.Lease;
            }
            var outcome = result.Outcome;
            report.AppendLine("DOORBELL status=" + outcome.DoorbellStatus
                              + " ip=" + (outcome.DoorbellIp ?? "-")
                              + " http=" + outcome.DoorbellHttp
                              + " • два raw-проба x132 бьют в случайный закрытый TCP-порт "
                              + FreeDirectPortProbe.DoorbellPort
                              + "; SYN получает TCP RST (<"
                              + DirectStream.DoorbellLimitMilliseconds
                              + " мс), после входа в Free счётчик отсутствует");
            report.AppendLine("STREAM port=" + outcome.StreamPort
                              + " reused=" + (outcome.StreamReused ? "yes" : "no")
                              + (outcome.RateLimited ? " • rate-limited" : ""));
            report.AppendLine("DNS lookups=" + outcome.DnsLookups
                              + " DoH=" + outcome.DnsHttpSuccesses
                              + "/" + DirectStream.MaxDnsHttpLookups
                              + " TCP/80=" + outcome.PlainTcpSuccesses
                              + "/" + DirectStream.MaxPlainTcpConnections
                              + " TCP/443=" + outcome.TcpSuccesses
                              + "/" + DirectStream.MaxTcpConnections
                              + " UDP=" + outcome.UdpSuccesses
                              + "/" + (settings.directSelfTestKeepBackendLease
                                  ? DirectStream.MaxUdpConnectHoldings
                                  : DirectStream.MaxUdpConnections)
                              + (settings.directSelfTestKeepBackendLease
                                  ? " + VPS-лимит сессий"
                                  : ""));
            report.AppendLine("PATH " + outcome.PathStatus + " • " + outcome.PathSummary);
            report.AppendLine("ENDPOINT " + outcome.EndpointSummary);
            if (outcome.Connectivity.Count > 0)
            {
                report.AppendLine("CONNECT maxLoss=" + outcome.MaxObservedLossPercent
                                  + "% maxJitter=" + outcome.MaxObservedJitterMilliseconds
                                  + "ms • отдельные probes: DNS, TCP/80, TCP/443, UDP, loss/RTT/jitter");
            }
            report.AppendLine("RECOVERY egressClosed="
                              + (outcome.EgressTrafficClosed ? "yes" : "no")
                              + " globalProxy=" + outcome.GlobalProxyAddress
                              + " directFlowAttempted=" + (outcome.DirectFlowAttempted ? "yes" : "no")
                              + " globalProxyFallback=actual_state_only");
            report.AppendLine("STREAM USER my.ip=" + outcome.UserIp
                              + " nirsoft=" + outcome.UserNirsoftHttp
                              + (outcome.UserNirsoftHttp == 200 ? " OK" : " WARN")
                              + " whoer=" + outcome.UserWhoerHttp
                              + (outcome.UserWhoerHttp == 200 ? " OK" : " WARN")
                              + " browserscan=" + outcome.UserBrowserScanHttp
                              + (outcome.UserBrowserScanHttp == 200 ? " OK" : " WARN"));
            // TCP, TCP/80 and DNS print SKIP with their detail when no results exist. UDP always
            // prints its outcome.
            if (outcome.Tcp.Length > 0)
#pragma warning disable CS0618
                report.AppendLine("TCP " + Outcome(outcome.Tcp) + " detail=" + outcome.TcpDetail);
#pragma warning restore CS0618
            else
                report.AppendLine("TCP SKIP " + outcome.TcpDetail);
            if (outcome.PlainTcp.Length > 0)
                report.AppendLine("TCP80 " + Outcome(outcome.PlainTcp) + " detail=" + outcome.PlainTcpDetail);
            else
                report.AppendLine("TCP80 SKIP " + outcome.PlainTcpDetail);
            if (outcome.Dns.Length > 0)
                report.AppendLine("DNS " + Outcome(outcome.Dns) + " detail=" + outcome.DnsDetail);
            else
                report.AppendLine("DNS SKIP " + outcome.DnsDetail);
            report.AppendLine("UDP " + Outcome(outcome.Udp) + " detail=" + outcome.UdpDetail);
            if (settings.directSelfTestKeepBackendLease)
            {
                AppendWebSummary(report, outcome.Web);
                AppendThroughputSummary(report, outcome.Throughput);
                report.AppendLine("SESSION retained id=" + finalizedLease.id
                                  + " reused=" + (finalizedLease.reused ? "yes" : "no")
                                  + " udpHeader=" + (finalizedLease.reused
                                      ? "-"
                                      : (finalizedLease.udpStream ? "yes" : "no")));
            }
            else
            {
                report.AppendLine("SESSION closed id=" + finalizedLease.id
                                  + " reused=" + (finalizedLease.reused ? "yes" : "no")
                                  + " udpHeader=" + (finalizedLease.reused
                                      ? "-"
                                      : (finalizedLease.udpStream ? "yes" : "no")));
            }
        }

        private void AppendNetworkPathSelfTest(StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("[NETWORK PATH]");
            // Only adapters that are up and not loopback are listed. Each adapter has its own try
            // block, so one failing property read does not end the section.
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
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
                    // GetIPv4Properties can return null for adapters without IPv4, which is shown
                    // as "?".
                    var ipv4Properties = props.GetIPv4Properties();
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
            // The tail is copied under the log's lock, because process output handlers may append
            // to it concurrently.
            lock (processLogSync)
            {
                tail = TailLines(processLog.ToString(), maxLines);
            }
            if (string.IsNullOrWhiteSpace(tail))
            {
                report.AppendLine(prefix + ": <no diagnostic output>");
                return;
            }
            // Splitting on both CR and LF with empty entries removed prints each line once,
            // whether the output used CRLF or LF.
            foreach (var line in tail.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                report.AppendLine(prefix + ": " + line);
            }
        }
    }
}
