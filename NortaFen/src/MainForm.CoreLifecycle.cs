/*
 * Keeps the proxy core running and its domain list current. An edited domain list is pushed to the
 * helper, and during a live session FakeIP answers are polled to confirm each change without
 * restarting the core. StartCoreAsync writes a uniquely named temporary config, hands it to the
 * persistent core and, if the start times out, checks the config hash to see whether the core
 * accepted it anyway. HealthMonitorAsync then loops link checks and counts consecutive failures
 * before moving to reconnecting. All progress is reported through Append.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// A port of zero or less means the helper did not accept the list, so the method logs and
        /// returns without touching helperSrsPort. Every exception is caught and logged, so callers
        /// never see a failure from this method.
        /// </summary>
        private async Task ApplyDomainsLiveAsync(List<string> domains, List<string> previousDomains, bool coreWasRunning)
        {
            try
            {
                int port = await PushDomainsListAsync(domains);
                if (port <= 0)
                {
                    Append("WARN живое обновление доменов не принято: " + (string.IsNullOrWhiteSpace(lastDomainsPushError) ? "helper недоступен" : lastDomainsPushError) + "; правки вступят в силу при переподключении.");
                    return;
                }

                helperSrsPort = port;
                // When the core is not running or the session is not live, the list is only stored
                // and nothing is polled.
                if (!coreWasRunning || !liveDomainsSession)
                {
                    Append("LIVE • список доменов сохранён (" + domains.Count + "); применится при подключении.");
                    return;
                }

                // A null previous list counts as empty, so every current domain is treated as
                // added.
                List<string> previous = previousDomains ?? new List<string>();
                // Both differences ignore case, so changing only letter case or order yields no
                // added or removed domains and skips polling.
                List<string> added = domains.Except(previous, StringComparer.OrdinalIgnoreCase).ToList();
                List<string> removed = previous.Except(domains, StringComparer.OrdinalIgnoreCase).ToList();
                if (added.Count == 0 && removed.Count == 0)
                {
                    Append("LIVE • список доменов обновлён (" + domains.Count + ") без перезапуска ядра.");
                    return;
                }

                // Only the first three added and the first three removed domains are polled. Each
                // wait can take about 4.2 s, so six domains can hold this method for roughly 25 s.
                foreach (string domain in added.Take(3))
                {
                    if (await WaitForFakeIpAsync(domain, expectedFake: true))
                    {
                        Append("LIVE • «" + domain + "» уже обрабатывается: FakeIP подтверждён — без перезапуска ядра.");
                    }
                    else
                    {
                        Append("WARN «" + domain + "»: FakeIP не подтверждён за ~4 с — попробуйте переподключение.");
                    }
                }

                foreach (string domain in removed.Take(3))
                {
                    if (await WaitForFakeIpAsync(domain, expectedFake: false))
                    {
                        Append("LIVE • «" + domain + "» больше не перехватывается — без перезапуска ядра.");
                    }
                    else
                    {
                        Append("WARN «" + domain + "»: старый FakeIP ещё отвечает — правило снимается в фоне.");
                    }
                }

                // The count summary appears only when a list had more than three entries, because
                // smaller changes were already logged one domain at a time.
                if (added.Count > 3 || removed.Count > 3)
                {
                    Append("LIVE • изменения применены: +" + added.Count + " / -" + removed.Count + " доменов.");
                }
            }
            catch (Exception ex)
            {
                Append("WARN живое обновление доменов не выполнено: " + ex.Message);
            }
        }

        /// <summary>
        /// A check passes only when the query succeeds and its fake flag equals expectedFake; a
        /// failed query counts as a miss. A 700 ms delay follows every miss, including the sixth,
        /// so a domain that never matches costs six queries plus 4.2 s of waiting.
        /// </summary>
        private static async Task<bool> WaitForFakeIpAsync(string domain, bool expectedFake)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                bool isFake;
                if (TryQueryLocalFakeIp(domain, out isFake) && isFake == expectedFake)
                {
                    return true;
                }

                await Task.Delay(700);
            }

            return false;
        }

        /// <summary>
        /// Any leftover config is removed before a new path is chosen. The process id plus a GUID
        /// keeps the file name unique. PrepareLiveDomainsAsync runs before BuildConfig.
        /// </summary>
        private async Task StartCoreAsync()
        {
            Append("Шаг 2 из 3 — передаём конфигурацию persistent evleVexCore…");
            CleanupCoreConfig();
            coreConfigPath = Path.Combine(Path.GetTempPath(), "evlevex-client-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N") + ".json");
            await PrepareLiveDomainsAsync();
            string config = BuildConfig();
            // The UTF-8 bytes are written without a BOM and hashed unchanged, so the lowercase
            // 64-character hex hash describes exactly what the core reads.
            byte[] configBytes = new UTF8Encoding(false).GetBytes(config);
            File.WriteAllBytes(coreConfigPath, configBytes);
            string configHash;
            using (SHA256 sha = SHA256.Create())
            {
                configHash = BitConverter.ToString(sha.ComputeHash(configBytes)).Replace("-", "").ToLowerInvariant();
            }

            PersistentCoreStatus status = null;
            try
            {
                // Only a TimeoutException is intercepted. On a timeout the running status is
                // queried, and a matching hash (compared case-insensitively) is adopted as
                // success; otherwise the original timeout is rethrown. Other exceptions propagate
                // as they are.
                TimeoutException timeout = null;
                try
                {
                    status = await persistentCore.StartAsync(coreConfigPath);
                }
                catch (TimeoutException ex)
                {
                    timeout = ex;
                }

                if (timeout != null)
                {
                    Append("WARN start helper не ответил вовремя; проверяем, принял ли persistent core конфигурацию: " + timeout.Message);
                    PersistentCoreStatus current = await persistentCore.StatusAsync();
                    if (current.ok && current.running && string.Equals(current.configHash, configHash, StringComparison.OrdinalIgnoreCase))
                    {
                        Append("Persistent core уже запустил именно текущую конфигурацию; продолжаем без повторного start.");
                        status = current;
                    }
                    else
                    {
                        throw timeout;
                    }
                }
            }
            finally
            {
                // The temporary config is deleted on every path: success, adopted timeout, or
                // thrown error.
                CleanupCoreConfig();
            }

            // A status that is not ok or not running becomes an exception carrying the core's
            // message, and lastPersistentCoreRunning is set only after this check passes.
            if (!status.ok || !status.running)
            {
                throw new InvalidOperationException("evleVexCore: " + status.message);
            }

            lastPersistentCoreRunning = true;
            Append("Persistent evleVexCore " + (string.IsNullOrWhiteSpace(status.coreVersion) ? "?" : status.coreVersion) + " активен; sing-box pid " + status.pid + ". " + status.message);
            Append("CORE • READY • sing-box pid " + status.pid + "; configuration accepted by persistent core.");
        }

        /// <summary>
        /// Each cycle first waits HealthCheckIntervalMs, and a cancellation during that wait ends
        /// the loop quietly. The loop also stops on exit or manual disconnect, or calls
        /// SetDisconnected and stops once the core no longer runs.
        /// </summary>
        private async Task HealthMonitorAsync(CancellationToken token)
        {
            // failures counts consecutive failed checks and is reset by a healthy one.
            // healthyChecks is never reset, so when killConflicts is on the conflict scan runs on
            // the 5th, 10th, 15th healthy check and so on.
            int failures = 0;
            int healthyChecks = 0;
            while (!token.IsCancellationRequested && !isExiting)
            {
                try
                {
                    await Task.Delay(HealthCheckIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (token.IsCancellationRequested || isExiting || manualDisconnect)
                {
                    return;
                }

                if (!await CoreIsRunningAsync())
                {
                    SetDisconnected("Persistent core остановлен");
                    return;
                }

                bool healthy;
                try
                {
                    healthy = await CheckChannelAsync();
                }
                catch
                {
                    healthy = false;
                }

                if (healthy)
                {
                    failures = 0;
                    Append("LINK • HEALTHY • transport endpoint and ordinary DNS are reachable; next link check in 2 minutes.");
                    healthyChecks++;
                    if (settings.killConflicts && healthyChecks % 5 == 0)
                    {
                        try
                        {
                            ScanConflictSources(true);
                        }
                        catch (Exception ex)
                        {
                            Append("WARN КОНФЛИКТЫ • периодический скан не выполнен: " + DescribeException(ex));
                        }
                    }

                    continue;
                }

                // With HealthMaxFailures at N, the first N−1 consecutive failures are only logged,
                // and the Nth switches to reconnecting.
                failures++;
                Append("WARN LINK • HEALTH CHECK • transport endpoint or ordinary DNS failed (" + failures + " of " + HealthMaxFailures + ").");
                if (failures < HealthMaxFailures)
                {
                    continue;
                }

                Append("LINK • LOST • hard transport health failed repeatedly; selected traffic remains fail-closed while reconnect starts.");
                SetReconnecting("Транспорт недоступен — защитный режим");
                // If a reconnect attempt returns false the monitor ends. With autoReconnect off,
                // the loop continues and failures resets, so another N failures are needed before
                // the next switch.
                if (settings.autoReconnect && !await AutoReconnectAsync(token))
                {
                    return;
                }

                failures = 0;
            }
        }

        /// <summary>
        /// After a fixed 600 ms pause, the transport is probed through the jump relay (it must be
        /// configured and its banner must answer) or through any endpoint reachable within 4000 ms.
        /// </summary>
        private async Task<bool> CheckChannelAsync()
        {
            await Task.Delay(600);
            if (sessionUseJumpRelay)
            {
                if (!JumpRelayConfigured() || !await ProbeJumpRelayBannerAsync())
                {
                    return false;
                }
            }
            else
            {
                TransportEndpoint endpoint = await FindReachableEndpointAsync(4000);
                if (endpoint == null)
                {
                    return false;
                }
            }

            try
            {
                // The system resolver lookup races a 4 s delay. A lookup that loses is abandoned,
                // not cancelled, and the link counts as healthy only if at least one address comes
                // back. Any exception yields false.
                Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync("example.com");
                if (await Task.WhenAny(lookup, Task.Delay(4000)) != lookup)
                {
                    return false;
                }

                IPAddress[] addresses = await lookup;
                return addresses != null && addresses.Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
