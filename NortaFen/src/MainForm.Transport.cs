/*
 * Provides the helpers for choosing a transport and tracking session state. This includes a
 * built-in list of managed gateways, JSON string building for sing-box configs, hash and tag
 * helpers, the profile's endpoint list, checks for SSH and jump-relay availability, memory of the
 * last working transport per network, and the status setters for the main window.
 * JumpRelayServerAddress caches its DNS result in jumpRelayServerResolved and
 * resolvedJumpRelayServer. LastGoodTransportForNetwork and MarkCurrentTransportGood share one
 * "key=transport;..." string whose keys come from CurrentNetworkKey. Each status setter first
 * hands itself to the UI thread through MarshalToUi, so background tasks can call them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    /// <summary>
    /// A corporate network whose own gateway serves the selected traffic; while it is present
    /// the personal core stays off.
    /// </summary>
    sealed class ManagedGatewayDescriptor
    {
        internal string DisplayName = "";
        internal string NetworkName = "";
        /// <summary>
        /// Must be an IPv4 literal, because the DNS probe parses it with IPAddress.Parse.
        /// </summary>
        internal string Address = "";
        /// <summary>
        /// Network and mask of the gateway's FakeIP range, written in dotted form. They are passed
        /// with the descriptor to DnsResponseContainsGatewayFakeIp.
        /// </summary>
        internal string FakeIpNetwork = "";
        internal string FakeIpMask = "";
    }

    internal sealed partial class MainForm : Form
    {
        static readonly ManagedGatewayDescriptor[] KnownManagedGateways =
        {
            new ManagedGatewayDescriptor
            {
                DisplayName = "evleVex Gateway rallavio",
                NetworkName = "корпоративной сети rallavio.local",
                Address = "10.64.0.53",
                FakeIpNetwork = "198.18.0.0",
                FakeIpMask = "255.254.0.0"
            }
        };

        /// <summary>
        /// A JSON string literal with the escapes the JSON grammar requires.
        /// </summary>
        static string Q(string value)
        {
            StringBuilder text = new StringBuilder("\"");
            foreach (char c in value ?? "")
            {
                if (c == '"') text.Append("\\\"");
                else if (c == '\\') text.Append("\\\\");
                else if (c == '\n') text.Append("\\n");
                else if (c == '\r') text.Append("\\r");
                else if (c == '\t') text.Append("\\t");
                else if (c < 0x20) text.Append("\\u").Append(((int)c).ToString("x4"));
                else text.Append(c);
            }
            return text.Append('"').ToString();
        }

        static string JsonArray(IEnumerable<string> values)
        {
            // Example: {"a","b"} becomes ["a","b"]. A null sequence gives "[]".
            return "[" + string.Join(",", (values ?? new string[0]).Select(Q)) + "]";
        }

        static string Reason(string reason)
        {
            return string.IsNullOrWhiteSpace(reason) ? "без указания причины" : reason.Trim();
        }

        static string Sha256Hex(string value)
        {
            // Null gives "" rather than a hash. Any other input, even the empty string, gives 64
            // lowercase hex characters of the SHA-256 of its UTF-8 bytes.
            if (value == null) return "";
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        static string ShortHash(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash)) return "(нет)";
            // Returns the first 12 characters, or the whole hash when it is shorter.
            return hash.Length <= 12 ? hash : hash.Substring(0, 12);
        }

        static string SafeTag(string value)
        {
            // Example: "Main Node" becomes "main-node". Every character other than a-z, 0-9, '-'
            // and '_' is replaced by '-', so the length stays the same.
            return new string((value ?? "").ToLowerInvariant().Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' ? c : '-').ToArray());
        }

        /// <summary>
        /// Always a new list: the profile's endpoints, or one "main" endpoint made from the
        /// profile's top-level fields.
        /// </summary>
        List<TransportEndpoint> EffectiveEndpoints()
        {
            if (profile == null) return new List<TransportEndpoint>();
            // The list is a copy, but it holds the same endpoint objects as profile.endpoints.
            // Adding or removing items does not change the profile, but editing an endpoint does.
            if (profile.endpoints != null && profile.endpoints.Count > 0) return new List<TransportEndpoint>(profile.endpoints);
            return new List<TransportEndpoint>
            {
                new TransportEndpoint
                {
                    // The fallback endpoint always has id "main" and role "web". A null
                    // serverNames becomes an empty array.
                    id = "main", name = profile.name, role = "web", server = profile.server, port = profile.port,
                    serverName = profile.serverName, serverNames = profile.serverNames ?? new string[0],
                    publicKey = profile.publicKey, shortId = profile.shortId
                }
            };
        }

        bool HasSshCredentials()
        {
            return profile != null && !string.IsNullOrWhiteSpace(profile.sshUser) && !string.IsNullOrWhiteSpace(profile.sshPrivateKey);
        }

        bool SshTransportEnabled()
        {
            // sessionForceRealityTransport overrides valid SSH credentials for the current
            // session.
            return HasSshCredentials() && !sessionForceRealityTransport;
        }

        /// <summary>
        /// The built-in key is still its "&lt;...&gt;" placeholder in this build, so the relay is
        /// off until settings.json gives a key.
        /// </summary>
        string JumpRelayKey()
        {
            // A key from settings always wins. The built-in key is used only when it is not
            // wrapped in '<' and '>'; otherwise "" is returned, which makes JumpRelayConfigured
            // false.
            if (!string.IsNullOrWhiteSpace(settings.jumpRelayKey)) return settings.jumpRelayKey;
            bool placeholder = BuiltInJumpRelayPrivateKey.StartsWith("<", StringComparison.Ordinal) && BuiltInJumpRelayPrivateKey.EndsWith(">", StringComparison.Ordinal);
            return placeholder ? "" : BuiltInJumpRelayPrivateKey;
        }

        bool JumpRelayConfigured()
        {
            // Only an explicit false in settings.jumpRelay turns the relay off. Server, user and
            // key must be non-blank, and the port must be positive.
            return settings.jumpRelay != false && !string.IsNullOrWhiteSpace(settings.jumpRelayServer) && settings.jumpRelayPort > 0
                && !string.IsNullOrWhiteSpace(settings.jumpRelayUser) && JumpRelayKey().Length > 0;
        }

        bool JumpRelayActive()
        {
            return sessionUseJumpRelay && JumpRelayConfigured();
        }

        /// <summary>
        /// Resolved once per BuildConfig to its first IPv4 address; a failed lookup keeps the name.
        /// </summary>
        string JumpRelayServerAddress()
        {
            // After the first call, every later call returns the cached value without a new
            // lookup.
            if (jumpRelayServerResolved) return resolvedJumpRelayServer;
            string server = (settings.jumpRelayServer ?? "").Trim();
            resolvedJumpRelayServer = server;
            IPAddress literal;
            // An IP literal is kept as it is, with no DNS query.
            if (server.Length > 0 && !IPAddress.TryParse(server, out literal))
            {
                try
                {
                    // Only an IPv4 address is taken. A name with only IPv6 addresses, or a failed
                    // lookup, keeps the trimmed name.
                    IPAddress first = Dns.GetHostAddresses(server).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                    if (first != null) resolvedJumpRelayServer = first.ToString();
                }
                catch
                {
                }
            }
            // The flag is set even after a failure, so a failed lookup is not retried on every
            // call.
            jumpRelayServerResolved = true;
            return resolvedJumpRelayServer;
        }

        string BuildJumpRelayOutboundJson()
        {
            // client_version is a fixed SSH identification string. The server, user and key values
            // all pass through Q.
            return "{\"type\":\"ssh\",\"tag\":\"jump-relay\",\"server\":" + Q(JumpRelayServerAddress()) + ",\"server_port\":" + settings.jumpRelayPort
                + ",\"user\":" + Q(settings.jumpRelayUser) + ",\"private_key\":" + Q(JumpRelayKey()) + ",\"client_version\":\"SSH-2.0-OpenSSH_9.7\"}";
        }

        static string JumpRelayDetourJson(bool viaRelay)
        {
            // The leading comma means the result is appended after another field inside an
            // outbound object.
            return viaRelay ? ",\"detour\":\"jump-relay\"" : "";
        }

        /// <summary>
        /// The leaf that BuildConfig's automatic choice would take for this endpoint in the
        /// current session.
        /// </summary>
        string TransportLeafForEndpoint(string endpointId)
        {
            // With SSH the leaf is "ssh-jump" or "ssh-direct". Without SSH it is the endpoint's
            // raw tag, with "-jump" added when the relay is active.
            if (SshTransportEnabled()) return JumpRelayActive() ? "ssh-jump" : "ssh-direct";
            return RawTransportTag(endpointId) + (JumpRelayActive() ? "-jump" : "");
        }

        string CurrentNetworkKey()
        {
            // The key looks like "interface|IPv4 gateway". The gateway part stays empty when the
            // interface or its gateway is not found, or when the lookup throws.
            string iface = DetectPhysicalEgressInterface();
            string gateway = "";
            try
            {
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Name, iface, StringComparison.OrdinalIgnoreCase));
                GatewayIPAddressInformation first = nic == null ? null : nic.GetIPProperties().GatewayAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                if (first != null) gateway = first.Address.ToString();
            }
            catch
            {
            }
            return iface + "|" + gateway;
        }

        /// <summary>
        /// settings.lastGoodTransportByNetwork holds "key=transport" entries joined by ';'.
        /// </summary>
        string LastGoodTransportForNetwork(string key)
        {
            foreach (string entry in (settings.lastGoodTransportByNetwork ?? "").Split(';'))
            {
                // LastIndexOf makes the part after the last '=' the transport, so an '=' inside
                // the key does no harm. The condition split > 0 skips empty entries and entries
                // that start with '='.
                int split = entry.LastIndexOf('=');
                if (split > 0 && string.Equals(entry.Substring(0, split), key, StringComparison.OrdinalIgnoreCase)) return entry.Substring(split + 1);
            }
            return "";
        }

        void MarkCurrentTransportGood()
        {
            // These stored labels ("jump-ssh", "ssh", "reality") are different from the leaf tags
            // that TransportLeafForEndpoint returns.
            string transport = SshTransportEnabled() ? (JumpRelayActive() ? "jump-ssh" : "ssh") : "reality";
            string key = CurrentNetworkKey();
            // Empty entries and this network's old entry are removed, then the new entry is added
            // at the end. Each key therefore keeps a single entry, and the most recent one comes
            // last.
            List<string> entries = (settings.lastGoodTransportByNetwork ?? "").Split(';')
                .Where(x => x.Length > 0 && !x.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).ToList();
            entries.Add(key + "=" + transport);
            settings.lastGoodTransport = transport;
            settings.lastGoodTransportByNetwork = string.Join(";", entries);
            PersistSettingsQuiet();
        }

        void CleanupCoreConfig()
        {
            string path = coreConfigPath;
            // The field is cleared before the delete, so a later call does not try the same path
            // again. Delete errors are swallowed.
            coreConfigPath = null;
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Runs the state change on the UI thread; returns true when it was handed over there.
        /// </summary>
        bool MarshalToUi(Action action)
        {
            // On the UI thread this returns false, and the caller then does the work itself.
            // Otherwise Invoke blocks until the action has finished on the UI thread.
            if (!InvokeRequired) return false;
            Invoke(action);
            return true;
        }

        void SetConnected(bool verified)
        {
            // The call repeats on the UI thread with the same argument, and this thread returns
            // without touching any controls.
            if (MarshalToUi(() => SetConnected(verified))) return;
            lastPersistentCoreRunning = true;
            uiToolTip.SetToolTip(status, verified ? "The protected link and the selected services are confirmed." : "The protected link is up; some service checks did not pass.");
            ApplyPrimaryConnectionState(verified ? "Подключено" : "Подключено • есть замечания автопроверки", verified ? BrandAccent : BrandWarning, true, "evleVex — подключено");
        }

        void SetConnectedPendingVerification()
        {
            if (MarshalToUi(SetConnectedPendingVerification)) return;
            lastPersistentCoreRunning = true;
            uiToolTip.SetToolTip(status, "The protected link is up; service checks run in the background.");
            ApplyPrimaryConnectionState("Подключено • проверяем сервисы…", BrandAccent, true, "evleVex — подключено");
        }

        void SetCoreActiveUnverified(string reason)
        {
            if (MarshalToUi(() => SetCoreActiveUnverified(reason))) return;
            lastPersistentCoreRunning = true;
            uiToolTip.SetToolTip(status, reason);
            ApplyPrimaryConnectionState("Ядро активно • связь не подтверждена", BrandWarning, true, "evleVex — ядро активно");
        }

        void SetDisconnected(string text)
        {
            if (MarshalToUi(() => SetDisconnected(text))) return;
            lastPersistentCoreRunning = false;
            uiToolTip.SetToolTip(status, "The protected link is off.");
            ApplyPrimaryConnectionState(text, BrandMuted, false, "evleVex — отключено");
        }

        void SchedulePostConnectVerification(string context)
        {
            // The generation is read now, so the background task receives its value at scheduling
            // time, not any later value.
            int generation = connectionGeneration;
            RunInBackground(() => BackgroundSessionMaintenanceAsync(generation, context));
        }

        /// <summary>
        /// Asks the gateway's DNS for youtube.com; its own FakeIP range in the answer confirms it.
        /// </summary>
        async Task<bool> ProbeManagedGatewayDnsAsync(ManagedGatewayDescriptor gateway)
        {
            try
            {
                // Random.Next excludes its upper bound, so the query ID falls between 1 and 65534.
                ushort queryId = (ushort)new Random().Next(1, 65535);
                byte[] query = BuildDnsQuery(queryId, "youtube.com");
                using (UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
                {
                    // Connect fixes the peer address, so datagrams from any other address are not
                    // received.
                    udp.Connect(IPAddress.Parse(gateway.Address), 53);
                    await udp.SendAsync(query, query.Length);
                    Task<UdpReceiveResult> receive = udp.ReceiveAsync();
                    // If no reply arrives within 2 seconds, the probe gives false. The pending
                    // receive ends when the UdpClient is disposed.
                    if (await Task.WhenAny(receive, Task.Delay(2000)) != receive) return false;
                    return DnsResponseContainsGatewayFakeIp((await receive).Buffer, queryId, gateway);
                }
            }
            catch
            {
                // Any failure, including a malformed Address, counts as gateway not detected.
                return false;
            }
        }
    }
}
