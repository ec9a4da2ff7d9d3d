using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm
    {
        // Перестроить активный набор доменов: base ∪ custom (без учёта регистра).
        private void RefreshActivityDomains(List<string> nextCustomDomains)
        {
            // The early exit runs only before any domain set has been built, so edits made before
            // the first build leave the active set and the custom list untouched.
            if (builtBaseDomains.Count == 0 && builtCustomDomains.Count == 0)
            {
                return;
            }
            // Base entries come first and Distinct keeps the first spelling it sees. A custom
            // domain that differs only in case from a base one is dropped. For example, base
            // {a.com} plus custom {A.COM, b.com} gives {a.com, b.com}.
            var definitive = builtBaseDomains
                .Concat(nextCustomDomains ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The list is cleared and refilled in place rather than replaced, so any holder of
            // this list object sees the new contents.
            activityProxyDomains.Clear();
            activityProxyDomains.AddRange(definitive);
            // A copy is stored, so later changes to the caller's list do not alter the recorded
            // custom set.
            builtCustomDomains = new List<string>(nextCustomDomains ?? new List<string>());
        }

        /// <summary>
        /// Runs after every domain edit. It saves settings and the active set at once, then pushes
        /// the rules to the core in the background only when a live session exists.
        /// </summary>
        private void OnDomainsEdited()
        {
            if (isExiting) return;
            var current = SnapshotDomainList();
            var normalized = new List<string>(current);
            // The key is built from a case-insensitive sorted copy, so reordering the list does
            // not count as a change. Changing the letter case does, because the key comparison is
            // ordinal.
            normalized.Sort(StringComparer.OrdinalIgnoreCase);
            var key = string.Join("\n", normalized.ToArray());
            if (string.Equals(key, lastPushedDomainsKey, StringComparison.Ordinal))
            {
                return;
            }
            // The previous key and running flag are captured before the key is overwritten, so a
            // failed reload can restore them.
            var previousPushed = lastPushedDomains;
            var wasRunning = lastPersistentCoreRunning;
            // The key is updated before the push succeeds. This stops a second identical edit from
            // starting another reload while one is already queued.
            lastPushedDomainsKey = key;
            lastPushedDomains = new List<string>(normalized);

            SaveSettings();
            // The unsorted list is passed on, so the active set keeps the user's order.
            RefreshActivityDomains(current);

            if (!liveDomainsSession)
            {
                // Without a live session the edit is only saved. The warning appears only if the
                // persistent core was running, since only then is a reconnect needed to apply it.
                if (wasRunning)
                {
                    Append("WARN правки доменов сохранены, но живые правила helper недоступны — переподключитесь, чтобы применить их.");
                }
                return;
            }

            // Locals are copied before the lambda captures them, so the background task keeps the
            // values from this edit even if the fields change later.
            var payload = current;
            var previous = previousPushed;
            var wasRunningPersistent = wasRunning;
            RunInBackground(() => ApplyDomainsLiveAsync(payload, previous, wasRunningPersistent));
        }

        private async Task ApplyDomainsLiveAsync(
            List<string> domains,
            List<string> previousDomains,
            bool coreWasRunning)
        {
            // The gate serialises this with core start and reconnect, so a reload never runs
            // against a core that is starting or being restarted.
            await coreCommandGate.WaitAsync();
            try
            {
                // The 350 ms ping decides whether to rebuild at all. A core that does not answer
                // keeps the saved edit for its next start.
                var running = await Task.Run(() => SendCoreCommand("ping", 350).Trim() == "pong");
                if (!running)
                {
                    Append("WARN правки доменов сохранены — они будут применены при следующем запуске.");
                    return;
                }
                await Task.Run(() => BuildConfig(domains, settings.customRuleSets));
                var ok = SendCoreReloadCommand("reload");
                if (!ok)
                {
                    // On reload failure the last-pushed state goes back to the previous list. The
                    // same edit can then be retried instead of being dropped as a duplicate.
                    if (previousDomains != null)
                    {
                        lastPushedDomains = new List<string>(previousDomains);
                        // The restored key is joined without re-sorting. This matches the stored
                        // form only because the previous list was saved already sorted.
                        lastPushedDomainsKey = string.Join("\n", previousDomains.ToArray());
                    }
                    Append("WARN ядро не приняло правила helper по named pipe — переподключитесь.");
                    return;
                }
                // A reload counts as verified only when this probe domain resolves to a fake-ip
                // answer after the reload.
                var fakeIpVerified = await WaitForFakeIpAsync("deriprep.com", true);
                Append(fakeIpVerified
                    ? "CFG правила helper обновлены live, legacy URLTest/wintun не требуются"
                    : "WARN sing-box перезагружен, но fake-ip deriprep.com не подтвердился");
                // This runs after the reload whether the fake-ip check passed or not.
                lastPersistentCoreRunning = coreWasRunning;
                if (fakeIpVerified)
                {
                    // The exit IP is checked only after fake-ip is confirmed. An unconfirmed
                    // ruleset would make the address meaningless.
                    var exitIp = QueryExitIp();
                    var exitSummary = IPAddress.TryParse(exitIp, out _)
                        ? exitIp
                        : "<failed>";
                    Append("CFG exit IP after helper rule reload: " + exitSummary);
                    if (settings.proxyRouteGuard)
                    {
                        if (IsExpectedProxyExitIp(exitIp))
                        {
                            Append("INFO guard OK • VPS exit after helper rule reload: " + exitIp);
                        }
                        else
                        {
                            Append("WARN guard ВНИМАНИЕ • exit IP after helper rule reload = "
                                   + exitSummary
                                   + ", ожидался VPS " + GetExpectedProxyIp());
                        }
                    }
                }
                else
                {
                    Append("WARN exit IP проверка пропущена: fake-ip не подтвердился");
                }

                // Only custom routing can leave open browser connections on the old route, so only
                // then is a browser reload requested.
                if (settings.domainRouting == "custom" && ShouldContainActiveRoutingChange())
                {
                    RequestBrowserReload("after helper policy update");
                }
            }
            finally
            {
                coreCommandGate.Release();
            }
        }

        internal static bool TryQueryLocalFakeIp(string domain, out bool isFake)
        {
            isFake = false;
            try
            {
                if (string.IsNullOrWhiteSpace(domain)) return false;
                var query = BuildFakeIpProbeQuery(domain);
                using (var client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = DirectErrorAggregateIdleMs;
                    client.Client.SendTimeout = DirectErrorAggregateIdleMs;
                    client.Connect(IPAddress.Loopback, 53);
                    client.Send(query, query.Length);
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var resp = client.Receive(ref remote);
                    return TryParseDnsFakeIp(resp, out isFake);
                }
            }
            catch
            {
                return false;
            }
        }

        internal static byte[] BuildFakeIpProbeQuery(string domain)
        {
            var label = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // The DNS id comes from TickCount cut to 16 bits. The unchecked cast wraps instead of
            // throwing once TickCount goes negative.
            return BuildDnsQuery(unchecked((ushort)Environment.TickCount), label);
        }

        internal static bool TryParseDnsFakeIp(byte[] response, out bool isFake)
        {
            isFake = false;
            // 12 bytes is the fixed DNS header. Anything shorter cannot be parsed.
            if (response == null || response.Length < 12) return false;
            int flags = ReadDnsUInt16(response, 2);
            // The top bit of the flags word is QR. A query echoed back is rejected.
            if ((flags & 0x8000) == 0) return false;
            int questions = ReadDnsUInt16(response, 4);
            int answers = ReadDnsUInt16(response, 6);
            int offset = 12;

            for (int i = 0; i < questions; i++)
            {
                // Each question entry is a name followed by 4 bytes of QTYPE and QCLASS.
                if (!SkipDnsName(response, ref offset) || offset + 4 > response.Length) return false;
                offset += 4;
            }

            for (int i = 0; i < answers; i++)
            {
                // Each answer entry has 10 fixed bytes after its name: type, class, TTL and
                // RDLENGTH. RDLENGTH sits at offset +8.
                if (!SkipDnsName(response, ref offset) || offset + 10 > response.Length) return false;

                int type = ReadDnsUInt16(response, offset);
                int length = ReadDnsUInt16(response, offset + 8);
                offset += 10;
                if (length < 0 || offset + length > response.Length) return false;

                // A record (type 1, 4 bytes) whose first octet is 198 and second is 18 or 19, so
                // 198.18.x.x through 198.19.x.x.
                if (type == 1 && length == 4 &&
                    response[offset] == 198 &&
                    (response[offset + 1] == 18 ||
                     response[offset + 1] == 19))
                {
                    isFake = true;
                }

                // The scan goes on past a fake match, so every answer is still bounds-checked
                // before true is returned.
                offset += length;
            }

            return true;
        }
    }
}
