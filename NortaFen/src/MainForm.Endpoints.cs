/*
 * Decides which outbound each traffic class uses and probes transport endpoints for reachability.
 * Endpoint lists come from EffectiveEndpoints, and OrderedEndpoints ranks them by role so that
 * role-based picks and the TCP probes try the preferred role first.
 * SelectVideoPrimaryOutboundsAsync takes one of four branches (SSH transport, jump relay, direct
 * fallback or Reality endpoints) and applies its choice through SelectRuntimeOutboundAsync. A
 * successful probe records the local source interface in physicalEgressInterface, and
 * DetectPhysicalEgressInterface returns that value before trying a UDP-route guess. The remaining
 * helpers rebuild the transport combo, collect IPv4 /32 exclusions, normalize CIDR text and
 * summarize default routes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;

namespace NortaFen
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// With SSH transport on, the role is ignored and only the jump relay matters: "ssh-jump"
        /// when the session uses it and it is configured, otherwise "ssh-direct".
        /// </summary>
        private string TransportLeafForRole(string role)
        {
            if (SshTransportEnabled())
            {
                return sessionUseJumpRelay && JumpRelayConfigured() ? "ssh-jump" : "ssh-direct";
            }
            // Otherwise the best-ranked endpoint for the role decides through
            // TransportLeafForEndpoint; with an empty endpoint list the same jump/direct rule
            // applies.
            var first = OrderedEndpoints(role).FirstOrDefault();
            return first != null ? TransportLeafForEndpoint(first.id) : sessionUseJumpRelay && JumpRelayConfigured() ? "ssh-jump" : "ssh-direct";
        }

        /// <summary>
        /// Each branch below ends with its own pair of SelectRuntimeOutboundAsync calls and
        /// returns, so exactly one branch applies per call.
        /// </summary>
        private async Task SelectVideoPrimaryOutboundsAsync(string reason)
        {
            if (SshTransportEnabled())
            {
                // Videoconference QUIC/HTTP3 traffic is a separate product requirement from
                // ordinary TCP applications. Without the user's explicit per-site decision the
                // normal ssh-* selector remains responsible for video, whose final behavior then
                // follows whether the user has enabled the persistent jump relay.
                var desiredVideoId = sessionVideoTransportOverrideId ?? "";
                // The override applies only with a loaded profile and an endpoint whose id matches
                // case-insensitively; a blank or unknown id falls through to the jump/direct
                // choice.
                if (!string.IsNullOrWhiteSpace(desiredVideoId) && profile != null && EffectiveEndpoints().Any(x => x != null && string.Equals(x.id, desiredVideoId, StringComparison.OrdinalIgnoreCase)))
                {
                    // Both video selectors get the same per-endpoint tag, built as "ssh-" plus the
                    // override id, so an id of x yields "ssh-x".
                    await SelectRuntimeOutboundAsync("ssh-video-direct", "ssh-" + desiredVideoId, Reason(reason) + " • видеоконференции выполняются через выбранный Reality-ключ: " + desiredVideoId);
                    await SelectRuntimeOutboundAsync("ssh-video", "ssh-" + desiredVideoId, Reason(reason) + " • видеоконференции выполняются через выбранный Reality-ключ: " + desiredVideoId);
                    return;
                }
                string videoTag = sessionUseJumpRelay && JumpRelayConfigured() ? "ssh-jump" : "ssh-direct";
                // Both selectors receive the identical tag; only their log wording differs.
                await SelectRuntimeOutboundAsync("ssh-video-direct", videoTag, Reason(reason) + (videoTag == "ssh-jump" ? " • видеоконференции выполняются через jump relay" : " • видеоконференции выполняются напрямую"));
                await SelectRuntimeOutboundAsync("ssh-video", videoTag, Reason(reason) + (videoTag == "ssh-jump" ? " • видеоконференции выполняются через jump relay" : " • видеоконференции выполняются по отдельному упрощённому маршруту"));
                return;
            }
            // Outside SSH mode, an active jump session sends both Reality selectors to "direct"
            // without looking at any endpoint.
            if (sessionUseJumpRelay)
            {
                await SelectRuntimeOutboundAsync("reality-primary", "direct", Reason(reason) + " • джамп");
                await SelectRuntimeOutboundAsync("reality-video", "direct", Reason(reason) + " • видеоконференции выполняются напрямую, но тоже в джамп-режиме");
                return;
            }
            // When no endpoint passes HasUsableRealityEndpoint, both selectors are pointed at
            // "direct".
            if (!HasUsableRealityEndpoint())
            {
                await SelectRuntimeOutboundAsync("reality-primary", "direct", Reason(reason) + " • профиль не из коммерческого JSON, осталось только прямое подключение");
                await SelectRuntimeOutboundAsync("reality-video", "direct", Reason(reason) + " • видео в прямом режиме");
                return;
            }

            // The video target is the session override when set, otherwise the saved mode. If that
            // id names no endpoint, as with "auto" and no override when no endpoint carries that
            // id, the method only logs and leaves both selectors unchanged.
            string desired = sessionVideoTransportOverrideId ?? settings.transportMode ?? "";
            List<TransportEndpoint> ordered = EffectiveEndpoints();
            TransportEndpoint selected = ordered.FirstOrDefault(x => x != null && string.Equals(x.id, desired, StringComparison.OrdinalIgnoreCase));
            if (selected == null)
            {
                Append("TRANSPORTS • не найден выбранный endpoint.");
                return;
            }

            // Ordinary traffic stays on the endpoint the user selected; only the video selector
            // follows the override.
            TransportEndpoint primary = ordered.FirstOrDefault(x => x != null && string.Equals(x.id, settings.transportMode, StringComparison.OrdinalIgnoreCase)) ?? selected;
            // The video selector uses the raw tag of the override target, while the primary
            // selector below may use a different endpoint.
            string tag = RawTransportTag(selected.id);
            string mode = string.IsNullOrWhiteSpace(settings.transportMode) ? "auto" : settings.transportMode;
            // Any non-empty mode other than "auto", compared case-insensitively, counts as a
            // manual choice.
            bool manual = !string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase);
            string manualReason = manual ? " • транспорт выбран вручную" : " • транспорт выбран вручную или автоматически";
            // The note about a separate video key appears only when the override is set and names
            // a different endpoint than the one selected, which then keeps the primary selector.
            string videoReason = sessionVideoTransportOverrideId != null && !string.Equals(sessionVideoTransportOverrideId, primary.id, StringComparison.OrdinalIgnoreCase)
                ? " • онлайн-встречи через отдельный видеоключ"
                : " • онлайн-встречи через выбранный ключ";

            // With an override naming a different endpoint, primary and video now point at two
            // different raw tags.
            await SelectRuntimeOutboundAsync("reality-primary", RawTransportTag(primary.id), Reason(reason) + manualReason + " • обычный трафик автоматически перейдёт на другой ключ, если этот перестанет отвечать");
            await SelectRuntimeOutboundAsync("reality-video", tag, Reason(reason) + videoReason);
            // The note about Web/AI traffic being forced through the chosen key is logged only in
            // manual mode.
            if (manual)
            {
                Append("TRANSPORTS • Web/AI принудительно идут через " + primary.name + ". При проблемах с сетью/DPI/провайдером PAC переводит им трафик напрямую, а остальное возвращается в браузер.");
            }
        }

        /// <summary>
        /// One complete endpoint is enough: it needs a server, a positive port, a server name, a
        /// public key and a short id, plus a non-blank profile uuid. Other endpoints may be
        /// incomplete.
        /// </summary>
        private bool HasUsableRealityEndpoint()
        {
            return profile != null &&
                !string.IsNullOrWhiteSpace(profile.uuid) &&
                EffectiveEndpoints().Any(endpoint => endpoint != null &&
                    !string.IsNullOrWhiteSpace(endpoint.server) &&
                    endpoint.port > 0 &&
                    !string.IsNullOrWhiteSpace(endpoint.serverName) &&
                    !string.IsNullOrWhiteSpace(endpoint.publicKey) &&
                    !string.IsNullOrWhiteSpace(endpoint.shortId));
        }

        /// <summary>
        /// The id passes through SafeTag before the "raw-" prefix, so the result matches whatever
        /// form SafeTag produces for outbound tags.
        /// </summary>
        private static string RawTransportTag(string endpointId)
        {
            return "raw-" + SafeTag(endpointId);
        }

        /// <summary>
        /// Endpoints are ranked by how close their role is to the preferred one, then ordered by id
        /// case-insensitively. For "video" the order is video 0, web 1, ai 2, others 3. A null role
        /// is treated as an empty string.
        /// </summary>
        private List<TransportEndpoint> OrderedEndpoints(string preferredRole)
        {
            Func<TransportEndpoint, int> rank = endpoint =>
            {
                var role = (endpoint.role ?? "").ToLowerInvariant();
                var desired = (preferredRole ?? "").ToLowerInvariant();
                if (role == desired) return 0;
                if (desired == "video") return role == "web" ? 1 : role == "ai" ? 2 : 3;
                if (desired == "ai") return role == "web" ? 1 : role == "video" ? 2 : 3;
                if (desired == "web") return role == "ai" ? 1 : role == "video" ? 2 : 3;
                // Any other preference, such as "auto" or an endpoint id, puts an exact role match
                // first, then web, then all the rest at rank 2 sorted by id.
                return role == "web" ? 1 : 2;
            };
            return EffectiveEndpoints()
                .OrderBy(rank)
                .ThenBy(x => x.id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Auto mode shows the fixed role mapping, or the video override id when one is set. A
        /// manual mode shows the endpoint's name and id, or the automatic label if that id is no
        /// longer in the list. The jump suffix is appended in every case while JumpRelayActive is
        /// true.
        /// </summary>
        private string TransportModeLabel()
        {
            string jumpSuffix = JumpRelayActive() ? " • через jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort : "";
            string mode = string.IsNullOrWhiteSpace(settings.transportMode) ? "auto" : settings.transportMode;
            if (string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(sessionVideoTransportOverrideId))
                {
                    return "Автоматически (Video→Rutube, AI→VK, Web→Yandex)" + jumpSuffix;
                }
                return "Автоматически (Video→" + sessionVideoTransportOverrideId + " payload-fallback, AI→VK, Web→Yandex)" + jumpSuffix;
            }
            TransportEndpoint endpoint = EffectiveEndpoints().FirstOrDefault(x => string.Equals(x.id, mode, StringComparison.OrdinalIgnoreCase));
            return (endpoint == null ? "Автоматически" : endpoint.name + " [" + endpoint.id + "]") + jumpSuffix;
        }

        /// <summary>
        /// The private key enters only through Sha256Hex, and endpoints appear as
        /// id:server:port:serverName in EffectiveEndpoints order. Changing any of these fields, or
        /// the order of the endpoints, changes the string.
        /// </summary>
        private string ProfileIdentity()
        {
            return profile.name + "|" + profile.sshUser + "|" + Sha256Hex(profile.sshPrivateKey) + "|" +
                string.Join("|", EffectiveEndpoints().Select(x => x.id + ":" + x.server + ":" + x.port + ":" + x.serverName));
        }
        /// <summary>
        /// The preferred role passed in is the transport mode, which holds "auto" or an endpoint
        /// id. Unless that value equals a role name, the default ranking applies and web endpoints
        /// are tried first.
        /// </summary>
        private async Task<TransportEndpoint> FindReachableEndpointByRoleAsync(int timeoutMs)
        {
            foreach (TransportEndpoint endpoint in OrderedEndpoints(settings.transportMode))
            {
                using (TcpClient tcp = new TcpClient())
                {
                    try
                    {
                        Task task = tcp.ConnectAsync(endpoint.server, endpoint.port);
                        // Each connect races a timer. On timeout the loop moves on and the pending
                        // connect is abandoned when the using block disposes the client. DNS
                        // failures and refusals are swallowed, and the next endpoint is tried.
                        Task done = await Task.WhenAny(task, Task.Delay(timeoutMs));
                        if (done == task && tcp.Connected)
                        {
                            RememberPhysicalEgressInterface(tcp);
                            return endpoint;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Each failed candidate costs up to timeoutMs plus this pause. For example, 4
                // endpoints at 1500 ms take about 4 × 1620 = 6480 ms before null is returned.
                await Task.Delay(120);
            }
            return null;
        }
        /// <summary>
        /// Uses the same ordering, timeout race and pause as FindReachableEndpointByRoleAsync,
        /// returning the first endpoint whose TCP handshake completes, or null.
        /// </summary>
        private async Task<TransportEndpoint> FindReachableEndpointForConnectAsync(int timeoutMs)
        {
            foreach (TransportEndpoint endpoint in OrderedEndpoints(settings.transportMode))
            {
                using (TcpClient tcp = new TcpClient())
                {
                    try
                    {
                        Task task = tcp.ConnectAsync(endpoint.server, endpoint.port);
                        Task done = await Task.WhenAny(task, Task.Delay(timeoutMs));
                        if (done == task && tcp.Connected)
                        {
                            RememberPhysicalEgressInterface(tcp);
                            return endpoint;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Controlled pause between candidates: often the first server resets, stalls, or is
                // blocked for one provider. A fresh endpoint/handshake may succeed immediately.
                await Task.Delay(120);
            }
            return null;
        }

        private void RememberPhysicalEgressInterface(TcpClient tcp)
        {
            // Use the local source address of the real TCP connection to find the physical outbound interface.
            try
            {
                // The local endpoint of a connected socket holds the source address the OS chose
                // for that route. A non-IP endpoint yields null and leaves the stored interface
                // untouched.
                IPEndPoint source = tcp.Client.LocalEndPoint as IPEndPoint;
                if (source == null) return;
                string ifaceName = FindInterfaceName(source.Address);
                if (!string.IsNullOrWhiteSpace(ifaceName))
                {
                    // lastLoggedEgress is updated even when the log level is not debug. After
                    // switching to debug, the line appears only once the interface/address pair
                    // changes.
                    physicalEgressInterface = ifaceName;
                    string signature = ifaceName + "|" + source.Address;
                    if (!string.Equals(lastLoggedEgress, signature, StringComparison.OrdinalIgnoreCase))
                    {
                        lastLoggedEgress = signature;
                        if (string.Equals(settings.logLevel, "debug", StringComparison.OrdinalIgnoreCase))
                            Append("DIRECT • Обычный интернет идёт напрямую через " + ifaceName + " (" + source.Address + ").");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first interface that is up, neither loopback nor tunnel, and owns exactly
        /// this unicast address. Skipping tunnels keeps a TUN adapter's own address from matching.
        /// A null address, no match or any enumeration error gives "".
        /// </summary>
        private static string FindInterfaceName(IPAddress address)
        {
            if (address == null) return "";
            try
            {
                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface.OperationalStatus != OperationalStatus.Up) continue;
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    foreach (UnicastIPAddressInformation unicast in iface.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Equals(unicast.Address)) return iface.Name ?? "";
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        private string DetectPhysicalEgressInterface()
        {
            // Fallback only. It is not authoritative for TUN mode because the default route may
            // already point to evleVex next reconnect after an interrupted run.
            if (!string.IsNullOrWhiteSpace(physicalEgressInterface)) return physicalEgressInterface;
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends no packet; it only makes the OS pick a route
                    // and source address toward that destination.
                    socket.Connect(new IPEndPoint(IPAddress.Parse("1.1.1.1"), 53));
                    var local = socket.LocalEndPoint as IPEndPoint;
                    // If the source address belongs to a skipped tunnel interface, the stored
                    // value becomes "", so the next call runs this probe again.
                    if (local != null) physicalEgressInterface = FindInterfaceName(local.Address);
                }
            }
            catch
            {
            }
            return physicalEgressInterface ?? "";
        }

        private void RefreshMasqOptions()
        {
            // The flag is raised for the whole rebuild and cleared in finally, including the early
            // return for a missing profile.
            buildingSettingsUi = true;
            try
            {
                masqCombo.Items.Clear();
                // transportOptionIds stays index-aligned with the combo items, so SelectedIndex i
                // maps to the id at position i.
                transportOptionIds.Clear();
                if (profile == null)
                {
                    // Without a profile, the single placeholder maps to "auto" so the lists stay
                    // aligned.
                    masqCombo.Items.Add("— профиль не загружен —");
                    transportOptionIds.Add("auto");
                    masqCombo.SelectedIndex = 0;
                    return;
                }

                masqCombo.Items.Add("Автоматически — Video→Rutube, AI→VK, Web→Yandex");
                transportOptionIds.Add("auto");
                foreach (TransportEndpoint endpoint in EffectiveEndpoints())
                {
                    masqCombo.Items.Add(endpoint.name + " [" + endpoint.id + "] — " + endpoint.serverName);
                    transportOptionIds.Add(endpoint.id);
                }

                string target = string.IsNullOrWhiteSpace(settings.transportMode) ? "auto" : settings.transportMode;
                int idx = transportOptionIds.FindIndex(x => string.Equals(x, target, StringComparison.OrdinalIgnoreCase));
                // A saved mode that is no longer listed falls back to index 0.
                masqCombo.SelectedIndex = idx >= 0 ? idx : 0;
                // Writing back replaces a stale id with "auto" and also adopts the endpoint id's
                // own casing.
                settings.transportMode = transportOptionIds[masqCombo.SelectedIndex];
            }
            finally
            {
                buildingSettingsUi = false;
            }
        }
        /// <summary>
        /// Only IPv4 addresses become /32 entries, and duplicates are skipped case-insensitively.
        /// An IP literal is added without a DNS query. A hostname is resolved with the blocking
        /// Dns.GetHostAddresses, and any error is swallowed, keeping whatever was already added.
        /// </summary>
        private static void AddResolvedExclusion(List<string> exclude, string hostOrIp)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hostOrIp)) return;
                IPAddress literal;
                if (IPAddress.TryParse(hostOrIp, out literal))
                {
                    if (literal.AddressFamily != AddressFamily.InterNetwork) return;
                    string cidr = literal.ToString() + "/32";
                    if (!exclude.Contains(cidr, StringComparer.OrdinalIgnoreCase)) exclude.Add(cidr);
                    return;
                }
                IPAddress[] addresses = Dns.GetHostAddresses(hostOrIp);
                foreach (IPAddress address in addresses)
                {
                    if (address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string cidr = address.ToString() + "/32";
                    if (!exclude.Contains(cidr, StringComparer.OrdinalIgnoreCase)) exclude.Add(cidr);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool TryNormalizeCidr(string raw, out string cidr)
        {
            cidr = "";
            string text = (raw ?? "").Trim();
            if (text.Length == 0) return false;
            if (text.IndexOf('/') < 0)
            {
                IPAddress singleIp;
                if (!IPAddress.TryParse(text, out singleIp) || singleIp.AddressFamily != AddressFamily.InterNetwork) return false;
                cidr = singleIp.ToString() + "/32";
                return true;
            }
            string[] parts = text.Split('/');
            int prefix;
            IPAddress network;
            if (parts.Length != 2 || !int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > 32 || !IPAddress.TryParse(parts[0], out network) || network.AddressFamily != AddressFamily.InterNetwork) return false;
            cidr = network.ToString() + "/" + prefix;
            return true;
        }

        private static string RouteSummary()
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("route", "print -4");
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                using (Process p = Process.Start(info))
                {
                    if (p == null) return "нет данных";
                    // ReadToEnd blocks until the route process closes its output, and there is no
                    // timeout.
                    string output = p.StandardOutput.ReadToEnd();
                    string[] lines = output.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
                    List<string> shown = new List<string>();
                    foreach (string line in lines)
                        if (line.Contains("0.0.0.0") && shown.Count < 6)
                            shown.Add(line.Trim());
                    return shown.Count == 0 ? "не удалось получить маршруты" : string.Join(" | ", shown);
                }
            }
            catch (Exception e)
            {
                return "ошибка чтения маршрутов: " + e.Message;
            }
        }

    }
}
