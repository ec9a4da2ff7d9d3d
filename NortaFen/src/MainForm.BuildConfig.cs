/*
 * Assembles a complete sing-box JSON configuration as one string from the form's state: the
 * checked presets, the extra-domain box, the restricted-routes set, the app list, saved settings
 * and the loaded profile. BuildConfig first gathers the domain groups, removes duplicates from
 * each and stores copies in activityProxyDomains, builtBaseDomains and builtCustomDomains. It then
 * picks selective TUN when no app paths are listed and compatibility full-TUN otherwise. Next it
 * emits transport outbounds, three selectors over them, route rules, DNS servers and rules, and
 * the inbounds, logging each decision through Append. It throws InvalidDataException when the
 * profile has no endpoints or no transport can be built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the JSON by string concatenation, passing scalar values through Q and lists
        /// through JsonArray. Besides returning the string, it refills shared fields, resets
        /// jumpRelayServerResolved and calls DetectPhysicalEgressInterface and
        /// AddResolvedExclusion, so every call changes form state.
        /// </summary>
        private string BuildConfig()
        {
            jumpRelayServerResolved = false;
            List<string> video = new List<string>();
            List<string> aiDomains = new List<string>();
            // Each line of the extra-domain box is cleaned and normalized, then kept only if
            // IsValidDomain accepts it. Rejected lines are dropped without an error, so a typo
            // never stops the build.
            List<string> customManual = Enumerable.ToList(Enumerable.Where(Enumerable.Select(CleanLines(domainList.Lines), NormalizeDomain), IsValidDomain));
            RestrictedRouteSet restrictedRoutes = LoadRestrictedRoutes();
            List<string> custom = restrictedRoutes.Domains;
            List<string> restrictedIps = restrictedRoutes.Networks;
            // Only the preset named exactly "YouTube" goes into the video group; every other
            // checked preset, whatever its name, goes into the AI group.
            foreach (string name in CheckedPresetNames())
            {
                if (name == "YouTube")
                {
                    video.AddRange(Presets[name]);
                }
                else
                {
                    aiDomains.AddRange(Presets[name]);
                }
            }

            // Duplicates are removed ignoring case, so "Example.com" and "example.com" collapse
            // into whichever comes first, and the original order is kept.
            video = Enumerable.ToList(Enumerable.Distinct(video, StringComparer.OrdinalIgnoreCase));
            aiDomains = Enumerable.ToList(Enumerable.Distinct(aiDomains, StringComparer.OrdinalIgnoreCase));
            customManual = Enumerable.ToList(Enumerable.Distinct(customManual, StringComparer.OrdinalIgnoreCase));
            // uniqueAll is the union of the four groups with duplicates removed. A domain that is
            // both in a preset and in the manual box counts once here, so the total in the ROUTE
            // log can be smaller than the sum of its parts.
            List<string> uniqueAll = Enumerable.ToList(Enumerable.Distinct(
                Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(video, aiDomains), customManual), custom),
                StringComparer.OrdinalIgnoreCase));
            // The list is cleared and refilled in place rather than replaced, so any other code
            // holding a reference to it sees the new set.
            activityProxyDomains.Clear();
            activityProxyDomains.AddRange(uniqueAll);

            // A positive helper port means the manual domains are served as the remote rule set
            // custom-domains from the local helper. Every place that checks liveCustomRules then
            // matches them through that rule set instead of an inline suffix list.
            bool liveCustomRules = helperSrsPort > 0;
            // nameActions leaves out the manual domains, which with live rules are matched through
            // custom-domains instead.
            List<string> nameActions = Enumerable.ToList(Enumerable.Distinct(
                Enumerable.Concat(Enumerable.Concat(video, aiDomains), restrictedRoutes.Domains),
                StringComparer.OrdinalIgnoreCase));
            // New lists are created, so later changes to the locals do not reach the stored
            // fields.
            builtBaseDomains = new List<string>(nameActions);
            builtCustomDomains = new List<string>(customManual);
            // Only app paths that exist on disk count. If every listed executable is missing,
            // precision is empty and the build stays in selective TUN mode.
            List<string> precision = Enumerable.ToList(Enumerable.Distinct(Enumerable.Where(
                Enumerable.Cast<string>(appList.Items), File.Exists), StringComparer.OrdinalIgnoreCase));
            // An unknown log level falls back to info.
            string level = Enumerable.Contains(LogLevelValues, settings.logLevel) ? settings.logLevel : "info";
            DetectPhysicalEgressInterface();
            List<TransportEndpoint> endpoints = EffectiveEndpoints();
            // At least one endpoint is needed because both the SSH leaf and the REALITY leaves
            // take their server and port from this list.
            if (endpoints.Count == 0) throw new InvalidDataException("В профиле нет transport endpoint.");
            WireGuardProfile wg = profile.wireguard;
            // wg is used below only under wgOk, so a null or unusable wireguard block simply
            // leaves WireGuard out of the config.
            bool wgOk = settings.wireguardEnabled && wg != null && wg.IsUsable();
            // A route rule further down sends traffic for this range to wg-out.
            string wgRouteCidr = "198.19.0.0/16";
            // The MTU is clamped to the range 576 to 1500: 9000 becomes 1500 and 0 becomes 576.
            // The single peer allows all IPv4 and IPv6 addresses and sends a keepalive every 5
            // seconds. The object goes into the top-level endpoints array, not into outbounds.
            string wgOut = wgOk ? "{\"type\":\"wireguard\",\"tag\":\"wg-out\",\"address\":[" + Q(wg.address)
                + "],\"private_key\":" + Q(wg.privateKey) + ",\"mtu\":" + Math.Max(576, Math.Min(1500, wg.mtu))
                + ",\"peers\":[{\"address\":" + Q(wg.server) + ",\"port\":" + wg.port + ",\"public_key\":" + Q(wg.peerPublicKey)
                + ",\"allowed_ips\":[\"0.0.0.0/0\",\"::/0\"],\"persistent_keepalive_interval\":5}]}" : null;
            if (wgOk) Append("WG • TRANSPORT • " + wg.server + ":" + wg.port + " • адрес " + wg.address + " • DNS релея " + (string.IsNullOrWhiteSpace(wg.dns) ? "(системный)" : wg.dns));

            // Process-path rules only work if all traffic enters the TUN, so a single listed app
            // forces compatibility full-TUN. With no apps, only the chosen ranges are captured.
            bool selectiveTun = precision.Count == 0;
            List<string> selectiveRouteAddresses = new List<string> { "198.18.0.0/16" };
            foreach (string network in restrictedIps)
            {
                if (!Enumerable.Contains(selectiveRouteAddresses, network, StringComparer.OrdinalIgnoreCase)) selectiveRouteAddresses.Add(network);
            }
            // Private and loopback ranges always stay outside full-TUN. The endpoint,
            // control-plane and jump relay hosts are added through AddResolvedExclusion, which
            // keeps the tunnel's own server connections out of the tunnel.
            List<string> tunExclude = new List<string> { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8" };
            foreach (TransportEndpoint endpoint in endpoints)
                AddResolvedExclusion(tunExclude, endpoint.server);
            AddResolvedExclusion(tunExclude, controlPlaneHost);
            AddResolvedExclusion(tunExclude, JumpRelayServerAddress());
            // compatibilityTunExclude holds only the user's CIDRs. In selective mode only these
            // are excluded, because the selective route list already leaves all other addresses
            // outside the TUN.
            List<string> compatibilityTunExclude = new List<string>();
            // A null setting is treated as empty. Entries that TryNormalizeCidr rejects are
            // skipped, and each valid one is added at most once to each list.
            foreach (string item in settings.excludeCidrs ?? new List<string>())
            {
                string normalized;
                if (TryNormalizeCidr(item, out normalized))
                {
                    if (!Enumerable.Contains(tunExclude, normalized, StringComparer.OrdinalIgnoreCase)) tunExclude.Add(normalized);
                    if (!Enumerable.Contains(compatibilityTunExclude, normalized, StringComparer.OrdinalIgnoreCase)) compatibilityTunExclude.Add(normalized);
                }
            }
            Append(selectiveTun ? "Явные исключения selective TUN: " + (compatibilityTunExclude.Count == 0 ? "нет" : string.Join(", ", compatibilityTunExclude))
                 : "Исключения из compatibility full-TUN: " + string.Join(", ", tunExclude));

            // rawTagById maps an endpoint id to its direct REALITY tag, so automaticTag can find
            // the leaf for a role's preferred endpoint.
            List<string> outbounds = new List<string>();
            Dictionary<string, string> rawTagById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool sshAvailable = HasSshCredentials();
            bool jumpAuto = JumpRelayConfigured();
            bool useSshTransport = SshTransportEnabled();
            {
                // The relay outbound is added first; the -jump leaves below point to it through
                // the detour fragment from JumpRelayDetourJson.
                if (jumpAuto)
                {
                    outbounds.Add(BuildJumpRelayOutboundJson());
                    Append("JUMP • relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort
                        + " (user " + settings.jumpRelayUser + "): jump-варианты транспортов собраны в единый конфиг и переключаются без рестарта ядра.");
                }

                string videoTag = "proxy-video";
                string aiTag = "proxy-ai";
                string webTag = "proxy-web";
                // Builds a selector over the non-blank tags, with duplicates removed ignoring
                // case. interrupt_exist_connections makes sing-box close existing connections when
                // the selected leaf changes.
                Func<string, List<string>, string, string> selectorBuilder = (tag, tags, defaultTag) =>
                {
                    List<string> uniqTags = Enumerable.ToList(Enumerable.Distinct(
                        Enumerable.Where(tags, x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase));
                    return "{\"type\":\"selector\",\"tag\":" + Q(tag) + ",\"outbounds\":" + JsonArray(uniqTags)
                        + ",\"default\":" + Q(defaultTag) + ",\"interrupt_exist_connections\":true}";
                };
                // transportLeaves holds every concrete transport tag in the order it was added:
                // ssh-direct, then ssh-jump, then each raw REALITY tag followed by its -jump twin.
                List<string> transportLeaves = new List<string>();
                string sshDirectTag = null;
                string sshJumpTag = null;

                if (sshAvailable)
                {
                    // SSH always uses the first endpoint's server and port; the other endpoints
                    // are used only for REALITY.
                    TransportEndpoint sshEndpoint = endpoints[0];
                    sshDirectTag = "ssh-direct";
                    outbounds.Add("{\"type\":\"ssh\",\"tag\":" + Q(sshDirectTag) + ",\"server\":" + Q(sshEndpoint.server)
                        + ",\"server_port\":" + sshEndpoint.port + ",\"user\":" + Q(profile.sshUser)
                        + ",\"private_key\":" + Q(profile.sshPrivateKey) + ",\"client_version\":\"SSH-2.0-OpenSSH_9.7\"}");
                    transportLeaves.Add(sshDirectTag);

                    if (jumpAuto)
                    {
                        // The jump twin matches ssh-direct except for the detour fragment appended
                        // by JumpRelayDetourJson(true).
                        sshJumpTag = "ssh-jump";
                        outbounds.Add("{\"type\":\"ssh\",\"tag\":" + Q(sshJumpTag) + ",\"server\":" + Q(sshEndpoint.server)
                            + ",\"server_port\":" + sshEndpoint.port + ",\"user\":" + Q(profile.sshUser)
                            + ",\"private_key\":" + Q(profile.sshPrivateKey) + ",\"client_version\":\"SSH-2.0-OpenSSH_9.7\""
                            + JumpRelayDetourJson(true) + "}");
                        transportLeaves.Add(sshJumpTag);
                    }
                    Append("Транспорт: SSH port-forwarding (DPI-safe), пользователь " + profile.sshUser + " — прямой"
                        + (jumpAuto ? " и через jump relay" : "") + " в одном конфиге.");
                }

                if (HasUsableRealityEndpoint())
                {
                    // Each endpoint gets a VLESS REALITY leaf using xtls-rprx-vision and a Chrome
                    // uTLS fingerprint. All of them share profile.uuid and differ in server, port,
                    // SNI, public key and short id.
                    foreach (TransportEndpoint endpoint in endpoints)
                    {
                        string raw = RawTransportTag(endpoint.id);
                        rawTagById[endpoint.id] = raw;
                        outbounds.Add("{\"type\":\"vless\",\"tag\":" + Q(raw) + ",\"server\":" + Q(endpoint.server)
                            + ",\"server_port\":" + endpoint.port + ",\"uuid\":" + Q(profile.uuid)
                            + ",\"flow\":\"xtls-rprx-vision\",\"network\":\"tcp\",\"tls\":{\"enabled\":true,\"server_name\":"
                            + Q(endpoint.serverName) + ",\"utls\":{\"enabled\":true,\"fingerprint\":\"chrome\"},"
                            + "\"reality\":{\"enabled\":true,\"public_key\":" + Q(endpoint.publicKey) + ",\"short_id\":"
                            + Q(endpoint.shortId) + "}}}");
                        transportLeaves.Add(raw);
                        if (jumpAuto)
                        {
                            // The twin's tag is the raw tag plus "-jump", and automaticTag relies
                            // on this naming to find it.
                            string jumpRaw = raw + "-jump";
                            outbounds.Add("{\"type\":\"vless\",\"tag\":" + Q(jumpRaw) + ",\"server\":" + Q(endpoint.server)
                                + ",\"server_port\":" + endpoint.port + ",\"uuid\":" + Q(profile.uuid)
                                + ",\"flow\":\"xtls-rprx-vision\",\"network\":\"tcp\",\"tls\":{\"enabled\":true,\"server_name\":"
                                + Q(endpoint.serverName) + ",\"utls\":{\"enabled\":true,\"fingerprint\":\"chrome\"},"
                                + "\"reality\":{\"enabled\":true,\"public_key\":" + Q(endpoint.publicKey) + ",\"short_id\":"
                                + Q(endpoint.shortId) + "}}" + JumpRelayDetourJson(true) + "}");
                            transportLeaves.Add(jumpRaw);
                        }
                    }
                    Append("Транспорт: REALITY/TCP (" + endpoints.Count + " endpoint)" + (jumpAuto ? ", прямые и jump-варианты" : "") + " в одном конфиге.");
                }

                // This is reached when there are no SSH credentials and HasUsableRealityEndpoint
                // is false.
                if (transportLeaves.Count == 0)
                    throw new InvalidDataException("Нет ни SSH-учётных данных, ни пригодного REALITY endpoint — собирать нечего.");

                // Picks a role's default leaf in this order: SSH when SSH transport is on, then
                // the REALITY leaf of the first endpoint from OrderedEndpoints(role), then SSH,
                // then the first leaf. sessionUseJumpRelay switches to a jump variant only if that
                // variant was built. Example: for role video with SSH transport off, if the first
                // ordered endpoint's raw tag is R and R-jump exists with the relay on, the result
                // is R-jump.
                Func<string, string> automaticTag = role =>
                {
                    if (useSshTransport && sshDirectTag != null) return (sessionUseJumpRelay && sshJumpTag != null) ? sshJumpTag : sshDirectTag;
                    TransportEndpoint endpoint = Enumerable.FirstOrDefault(OrderedEndpoints(role));
                    string raw;
                    if (endpoint != null && rawTagById.TryGetValue(endpoint.id, out raw))
                    {
                        string jump = raw + "-jump";
                        return (sessionUseJumpRelay && Enumerable.Contains(transportLeaves, jump, StringComparer.OrdinalIgnoreCase)) ? jump : raw;
                    }
                    if (sshDirectTag != null) return (sessionUseJumpRelay && sshJumpTag != null) ? sshJumpTag : sshDirectTag;
                    return transportLeaves[0];
                };
                // The selector tag decides the role: proxy-video maps to video, proxy-ai to ai,
                // and anything else to web. All three selectors offer the same leaves and differ
                // only in their default.
                Func<string, List<string>, string> proxySelector = (tag, members) =>
                    selectorBuilder(tag, members, automaticTag(tag == videoTag ? "video" : (tag == aiTag ? "ai" : "web")));
                outbounds.Add(proxySelector(videoTag, transportLeaves));
                outbounds.Add(proxySelector(aiTag, transportLeaves));
                outbounds.Add(proxySelector(webTag, transportLeaves));
                Append(useSshTransport
                    ? "SELECTOR • default: SSH" + (sessionUseJumpRelay ? " через jump relay" : "") + " (role-preferred REALITY и альтернативы доступны live-переключением)."
                    : "SELECTOR • default: REALITY " + automaticTag("video") + " (SSH и jump-варианты доступны live-переключением).");
                // This is the target for BitTorrent, private addresses and the route's final
                // fallback.
                outbounds.Add("{\"type\":\"direct\",\"tag\":\"direct\"}");


                // A blank transportMode counts as auto; here autoTransport only decides whether an
                // extra log line is written.
                string transportMode = string.IsNullOrWhiteSpace(settings.transportMode) ? "auto" : settings.transportMode;
                bool autoTransport = string.Equals(transportMode, "auto", StringComparison.OrdinalIgnoreCase);
                Append("ROUTE • Политика транспорта: " + TransportModeLabel() + ".");
                if (!useSshTransport && !string.IsNullOrWhiteSpace(sessionVideoTransportOverrideId))
                    Append("VPN • Video transport закреплён после payload-проверки: " + sessionVideoTransportOverrideId + ".");
                Append("ROUTE • Выбрано доменов: " + uniqueAll.Count + " (video: " + video.Count + ", AI: " + aiDomains.Count + ", пользовательские: " + customManual.Count + ", restricted: " + custom.Count + ").");
                Append("ROUTE • restricted-russia.txt дополнительно содержит " + restrictedIps.Count + " защищённых IP/CIDR.");
                if (selectiveTun)
                {
                    Append("FAKEIP • CONFIG • selected domains use synthetic IPv4 from 198.18.0.0/16; these are internal evleVex addresses.");
                    Append("DNS • CONFIG • Windows uses 127.0.0.1:53; selected names go to FakeIP, ordinary names stay LOCAL/SYSTEM.");
                    Append(sshAvailable
                        ? "DNS • CONFIG • selected-name path: loopback-dns → fakeip-dns → FakeIP → selective TUN → route action resolve через protected DoH поверх выбранного live-транспорта (SSH/REALITY)."
                        : "DNS • CONFIG • selected-name path: loopback-dns → fakeip-dns → FakeIP → selective TUN → Reality; destination DNS is resolved remotely by the VPS.");
                    Append("TUN • CONFIG • interface evlevex uses 172.19.0.0/30; selective routes: " + string.Join(", ", selectiveRouteAddresses) + ".");
                    Append("DIRECT • CONFIG • Windows default route is untouched; ordinary TCP/UDP never enters the selective TUN.");
                }
                else
                {
                    Append("WARN Маршрутизация целых приложений требует compatibility full-TUN: весь трафик входит в sing-box, а затем невыбранный выходит DIRECT.");
                    Append(sshAvailable
                        ? "DNS • Compatibility mode: выбранные домены используют protected DoH поверх выбранного live-транспорта; обычные — LOCAL/SYSTEM."
                        : "DNS • Compatibility mode: выбранные домены идут в Reality с удалённым DNS; обычные — LOCAL/SYSTEM.");
                    Append("TUN • gVisor compatibility full-TUN, strict_route=false — нужен для process routing.");
                }
                Append("DIRECT • Невыбранный трафик выходит через обычный интернет; upstream NIC выбирает sing-box auto_detect_interface.");
                Append("ROUTE • BitTorrent распознаётся протокольно и всегда направляется DIRECT как дополнительная страховка.");
                if (string.Equals(level, "debug", StringComparison.OrdinalIgnoreCase))
                {
                    Append("DEBUG: route.find_process=true — sing-box будет подписывать входящие соединения именем/путём процесса.");
                }
                if (autoTransport && !useSshTransport)
                {
                    Append("Авто для выбранного трафика: role-preferred Reality transport подтверждается реальным HTTPS/payload; при зависании live selector закрепляется за рабочим резервом без restart TUN. QUIC отклоняется для TCP fallback.");
                }
                Append("Transport endpoint: " + string.Join(", ", Enumerable.Select(endpoints, x => x.id + "/" + x.role + "@" + x.serverName)));
                if (liveCustomRules)
                {
                    Append("ROUTE • LIVE • custom-domains rule-set http://127.0.0.1:" + helperSrsPort + "/custom-domains.srs обновляется каждую секунду — правки «Дополнительных доменов» применяются без перезапуска ядра.");
                }
                // This list becomes route.rules in the final JSON. sing-box applies these rules in
                // order and stops at the first match. In selective mode with SSH, selected names
                // and any FakeIP destination are resolved through selected-resolver before sniff
                // and the routing rules run.
                List<string> dnsRules = new List<string>();
                if (selectiveTun)
                {
                    if (sshAvailable)
                    {
                        if (liveCustomRules)
                        {
                            if (nameActions.Count > 0) dnsRules.Add("{\"domain_suffix\":" + JsonArray(nameActions) + ",\"action\":\"resolve\",\"server\":\"selected-resolver\"}");
                            dnsRules.Add("{\"rule_set\":[" + Q("custom-domains") + "],\"action\":\"resolve\",\"server\":\"selected-resolver\"}");
                        }
                        else if (uniqueAll.Count > 0) dnsRules.Add("{\"domain_suffix\":" + JsonArray(uniqueAll) + ",\"action\":\"resolve\",\"server\":\"selected-resolver\"}");
                        // A connection that arrives on a FakeIP address is resolved again through
                        // selected-resolver, so the SSH leaf gets a real destination.
                        dnsRules.Add("{\"ip_cidr\":[\"198.18.0.0/16\"],\"action\":\"resolve\",\"server\":\"selected-resolver\"}");
                    }
                }
                dnsRules.Add("{\"action\":\"sniff\"}");
                if (selectiveTun)
                {
                    if (sshAvailable)
                    {
                        // no_drop with the default method rejects the flow without dropping it
                        // silently, so a QUIC client gets an error and retries over TCP.
                        dnsRules.Add("{\"protocol\":\"quic\",\"action\":\"reject\",\"method\":\"default\",\"no_drop\":true}");
                        Append("ROUTE • GUARD • SSH leaves are TCP-only in the unified config; QUIC inside the selective TUN is rejected so clients retry over HTTPS/TCP.");
                    }
                }
                // The guards come before the domain rules: BitTorrent goes direct, DNS is
                // hijacked, the TUN's own /30 is dropped and private addresses go direct.
                dnsRules.Add("{\"protocol\":\"bittorrent\",\"action\":\"route\",\"outbound\":\"direct\"}");
                dnsRules.Add("{\"type\":\"logical\",\"mode\":\"or\",\"rules\":[{\"protocol\":\"dns\"},{\"port\":53}],\"action\":\"hijack-dns\"}");
                dnsRules.Add("{\"ip_cidr\":[" + Q("172.19.0.0/30") + "],\"action\":\"reject\",\"method\":\"drop\"}");
                dnsRules.Add("{\"ip_is_private\":true,\"action\":\"route\",\"outbound\":\"direct\"}");
                // The WireGuard range rule comes before the domain routes, so it takes precedence
                // over them.
                if (wgOk) dnsRules.Add("{\"ip_cidr\":[" + Q(wgRouteCidr) + "],\"action\":\"route\",\"outbound\":\"wg-out\"}");
                // Process lookup is switched on only at debug level; the fragment is empty
                // otherwise.
                string findProcess = string.Equals(level, "debug", StringComparison.OrdinalIgnoreCase) ? ",\"find_process\":true" : "";
                // Each group's QUIC reject comes before its route rule. Because the first match
                // wins, a QUIC flow to a selected domain is refused and never reaches a selector.
                if (video.Count > 0)
                    dnsRules.Add("{\"protocol\":\"quic\",\"domain_suffix\":" + JsonArray(video) + ",\"action\":\"reject\",\"method\":\"default\",\"no_drop\":true}");
                if (aiDomains.Count > 0)
                    dnsRules.Add("{\"protocol\":\"quic\",\"domain_suffix\":" + JsonArray(aiDomains) + ",\"action\":\"reject\",\"method\":\"default\",\"no_drop\":true}");
                // For manual domains, exactly one form is used: the live rule set when it exists,
                // or the inline list otherwise.
                if (liveCustomRules)
                    dnsRules.Add("{\"protocol\":\"quic\",\"rule_set\":[" + Q("custom-domains") + "],\"action\":\"reject\",\"method\":\"default\",\"no_drop\":true}");
                else if (customManual.Count > 0) dnsRules.Add("{\"protocol\":\"quic\",\"domain_suffix\":" + JsonArray(customManual) + ",\"action\":\"reject\",\"method\":\"default\",\"no_drop\":true}");
                if (custom.Count > 0) dnsRules.Add("{\"protocol\":\"quic\",\"domain_suffix\":" + JsonArray(custom) + ",\"action\":\"reject\",\"method\":\"default\",\"no_drop\":true}");
                if (video.Count > 0) dnsRules.Add("{\"domain_suffix\":" + JsonArray(video) + ",\"action\":\"route\",\"outbound\":" + Q(videoTag) + "}");
                if (aiDomains.Count > 0) dnsRules.Add("{\"domain_suffix\":" + JsonArray(aiDomains) + ",\"action\":\"route\",\"outbound\":" + Q(aiTag) + "}");
                if (liveCustomRules)
                    dnsRules.Add("{\"rule_set\":[" + Q("custom-domains") + "],\"action\":\"route\",\"outbound\":" + Q(webTag) + "}");
                else if (customManual.Count > 0) dnsRules.Add("{\"domain_suffix\":" + JsonArray(customManual) + ",\"action\":\"route\",\"outbound\":" + Q(webTag) + "}");
                if (custom.Count > 0) dnsRules.Add("{\"domain_suffix\":" + JsonArray(custom) + ",\"action\":\"route\",\"outbound\":" + Q(webTag) + "}");
                // Restricted networks and the listed app paths also use proxy-web. Anything left
                // unmatched falls through to the route's final direct.
                if (restrictedIps.Count > 0) dnsRules.Add("{\"ip_cidr\":" + JsonArray(restrictedIps) + ",\"action\":\"route\",\"outbound\":" + Q(webTag) + "}");
                if (precision.Count > 0) dnsRules.Add("{\"process_path\":" + JsonArray(precision) + ",\"action\":\"route\",\"outbound\":" + Q(webTag) + "}");

                // Compatibility full-TUN hides the real resolver and makes sniffing
                // unreliable.  Therefore, custom domains are the one non-video/AI
                // remote-DNS exception; intentionally unmatched names remain local.
                List<string> dns = new List<string>();
                // Names under .local always go to the local resolver, because this rule is added
                // first.
                dns.Add("{\"domain_suffix\":[\".local\",\".rallavio.local\"],\"action\":\"route\",\"server\":\"local-dns\"}");
                // remoteDnsList is the manual domains plus the restricted domains. It is read only
                // in full-TUN without live rules.
                List<string> remoteDnsList = Enumerable.ToList(Enumerable.Distinct(Enumerable.Concat(customManual, restrictedRoutes.Domains), StringComparer.OrdinalIgnoreCase));
                string localDns = "{\"type\":\"local\",\"tag\":\"local-dns\"}";
                string dnsServers;
                // There are three DNS layouts. With WireGuard, all selected names go to wg-dns. In
                // selective TUN they get FakeIP answers. In full-TUN, each group is resolved over
                // DoH routed through its own selector.
                if (wgOk)
                {
                    if (uniqueAll.Count > 0) dns.Add("{\"domain_suffix\":" + JsonArray(uniqueAll) + ",\"action\":\"route\",\"server\":\"wg-dns\"}");
                    // A blank wg.dns makes wg-dns a local resolver; otherwise it sends UDP queries
                    // to that server through wg-out.
                    string wgDns = string.IsNullOrWhiteSpace(wg.dns) ? "{\"type\":\"local\",\"tag\":\"wg-dns\"}" :
                        "{\"type\":\"udp\",\"tag\":\"wg-dns\",\"server\":" + Q(wg.dns) + ",\"detour\":\"wg-out\"}";
                    // The selective SSH route rules still resolve through selected-resolver, so
                    // that server is defined here as well.
                    dnsServers = wgDns + "," + localDns + (selectiveTun && sshAvailable ? ",{\"type\":\"https\",\"tag\":\"selected-resolver\",\"server\":\"1.1.1.1\",\"tls\":{\"server_name\":\"cloudflare-dns.com\"},\"detour\":" + Q(webTag) + "}" : "");
                }
                else if (selectiveTun)
                {
                    if (liveCustomRules)
                    {
                        if (nameActions.Count > 0) dns.Add("{\"domain_suffix\":" + JsonArray(nameActions) + ",\"action\":\"route\",\"server\":\"fakeip-dns\"}");
                        dns.Add("{\"rule_set\":[" + Q("custom-domains") + "],\"action\":\"route\",\"server\":\"fakeip-dns\"}");
                    }
                    else if (uniqueAll.Count > 0) dns.Add("{\"domain_suffix\":" + JsonArray(uniqueAll) + ",\"action\":\"route\",\"server\":\"fakeip-dns\"}");
                    // The FakeIP range matches the first entry of selectiveRouteAddresses, so
                    // every synthetic answer falls inside the TUN's routes.
                    string fakeIp = "{\"type\":\"fakeip\",\"tag\":\"fakeip-dns\",\"inet4_range\":" + Q("198.18.0.0/16") + "}";
                    // selected-resolver is the server that the resolve route rules name; its
                    // queries travel through proxy-web.
                    string selectedResolver =
                        "{\"type\":\"https\",\"tag\":\"selected-resolver\",\"server\":\"1.1.1.1\",\"tls\":{\"server_name\":\"cloudflare-dns.com\"},\"detour\":" + Q(webTag) + "}";
                    dnsServers = fakeIp + "," + selectedResolver + "," + localDns;
                }
                else
                {
                    if (video.Count > 0) dns.Add("{\"domain_suffix\":" + JsonArray(video) + ",\"action\":\"route\",\"server\":\"remote-dns-video\"}");
                    if (aiDomains.Count > 0) dns.Add("{\"domain_suffix\":" + JsonArray(aiDomains) + ",\"action\":\"route\",\"server\":\"remote-dns-ai\"}");
                    if (liveCustomRules)
                    {
                        if (custom.Count > 0) dns.Add("{\"domain_suffix\":" + JsonArray(custom) + ",\"action\":\"route\",\"server\":\"remote-dns-web\"}");
                        dns.Add("{\"rule_set\":[" + Q("custom-domains") + "],\"action\":\"route\",\"server\":\"remote-dns-web\"}");
                    }
                    else if (remoteDnsList.Count > 0) dns.Add("{\"domain_suffix\":" + JsonArray(remoteDnsList) + ",\"action\":\"route\",\"server\":\"remote-dns-web\"}");
                    // Builds one DoH server per group, each detoured through that group's
                    // selector, so a group's lookups leave over the same transport as its traffic.
                    Func<string, string, string> doh = (tag, detour) =>
                        "{\"type\":\"https\",\"tag\":" + Q(tag) + ",\"server\":\"1.1.1.1\",\"tls\":{\"server_name\":\"cloudflare-dns.com\"},\"detour\":" + Q(detour) + "}";
                    dnsServers = doh("remote-dns-video", videoTag) + "," + doh("remote-dns-ai", aiTag) + "," + doh("remote-dns-web", webTag) + "," + localDns;
                }

                string tunInbound = selectiveTun
                    ? "{\"type\":\"tun\",\"tag\":\"tun-in\",\"interface_name\":\"evlevex\",\"address\":[\"172.19.0.1/30\"],\"stack\":\"gvisor\",\"dns_mode\":\"native\",\"dns_address\":[\"127.0.0.1\"],\"auto_route\":true,\"strict_route\":true,\"route_address\":" + JsonArray(selectiveRouteAddresses) + ",\"route_exclude_address\":" + JsonArray(compatibilityTunExclude) + "}"
                    : "{\"type\":\"tun\",\"tag\":\"tun-in\",\"interface_name\":\"evlevex\",\"address\":[\"172.19.0.1/30\"],\"stack\":\"gvisor\",\"dns_mode\":\"native\",\"dns_address\":[\"127.0.0.1\"],\"auto_route\":true,\"strict_route\":false,\"route_exclude_address\":" + JsonArray(tunExclude) + "}";
                string dnsInbound = "{\"type\":\"direct\",\"tag\":\"dns-in\",\"listen\":" + Q("127.0.0.1")
                    + ",\"listen_port\":53}";
                string config = "{\"log\":{\"level\":\"" + level + "\",\"timestamp\":true},\"dns\":{\"servers\":[" + dnsServers + "],\"rules\":["
                    + string.Join(",", dns) + "],\"final\":\"local-dns\",\"strategy\":\"prefer_ipv4\",\"reverse_mapping\":true},"
                    + "\"inbounds\":[" + tunInbound + "," + dnsInbound + "],\"outbounds\":[" + string.Join(",", outbounds) + "],"
                    + (wgOk ? "\"endpoints\":[" + wgOut + "]," : "")
                    + "\"experimental\":{\"clash_api\":{\"external_controller\":\"127.0.0.1:19090\"}},\"route\":" + (liveCustomRules
                        ? "{\"rule_set\":[{\"type\":\"remote\",\"tag\":\"custom-domains\",\"url\":\"http://127.0.0.1:" + helperSrsPort + "/custom-domains.srs\",\"update_interval\":\"1s\",\"download_detour\":\"direct\"}]," : "{")
                    + "\"rules\":[" + string.Join(",", dnsRules) + "],\"default_domain_resolver\":\"local-dns\","
                    + "\"auto_detect_interface\":" + (selectiveTun ? "false" : "true") + findProcess + ",\"final\":\"direct\"}}";
                return config;
            }
        }
    }
}
