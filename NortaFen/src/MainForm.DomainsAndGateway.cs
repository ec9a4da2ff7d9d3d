/*
 * Pushes the user's extra domains to the persistent helper core so it can serve them as a live
 * rule-set, hands traffic over to a detected corporate gateway, and logs whether TUN and loopback
 * DNS came up. PrepareLiveDomainsAsync snapshots the list and calls PushDomainsListAsync, which
 * first asks EnsureHelperDomainsSupportAsync for a helper version check; a positive port it
 * returns turns on the live session. TryEnterCorporateGatewayModeAsync probes the gateway, stops
 * the personal core, sets corporateGatewayMode and starts the monitor, and
 * CorporateGatewayMonitorAsync runs only while that flag holds. The methods share fields such as
 * lastDomainsPushError, helperSrsPort, liveDomainsSession, corporateGatewayMode and
 * lastPersistentCoreRunning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
            /// <summary>
            /// Returns the helper's rule-set port, or 0 on any failure, with the reason left in
            /// lastDomainsPushError for the caller to log. For example, an ok status with srsPort 0
            /// returns 0 and leaves the error empty, so the caller falls back to its generic text.
            /// </summary>
            private async Task<int> PushDomainsListAsync(List<string> domains)
            {
                // Cleared first so a message from an earlier attempt is not reported for this one.
                lastDomainsPushError = "";
                if (!await EnsureHelperDomainsSupportAsync())
                {
                    lastDomainsPushError = "helper младше 1.0.8";
                    return 0;
                }

                // Process id plus a fresh GUID keeps concurrent pushes from writing to the same
                // file.
                string tmp = Path.Combine(Path.GetTempPath(),
                    "evlevex-domains-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N") + ".txt");
                try
                {
                    // A null list is written as an empty file rather than failing. UTF-8 without a
                    // byte-order mark keeps the first domain line free of stray bytes.
                    File.WriteAllLines(tmp, domains ?? new List<string>(), new UTF8Encoding(false));
                    // The helper reads the file by path during this call, which is why deletion
                    // waits for the finally block.
                    PersistentCoreStatus domainStatus = await persistentCore.DomainsAsync(tmp);
                    if (domainStatus == null || !domainStatus.ok)
                    {
                        lastDomainsPushError = domainStatus == null || string.IsNullOrWhiteSpace(domainStatus.message)
                            ? "нет ответа helper"
                            : domainStatus.message;
                        return 0;
                    }
                    // A zero or negative port is reported as 0, the same value as a failure.
                    return domainStatus.srsPort > 0 ? domainStatus.srsPort : 0;
                }
                catch (Exception ex)
                {
                    lastDomainsPushError = ex.Message;
                    return 0;
                }
                finally
                {
                    // Delete errors are swallowed so cleanup cannot replace the returned port or
                    // the recorded error.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            }

            /// <summary>
            /// Resets the flags first so any failure leaves the session marked not live with no
            /// stale port.
            /// </summary>
            private async Task PrepareLiveDomainsAsync()
            {
                liveDomainsSession = false;
                helperSrsPort = 0;
                try
                {
                    List<string> domains = SnapshotDomainList();
                    int port = await PushDomainsListAsync(domains);
                    if (port <= 0)
                    {
                        Append("WARN живые домены недоступны ("
                            + (string.IsNullOrWhiteSpace(lastDomainsPushError) ? "helper не ответил" : lastDomainsPushError)
                            + ") — правки «Дополнительных доменов» вступят в силу при переподключении.");
                        return;
                    }

                    helperSrsPort = port;
                    liveDomainsSession = true;
                    // Records the list only after the helper accepted it, so the remembered list
                    // matches what was pushed.
                    RememberPushedDomains(domains);
                    Append("LIVE • Дополнительные домены обновляются без перезапуска ядра (rule-set http://127.0.0.1:" + port + "/custom-domains.srs, обновление ≤1 с).");
                }
                catch (Exception ex)
                {
                    helperSrsPort = 0;
                    liveDomainsSession = false;
                    Append("WARN подготовка живых доменов не удалась: " + ex.Message + " — правки вступят в силу при переподключении.");
                }
            }
            /// <summary>
            /// A positive result is cached in helperDomainsSupported, so later pushes skip the
            /// status call. A negative result is not cached, so each push asks the helper again and
            /// picks up an upgrade. The notice and warning flags make each message appear at most
            /// once.
            /// </summary>
            private async Task<bool> EnsureHelperDomainsSupportAsync()
            {
                if (helperDomainsSupported) return true;
                try
                {
                    PersistentCoreStatus persistentStatus = await persistentCore.StatusAsync();
                    // A null status counts as unsupported, the same as a version below 1.0.8.
                    if (persistentStatus != null && VersionAtLeast(persistentStatus.coreVersion, 1, 0, 8))
                    {
                        helperDomainsSupported = true;
                        if (!helperDomainsNoticeShown)
                        {
                            helperDomainsNoticeShown = true;
                            Append("LIVE • helper " + persistentStatus.coreVersion + ": правки «Дополнительных доменов» применяются без перезапуска ядра.");
                        }
                    }
                    else if (!helperDomainsUnsupportedWarned)
                    {
                        helperDomainsUnsupportedWarned = true;
                        Append("WARN helper " + (persistentStatus == null || string.IsNullOrWhiteSpace(persistentStatus.coreVersion) ? "неизвестной версии" : persistentStatus.coreVersion)
                            + " без живых доменов; обновите evleVexCore до 1.0.8+ — правки вступят в силу при переподключении.");
                    }
                }
                catch (Exception ex)
                {
                    lastDomainsPushError = ex.Message;
                    helperDomainsSupported = false;
                }
                return helperDomainsSupported;
            }

            /// <summary>
            /// Each pass waits the interval before probing, so the first check comes one interval
            /// after the monitor starts. While the gateway answers, the personal core is kept
            /// stopped. After enough misses the mode is left, the toggles are re-enabled and the
            /// method may reconnect.
            /// </summary>
            private async Task CorporateGatewayMonitorAsync(CancellationToken token)
            {
                // Два промаха подряд защищают от транзитного сбоя.
                int confirmations = 0;
                while (!token.IsCancellationRequested && !isExiting && corporateGatewayMode)
                {
                    try { await Task.Delay(CorporateGatewayCheckIntervalMs, token); }
                    catch (OperationCanceledException) { break; }
                    // Checked again because cancellation, exit or the mode flag may have changed
                    // during the wait.
                    if (token.IsCancellationRequested || isExiting || !corporateGatewayMode)
                        break;

                    ManagedGatewayDescriptor gateway = FindConfiguredManagedGateway();
                    bool gatewayAvailable = gateway != null && await ProbeManagedGatewayDnsAsync(gateway);
                    if (gatewayAvailable)
                    {
                        // A reachable gateway resets the miss count whether or not the stop
                        // succeeded. A failed stop only logs and is retried on the next pass.
                        if (await StopPersonalCoreForCorporateGatewayAsync())
                        {
                            confirmations = 0;
                            continue;
                        }
                        confirmations = 0;
                        Append("WARN COEXIST • GUARD • personal core неожиданно активен и пока не остановлен; повторим защитную проверку.");
                        continue;
                    }

                    // Misses must be consecutive: miss then miss leaves the mode, while miss, hit,
                    // miss does not.
                    if (++confirmations < 2)
                        continue;

                    corporateGatewayMode = false;
                    activeManagedGateway = null;
                    Append("COEXIST • LEAVE • корпоративный Gateway больше не обнаружен; персональный режим снова доступен.");
                    SetDisconnected("Корпоративная сеть недоступна");
                    toggle.Enabled = true;
                    trayToggle.Enabled = true;
                    // Reconnects only when auto-connect is on, the user had not disconnected by
                    // hand, and a profile exists.
                    if (settings.autoConnect && !manualDisconnect && profile != null)
                        await ToggleAsync("выход из корпоративной сети");
                    break;
                }
            }

            /// <summary>
            /// Returns true at once if the core is not running; otherwise true only when the helper
            /// reports ok and not running. The config is cleaned and lastPersistentCoreRunning
            /// cleared even when that status reports a failure.
            /// </summary>
            private async Task<bool> StopPersonalCoreForCorporateGatewayAsync()
            {
                if (!await CoreIsRunningAsync())
                    return true;

                Append("COEXIST • YIELD • корпоративный Gateway активен; останавливаем локальные TUN/FakeIP/DNS, чтобы исключить двойной перехват.");
                try
                {
                    PersistentCoreStatus status = await persistentCore.StopAsync();
                    Append("Persistent core: " + status.message);
                    CleanupCoreConfig();
                    lastPersistentCoreRunning = false;
                    return status.ok && !status.running;
                }
                catch (Exception ex)
                {
                    Append("WARN Не удалось остановить personal core при передаче трафика Gateway: " + ex.Message);
                    return false;
                }
            }
            private async Task<bool> TryEnterCorporateGatewayModeAsync(string reason)
            {
                ManagedGatewayDescriptor gateway = FindConfiguredManagedGateway();
                if (gateway == null || !await ProbeManagedGatewayDnsAsync(gateway))
                    return false;

                // The health monitor is cancelled before the stop, and stays cancelled if the stop
                // then fails and false is returned.
                CancelHealthMonitor();
                if (!await StopPersonalCoreForCorporateGatewayAsync())
                    return false;

                corporateGatewayMode = true;
                activeManagedGateway = gateway;
                // Cleared so that when the gateway later disappears, the monitor's auto-connect
                // check may reconnect.
                manualDisconnect = false;
                lastPersistentCoreRunning = false;
                SetCorporateGatewayConnected();
                Append("GATEWAY • DETECTED • " + reason + "; выбранный трафик обслуживает " + gateway.DisplayName + " (" + gateway.Address + ").");
                if (profile != null)
                    AppendManagedGatewayHandoffNotice();
                StartCorporateGatewayMonitor();
                return true;
            }
            /// <summary>
            /// Polls every 200 ms for about 4 s. Outside FakeIP mode udp and tcp start true, so
            /// only TUN is awaited; in FakeIP mode both loopback listeners must also be seen. The
            /// results are only logged and do not stop the connection.
            /// </summary>
            private async Task ReportRuntimeReadinessAsync()
            {
                bool fakeIp = SelectiveFakeIpMode();
                bool tunUp = false;
                bool udp = !fakeIp;
                bool tcp = !fakeIp;
                DateTime deadline = DateTime.UtcNow.AddSeconds(4);
                while (true)
                {
                    tunUp = TunInterfaceIsUp();
                    if (fakeIp) ReadLoopbackDnsListeners(out udp, out tcp);
                    if (tunUp && udp && tcp) break;
                    await Task.Delay(200);
                    // The deadline is checked after the delay, so the last probe runs just before
                    // it and the wait can reach about 4.2 s.
                    if (DateTime.UtcNow >= deadline) break;
                }

                Append(tunUp ? "TUN • UP • interface evlevex is active."
                                    : "WARN TUN • interface evlevex was not observed as UP within 4 s; persistent core is still running.");

                if (fakeIp)
                {
                    Append(udp && tcp
                        ? "DNS • READY • loopback FakeDNS listener 127.0.0.1:53 is active on UDP and TCP."
                        : "WARN DNS • loopback FakeDNS listener 127.0.0.1:53 was not fully observed on UDP/TCP.");
                    Append("FAKEIP • READY • selected names will receive 198.18.0.0/16 addresses; ordinary names remain LOCAL/SYSTEM.");
                }
            }
    }
}
