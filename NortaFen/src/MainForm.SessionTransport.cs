/*
 * Chooses and checks the session's outbound transport. At start,
 * SelectInitialSessionTransportAsync picks a jump relay, direct SSH or REALITY/TCP by setting the
 * shared flags sessionUseJumpRelay and sessionForceRealityTransport, using ProbeSshBannerAsync
 * (directly or through ProbeJumpRelayBannerAsync) to confirm that a peer answers with an SSH
 * banner. Later, BackgroundSessionMaintenanceAsync runs the conflict scan, the web and video path
 * checks and a connectivity check, records failure labels in lastProbeFailures, and reports a
 * connected or degraded state. FallbackFromSshToRealityAsync moves a running SSH session to
 * REALITY/TCP when SSH carries no payload.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Each check has its own try, so a throwing check never skips the ones after it. stable
        /// stays true only if no check threw and VerifyConnectivityAsync returned true.
        /// </summary>
        private async Task BackgroundSessionMaintenanceAsync(int generation, string context)
        {
            bool stable = true;
            try { ScanConflictSources(settings.killConflicts); }
            catch (Exception ex) { Append("WARN КОНФЛИКТЫ • скан не выполнен: " + DescribeException(ex)); }
            try
            {
                await EnsureWebTransportAsync();
            }
            catch (Exception ex)
            {
                stable = false;
                // A label is added only if it is not already present (case-insensitive), so
                // repeated runs never duplicate entries.
                if (!lastProbeFailures.Contains("Web transport", StringComparer.OrdinalIgnoreCase)) lastProbeFailures.Add("Web transport");
                Append("WARN VERIFY • " + context + " • web path check failed: " + DescribeException(ex));
            }
            try
            {
                await EnsureVideoTransportAsync();
            }
            catch (Exception ex)
            {
                stable = false;
                if (!lastProbeFailures.Contains("YouTube", StringComparer.OrdinalIgnoreCase)) lastProbeFailures.Add("YouTube");
                Append("WARN VERIFY • " + context + " • video path check failed: " + DescribeException(ex));
            }
            try
            {
                // The await comes before && stable, so the connectivity check still runs when an
                // earlier check has already set stable to false.
                stable = await VerifyConnectivityAsync() && stable;
            }
            catch (Exception ex)
            {
                stable = false;
                // The generic label is added only when no more specific failure was recorded.
                if (lastProbeFailures.Count == 0) lastProbeFailures.Add("runtime route");
                Append("WARN VERIFY • " + context + " • runtime check failed: " + DescribeException(ex));
            }
            // If a newer connection generation began, the user disconnected, or the app is exiting
            // during the awaits, the results are dropped so a stale run cannot overwrite the
            // current state.
            if (generation != connectionGeneration || manualDisconnect || isExiting) return;
            // The state is updated and logged only while the core is still running; otherwise the
            // method ends silently.
            if (await CoreIsRunningAsync())
            {
                SetConnected(stable);
                Append(stable
                    ? "VERIFY • PASS • background service checks completed successfully."
                    : "VERIFY • DEGRADED • link stays up; one or more service checks did not pass.");
            }
        }

        /// <summary>
        /// Probes the configured relay with a 3500 ms limit. Any exception becomes false plus a
        /// warning, so callers only ever see a verdict.
        /// </summary>
        private async Task<bool> ProbeJumpRelayBannerAsync()
        {
            TransportEndpoint relay = new TransportEndpoint
            {
                server = JumpRelayServerAddress(),
                port = settings.jumpRelayPort
            };
            try
            {
                return await ProbeSshBannerAsync(relay, 3500);
            }
            catch (Exception ex)
            {
                Append("WARN TRANSPORT • jump relay probe: " + DescribeException(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns false for a null endpoint, a blank server or a port of zero or less. The connect
        /// is raced against a delay, then an identification line is written and one read of up to
        /// 512 bytes is raced the same way. The timeout applies separately to the connect and to
        /// the read, so the worst case is about twice timeoutMs.
        /// </summary>
        private async Task<bool> ProbeSshBannerAsync(TransportEndpoint endpoint, int timeoutMs)
        {
            if (endpoint == null || String.IsNullOrWhiteSpace(endpoint.server) || endpoint.port <= 0) return false;
            using (TcpClient client = new TcpClient())
            {
                Task connect = client.ConnectAsync(endpoint.server, endpoint.port);
                Task finished = await Task.WhenAny(connect, Task.Delay(timeoutMs));
                if (finished != connect) return false;
                await connect;
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] hello = Encoding.ASCII.GetBytes("SSH-2.0-evleVex_probe\r\n");
                    await stream.WriteAsync(hello, 0, hello.Length);
                    await stream.FlushAsync();
                    byte[] buffer = new byte[512];
                    Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length);
                    Task readFinished = await Task.WhenAny(read, Task.Delay(timeoutMs));
                    if (readFinished != read) return false;
                    int got = await read;
                    // A read of zero bytes means the peer closed the connection without sending
                    // anything.
                    if (got <= 0) return false;
                    string banner = Encoding.ASCII.GetString(buffer, 0, got);
                    // This is a substring test, not a prefix test, so "SSH-" anywhere in the first
                    // chunk passes.
                    return banner.IndexOf("SSH-", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
        }

        /// <summary>
        /// Decision order: keep an already chosen relay, then check credentials, then REALITY
        /// availability, then the last good transport for this network, and finally a direct SSH
        /// probe of reachable.
        /// </summary>
        private async Task SelectInitialSessionTransportAsync(TransportEndpoint reachable)
        {
            // A relay chosen earlier is kept if it still answers; otherwise the flag is cleared
            // and the direct paths are tried.
            if (sessionUseJumpRelay && JumpRelayConfigured())
            {
                if (await ProbeJumpRelayBannerAsync())
                {
                    Append("TRANSPORT • START • jump relay подтверждён; остаёмся на промежуточном узле " + settings.jumpRelayServer + ":" + settings.jumpRelayPort + ".");
                    return;
                }
                Append("WARN TRANSPORT • jump relay перестал отвечать — переходим к прямым путям.");
                sessionUseJumpRelay = false;
            }
            // Without SSH credentials, REALITY is forced and no probe runs.
            if (!HasSshCredentials())
            {
                sessionForceRealityTransport = true;
                Append("TRANSPORT • START • SSH credential отсутствует; используем REALITY.");
                return;
            }
            if (!HasUsableRealityEndpoint())
            {
                sessionForceRealityTransport = false;
                Append("TRANSPORT • START • доступен только SSH compatibility transport.");
                return;
            }
            // The relay is tried here only when the last transport that worked on the current
            // network was "jump-ssh".
            if (JumpRelayConfigured() && String.Equals(LastGoodTransportForNetwork(CurrentNetworkKey()), "jump-ssh", StringComparison.OrdinalIgnoreCase))
            {
                if (await ProbeJumpRelayBannerAsync())
                {
                    sessionUseJumpRelay = true;
                    Append("TRANSPORT • START • jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort + " отвечает; SSH пойдёт через промежуточный узел (подтверждённый payload-ом путь для этой сети).");
                    return;
                }
                Append("WARN TRANSPORT • jump relay недоступен — пробуем прямые пути.");
            }

            Append("TRANSPORT • PROBE • проверяем реальный SSH banner до запуска TUN…");
            bool sshVerdict = false;
            try { sshVerdict = await ProbeSshBannerAsync(reachable, 3500); }
            catch (Exception ex) { Append("WARN TRANSPORT • SSH probe: " + DescribeException(ex)); }
            // A timeout, a non-SSH reply or an exception all leave sshVerdict false, which forces
            // REALITY; only a banner containing "SSH-" keeps SSH.
            sessionForceRealityTransport = !sshVerdict;
            Append(sshVerdict
                ? "TRANSPORT • SELECTED • SSH отвечает на этой сети; используем проверенный compatibility path."
                : "TRANSPORT • FALLBACK • TCP endpoint доступен, но SSH handshake/banner не проходит; используем REALITY/TCP.");
        }

        private async Task<bool> FallbackFromSshToRealityAsync(string reason)
        {
            // Returns false without switching unless SSH transport is enabled and a usable REALITY
            // endpoint exists; otherwise it returns the switch's result.
            if (!SshTransportEnabled() || !HasUsableRealityEndpoint()) return false;
            Append("WARN TRANSPORT • SSH path не передаёт payload: " + reason);
            Append("TRANSPORT • FALLBACK • перезапускаем только personal core в REALITY/TCP; Gateway и DIRECT не затрагиваются.");
            return await SwitchSessionTransportAsync(true, false, reason, "REALITY/TCP");
        }

    }
}
