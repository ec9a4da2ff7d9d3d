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
            // Before any list has been built there is nothing to merge into, so the call is
            // skipped.
            if (builtBaseDomains.Count == 0 && builtCustomDomains.Count == 0)
            {
                return;
            }
            // Example: base [a.com] and custom [A.com, b.com] give [a.com, b.com]; the first
            // spelling seen wins.
            var definitive = builtBaseDomains
                .Concat(nextCustomDomains ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Cleared and refilled in place, so any holder of this list object sees the new
            // contents.
            activityProxyDomains.Clear();
            activityProxyDomains.AddRange(definitive);
            builtCustomDomains = new List<string>(nextCustomDomains ?? new List<string>());
        }

        private void OnDomainsEdited()
        {
            if (isExiting) return;
            var current = SnapshotDomainList();
            var normalized = new List<string>(current);
            // Sorting ignoring case makes the key independent of edit order: [b, a] and [a, b]
            // both give "a\nb".
            normalized.Sort(StringComparer.OrdinalIgnoreCase);
            var key = string.Join("\n", normalized.ToArray());
            if (string.Equals(key, lastPushedDomainsKey, StringComparison.Ordinal))
            {
                return;
            }
            // Captured before the fields are overwritten so the background apply receives the list
            // pushed last time.
            var previousPushed = lastPushedDomains;
            var wasRunning = lastPersistentCoreRunning;
            lastPushedDomainsKey = key;
            lastPushedDomains = new List<string>(normalized);

            // Saving and rebuilding happen even without a live session, so edits persist; only the
            // live push is conditional.
            SaveSettings();
            RefreshActivityDomains(current);

            if (!liveDomainsSession)
            {
                if (wasRunning)
                {
                    Append("WARN правки доменов сохранены, но живые правила helper недоступны — переподключитесь, чтобы применить их.");
                }
                return;
            }

            // The unsorted current list is sent, while lastPushedDomains keeps the sorted copy.
            var payload = current;
            var previous = previousPushed;
            var wasRunningPersistent = wasRunning;
            RunInBackground(() => ApplyDomainsLiveAsync(payload, previous, wasRunningPersistent));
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
                    // Both timeouts use DirectErrorAggregateIdleMs, so an unanswered query throws
                    // after that many milliseconds and the method returns false.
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
            // Example: " Example.COM. " becomes "example.com" before the query is built.
            var label = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // The query id is the low 16 bits of TickCount; unchecked lets the cast truncate
            // without an overflow exception.
            return BuildDnsQuery(unchecked((ushort)Environment.TickCount), label);
        }

        internal static bool TryParseDnsFakeIp(byte[] response, out bool isFake)
        {
            isFake = false;
            if (response == null || response.Length < 12) return false;
            int flags = ReadDnsUInt16(response, 2);
            // 0x8000 is the QR bit; without it the packet is a query, not a response.
            if ((flags & 0x8000) == 0) return false;
            int questions = ReadDnsUInt16(response, 4);
            int answers = ReadDnsUInt16(response, 6);
            int offset = 12;

            for (int i = 0; i < questions; i++)
            {
                if (!SkipDnsName(response, ref offset) || offset + 4 > response.Length) return false;
                offset += 4;
            }

            for (int i = 0; i < answers; i++)
            {
                // After the name come 10 fixed bytes: type, class, TTL and data length, so type is
                // at offset and length at offset + 8.
                if (!SkipDnsName(response, ref offset) || offset + 10 > response.Length) return false;

                int type = ReadDnsUInt16(response, offset);
                int length = ReadDnsUInt16(response, offset + 8);
                offset += 10;
                if (length < 0 || offset + length > response.Length) return false;

                if (type == 1 && length == 4 &&
                    response[offset] == 198 &&
                    (response[offset + 1] == 18 ||
                     response[offset + 1] == 19))
                {
                    isFake = true;
                }

                offset += length;
            }

            // True means the reply was readable; a reply with no answers returns true with isFake
            // false.
            return true;
        }
    }
}
