/*
 * Switches the session between Reality and SSH transport, and between direct and jump-relay
 * routing, and finds an endpoint that answers over TCP. SwitchSessionTransportAsync sets the
 * session flags first. If the core is running, it then tries a live switch: it PUTs a choice to
 * three selector groups on the local Clash API and checks that the sing-box PID did not change. If
 * that fails, or the core is not running, it restarts the core instead.
 * FindReachableTransportEndpointAsync probes endpoints directly first and falls back to the jump
 * relay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when a switch was applied. It returns false if a disconnect or exit is
        /// in progress, if the Reality endpoint or SSH credentials are missing, or if the requested
        /// flags already match.
        /// </summary>
        private async Task<bool> SwitchSessionTransportAsync(bool forceReality, bool useJumpRelay, string reason, string label)
        {
            if (manualDisconnect || isExiting) return false;
            if (forceReality)
            {
                if (!HasUsableRealityEndpoint()) return false;
            }
            else if (!HasSshCredentials())
            {
                return false;
            }

            if (useJumpRelay && !JumpRelayConfigured()) return false;
            // Skipping an unchanged mode here means repeated calls do not trigger a selector
            // switch or a core restart.
            if (sessionForceRealityTransport == forceReality && sessionUseJumpRelay == useJumpRelay) return false;

            sessionForceRealityTransport = forceReality;
            sessionUseJumpRelay = useJumpRelay;
            // The per-role override ids are cleared so they do not carry over into the new
            // transport's selection.
            sessionVideoTransportOverrideId = "";
            sessionWebTransportOverrideId = "";

            bool runtimeSwitched = false;
            Exception switchFailure = null;
            // A live selector switch is only possible against a running core; otherwise the core
            // is simply started with the new session flags.
            if (await CoreIsRunningAsync())
            {
                try
                {
                    await SelectTransportOutboundsAsync(label + ": " + reason);
                    runtimeSwitched = true;
                }
                catch (Exception ex)
                {
                    switchFailure = ex;
                }

                if (switchFailure != null)
                {
                    // A user disconnect or exit that arrives during the failed switch wins, so no
                    // rebuild is attempted.
                    if (manualDisconnect || isExiting) return false;
                    // Укажем реальную причину, а не оставляем blank system error.
                    // Потом fallback через полный rebuild, но лог будет честно
                    // показывать, почему live selector path не сработал.
                    Append("WARN TRANSPORT • live selector switch не прошёл (" + DescribeException(switchFailure) + "); перестраиваем ядро как запасной вариант.");
                    // This fallback stops and restarts the core, so unlike the live path the
                    // sing-box PID can change.
                    await StopCoreAsync("transport fallback → " + label + ": " + reason + " (selector switch failed)");
                    await StartCoreAsync();
                }
            }
            else
            {
                await StartCoreAsync();
            }
            await ReportRuntimeReadinessAsync();
            // This is checked again because the awaits above can span a user disconnect or exit.
            if (manualDisconnect || isExiting) return false;
            SetConnectedPendingVerification();
            // runtimeSwitched tells the log whether the live selector path worked or the core was
            // rebuilt.
            Append(runtimeSwitched
                ? "TRANSPORT • SWITCHED • " + label + " • live selector; sing-box pid не изменился, FakeIP/TUN сохранены."
                : "TRANSPORT • SWITCHED • " + label + ".");
            return true;
        }

        private async Task SelectTransportOutboundsAsync(string reason)
        {
            // The order is video, ai, then web. A throw at any step leaves the earlier selectors
            // switched and skips the later ones, and the caller then falls back to a rebuild.
            await SelectRuntimeOutboundAsync("proxy-video", TransportLeafForRole("video"), reason);
            await SelectRuntimeOutboundAsync("proxy-ai", TransportLeafForRole("ai"), reason);
            await SelectRuntimeOutboundAsync("proxy-web", TransportLeafForRole("web"), reason);
        }

        private async Task SelectRuntimeOutboundAsync(string selector, string outbound, string reason)
        {
            // Core status is read before and after the PUT. A pid of zero or less counts as
            // unknown and skips the PID comparison below.
            PersistentCoreStatus before = await persistentCore.StatusAsync();
            if (!before.ok || !before.running)
            {
                throw new InvalidOperationException("evleVexCore не активен перед переключением " + selector + ".");
            }
            int beforePid = before.pid;

            // Task.Run keeps the blocking HttpWebRequest calls off the UI thread.
            await Task.Run(delegate
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:19090/proxies/" + Uri.EscapeDataString(selector));
                request.Method = "PUT";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                // A null Proxy stops the localhost request from being sent through any system
                // proxy.
                request.Proxy = null;
                request.Timeout = 4000;
                request.ReadWriteTimeout = 4000;
                byte[] body = Encoding.UTF8.GetBytes("{\"name\":" + Q(outbound) + "}");
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // GetResponse throws a WebException for error statuses itself. The range check
                // rejects any other non-2xx code that gets through.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    if (code < 200 || code >= 300)
                    {
                        throw new InvalidOperationException("Clash API selector вернул HTTP " + code + ".");
                    }
                }
            });

            PersistentCoreStatus after = await persistentCore.StatusAsync();
            if (!after.ok || !after.running)
            {
                throw new InvalidOperationException("evleVexCore остановлен после переключения " + selector + ".");
            }
            // Example: a pid of 1234 before and 1240 after throws, so the caller rebuilds. A pid
            // of 0 before skips the check.
            if (beforePid > 0 && after.pid > 0 && after.pid != beforePid)
            {
                throw new InvalidOperationException("Selector неожиданно сменил sing-box PID " + beforePid + " → " + after.pid + ".");
            }

            Append("ROUTE • SWITCHED • " + selector + " → " + outbound + (String.IsNullOrWhiteSpace(reason) ? "" : " • " + reason) + "; sing-box pid " + after.pid + " unchanged.");
        }

        private async Task StopCoreAsync(string reason)
        {
            Append("STOP CORE requested: " + (String.IsNullOrWhiteSpace(reason) ? "(причина не указана)" : reason));
            try
            {
                // If stopping fails, the failure is only logged, and config cleanup and the
                // disconnected state still follow.
                PersistentCoreStatus stopStatus = await persistentCore.StopAsync();
                // This is true only when the stop reply says ok and the core is still running.
                lastPersistentCoreRunning = stopStatus.ok && stopStatus.running;
                Append("Persistent core: " + stopStatus.message);
            }
            catch (Exception ex)
            {
                Append("WARN Не удалось остановить persistent core: " + ex.Message);
            }

            CleanupCoreConfig();
            SetDisconnected("Отключено");
        }

        /// <summary>
        /// Returns the first endpoint that accepts a TCP connection within timeoutMs, or null if
        /// none does.
        /// </summary>
        private async Task<TransportEndpoint> FindReachableEndpointAsync(int timeoutMs)
        {
            List<TransportEndpoint> all = EffectiveEndpoints();
            // An empty mode means auto. Any other value is matched against endpoint ids, and a
            // match is moved to the front; an unknown id leaves the order unchanged.
            string mode = String.IsNullOrWhiteSpace(settings.transportMode) ? "auto" : settings.transportMode;
            if (!String.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase))
            {
                TransportEndpoint forced = System.Linq.Enumerable.FirstOrDefault(all, delegate(TransportEndpoint x) { return String.Equals(x.id, mode, StringComparison.OrdinalIgnoreCase); });
                if (forced != null)
                {
                    all.Remove(forced);
                    all.Insert(0, forced);
                }
            }

            // Endpoints are deduplicated by server:port, ignoring case, so two entries that share
            // one address are probed once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TransportEndpoint endpoint in all)
            {
                string key = endpoint.server + ":" + endpoint.port;
                if (!seen.Add(key)) continue;
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        Task connect = client.ConnectAsync(endpoint.server, endpoint.port);
                        Task winner = await Task.WhenAny(connect, Task.Delay(timeoutMs));
                        // On a timeout the probe moves on to the next endpoint, and leaving the
                        // using block disposes the client.
                        if (winner != connect) continue;
                        await connect;
                        // The egress interface is recorded from the socket that actually
                        // connected.
                        RememberPhysicalEgressInterface(client);
                        return endpoint;
                    }
                }
                catch { }
            }
            return null;
        }

        private async Task<TransportEndpoint> FindReachableTransportEndpointAsync(int timeoutMs)
        {
            TransportEndpoint direct = await FindReachableEndpointAsync(timeoutMs);
            if (direct != null)
            {
                // A direct hit turns the jump relay off for this session.
                sessionUseJumpRelay = false;
                return direct;
            }

            if (!JumpRelayConfigured()) return null;
            bool banner = await ProbeJumpRelayBannerAsync();
            if (!banner) return null;

            // On the relay path, the first effective endpoint is used without a TCP check, and
            // Reality transport is forced.
            TransportEndpoint jumpDirect = System.Linq.Enumerable.FirstOrDefault(EffectiveEndpoints());
            if (jumpDirect == null) return null;
            sessionForceRealityTransport = true;
            sessionUseJumpRelay = true;
            Append("WARN TRANSPORT • ни один прямой endpoint не отвечает по TCP, но jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort + " жив — продолжаем через промежуточный узел.");
            return jumpDirect;
        }
    }
}
