/*
 * Main-window event handlers and a nested picker dialog for a client that drives a persistent core
 * process. The picker fills a list with running executables and returns the chosen path. The
 * startup routine, the status timer, and the toggle button and tray item all share
 * connectInProgress, manualDisconnect, lastPersistentCoreRunning and corporateGatewayMode. The
 * startup attach holds connectInProgress until its finally block, and the timer skips every tick
 * while that flag is set, so the two never probe the core at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        private sealed partial class ProcessPickerDialog : Form
        {
            /// <summary>
            /// Reads the executable path from the first selected row's Tag. With no selection or an
            /// empty path the dialog stays open; otherwise it closes with OK, and SelectedPath
            /// holds the path.
            /// </summary>
            private void AcceptSelection()
            {
                if (list.SelectedItems.Count == 0)
                    return;
                SelectedPath = Convert.ToString(list.SelectedItems[0].Tag) ?? "";
                if (SelectedPath.Length == 0)
                    return;
                DialogResult = DialogResult.OK;
                Close();
            }

            private void ReloadProcesses()
            {
                // BeginUpdate stops the list repainting row by row, and the outer finally always
                // calls EndUpdate, so the list redraws even if enumeration throws.
                list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    // Deduplicates by path, ignoring case. Processes are sorted by name, so when
                    // several share one executable only the first is listed, with that process's
                    // PID.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var process in Process.GetProcesses().OrderBy(x => x.ProcessName, StringComparer.OrdinalIgnoreCase))
                    {
                        // Reading MainModule can throw for processes this one cannot open; the
                        // empty catch drops those rows instead of aborting the whole list.
                        try
                        {
                            // Leaves this program itself out of the list.
                            if (process.Id == Process.GetCurrentProcess().Id)
                                continue;
                            var path = process.MainModule != null ? process.MainModule.FileName : "";
                            if (string.IsNullOrWhiteSpace(path)) continue;
                            // Keeps only paths ending in .exe; processes with no readable module
                            // path were already skipped.
                            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!seen.Add(path)) continue;
                            var item = new ListViewItem(process.ProcessName);
                            item.SubItems.Add(process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            item.SubItems.Add(path);
                            // The Tag carries the full path that AcceptSelection reads back.
                            item.Tag = path;
                            list.Items.Add(item);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Every Process object is disposed whether or not it was listed, and a
                            // failed dispose is ignored.
                            try { process.Dispose(); } catch { }
                        }
                    }
                }
                finally
                {
                    list.EndUpdate();
                }
            }

            private void OnAcceptClick(object sender, EventArgs e)
            {
                AcceptSelection();
            }

            private void OnListDoubleClick(object sender, EventArgs e)
            {
                AcceptSelection();
            }

            private void OnRefreshClick(object sender, EventArgs e)
            {
                ReloadProcesses();
            }

            /// <summary>
            /// The list is built when the dialog is first shown and again on each Refresh click, so
            /// it reflects processes running at that moment.
            /// </summary>
            private void OnDialogShown(object sender, EventArgs e)
            {
                ReloadProcesses();
            }
        }
        /// <summary>
        /// Plain data holder with fields only and no behaviour of its own.
        /// </summary>
        private sealed class HttpProbeSpec
        {
            internal string Name;
            internal string Url;
            internal int RequiredPayloadBytes;
            internal string[] ExpectedMarkers;
            internal bool Advisory;
        }

        private void UpdateLogMenuItems(
            ToolStripMenuItem logCopySelectionItem,
            ToolStripMenuItem logCopyVisibleItem,
            ToolStripMenuItem logCopyDirectGroupItem,
            ToolStripMenuItem logOpenCoreItem,
            ToolStripMenuItem logShowCoreFolderItem)
        {
            // Each item is enabled only when its action has input: selected text, any log text, a
            // non-blank direct error group, or an existing core log file at CoreLogPath.
            logCopySelectionItem.Enabled = log.SelectionLength > 0;
            logCopyVisibleItem.Enabled = log.TextLength > 0;
            logCopyDirectGroupItem.Enabled = !string.IsNullOrWhiteSpace(lastDirectErrorGroupText);
            logOpenCoreItem.Enabled = File.Exists(CoreLogPath());
            logShowCoreFolderItem.Enabled = File.Exists(CoreLogPath());
        }

        /// <summary>
        /// Runs once at startup. It checks for a corporate gateway, loads the profile, optionally
        /// uploads device inventory, then reconciles with a core that is already running before any
        /// auto-connect.
        /// </summary>
        private async void RunStartupAttach(TabControl tabs, TabPage accountTab)
        {
            // If another connect attempt is already under way, this run only logs a warning and
            // returns; the toggle controls are left as they are.
            if (!TryBeginConnect())
            {
                Append("WARN Инициализация подключения уже выполняется — повторный запуск пропущен.");
                return;
            }
            // Both toggles stay disabled while the attach runs, so the user cannot start a second
            // connect in the middle of it.
            toggle.Enabled = false;
            trayToggle.Enabled = false;
            try
            {
                var corporateGateway = await TryEnterCorporateGatewayModeAsync("запуск клиента в корпоративной сети");
                await LoadProfileAsync();
                if (corporateGateway)
                {
                    SetCorporateGatewayConnected();
                    AppendManagedGatewayHandoffNotice();
                }
                if (deviceSession != null)
                    await TryUploadDeviceInventoryAsync(activeBootstrap);
                var status = await persistentCore.StatusAsync();
                // The core counts as running only when the status call succeeded and reported
                // running.
                lastPersistentCoreRunning = status.ok && status.running;
                if (!corporateGateway && lastPersistentCoreRunning)
                {
                    Append("Persistent evleVexCore " + (string.IsNullOrWhiteSpace(status.coreVersion) ? "?" : status.coreVersion) + " уже активен (sing-box pid " + status.pid + ") — проверяем канал перед присоединением.");
                    try
                    {
                        // A running core with no loaded profile is marked active but unverified,
                        // never Connected.
                        if (profile == null)
                        {
                            CancelHealthMonitor();
                            Append("ERROR LINK • persistent core работает со старой конфигурацией, но текущий профиль не загружен; состояние Connected запрещено.");
                            SetCoreActiveUnverified("Нет действительного профиля; активный core не подтверждён.");
                        }
                        else
                        {
                            // Allows 5000 ms to find a reachable endpoint. A null result throws,
                            // and the catch below turns that into the unverified state.
                            var endpoint = await FindReachableEndpointForConnectAsync(5000);
                            if (endpoint == null)
                                throw new TimeoutException("Ни один transport endpoint не отвечает по TCP (5 с).");
                            await SelectInitialSessionTransportAsync(endpoint);
                            Append("Persistent core: сверяем активную конфигурацию с текущим клиентом.");
                            await StartCoreAsync();
                            await ReportRuntimeReadinessAsync();
                            // The awaits above can take a while; if the user disconnected
                            // meanwhile, or the core stopped, the state is set to Disconnected
                            // instead of Connected.
                            if (manualDisconnect || !await CoreIsRunningAsync())
                            {
                                Append("Проверка существующего core завершилась после ручного отключения — состояние «Подключено» не восстанавливаем.");
                                SetDisconnected("Отключено пользователем");
                            }
                            else
                            {
                                SetConnectedPendingVerification();
                                StartHealthMonitor();
                                SchedulePostConnectVerification("startup attach");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Append("WARN Persistent core активен, но синхронизация не завершена: " + ex.Message);
                        SetCoreActiveUnverified("Persistent core активен, но защищённая связь не подтверждена.");
                    }
                }
                // With no profile and no device session but a bootstrap present, the account tab
                // is opened and the email box focused so the user can sign in.
                if (profile == null && deviceSession == null && activeBootstrap != null)
                {
                    tabs.SelectedTab = accountTab;
                    accountEmailBox.Focus();
                }
            }
            finally
            {
                connectInProgress = false;
                // In corporate gateway mode both toggles stay disabled after the attach finishes.
                toggle.Enabled = !corporateGatewayMode;
                trayToggle.Enabled = !corporateGatewayMode;
            }
            // Auto-connect runs only after the finally block has cleared connectInProgress. It
            // needs: not gateway mode, autoConnect on, no manual disconnect, a loaded profile, and
            // no core already running.
            if (!corporateGatewayMode && settings.autoConnect && !manualDisconnect && profile != null && !await CoreIsRunningAsync())
            {
                Append("Автоподключение включено — соединяемся…");
                await ToggleAsync("автоподключение");
            }
            else if (settings.autoConnect && manualDisconnect)
            {
                Append("Автоподключение не выполняется: пользователь уже запросил отключение в текущем запуске.");
            }
        }

        private async void ToggleButton_Click(object sender, EventArgs e)
        {
            await ToggleAsync("кнопка");
        }

        private async void LogLevelCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores an index outside LogLevelValues, including -1 when nothing is selected.
            if (logLevelCombo.SelectedIndex < 0 || logLevelCombo.SelectedIndex >= LogLevelValues.Length)
                return;
            settings.logLevel = LogLevelValues[logLevelCombo.SelectedIndex];
            // The new level is only stored in settings; a running core is not restarted, so the
            // log just notes that it applies on the next channel refresh.
            if (await CoreIsRunningAsync())
                Append("Уровень журнала изменён на " + settings.logLevel + "; он применится при следующем обновлении канала.");
        }

        private async void SelfTestButton_Click(object sender, EventArgs e)
        {
            await RunNetworkSelfTestAsync();
        }

        private async void CoreStatusTimer_Tick(object sender, EventArgs e)
        {
            // Ticks are async void and can overlap while an await is pending;
            // coreStatusProbeInProgress makes a tick that finds a probe in flight return at once.
            if (connectInProgress || isExiting || coreStatusProbeInProgress)
                return;
            coreStatusProbeInProgress = true;
            try
            {
                // This return still passes through the finally block, so the probe flag is cleared
                // even in gateway mode.
                if (corporateGatewayMode)
                    return;
                if (DateTime.UtcNow >= nextCorporateGatewayDiscoveryUtc)
                {
                    // Gateway discovery is rate-limited: the next check is pushed
                    // CorporateGatewayCheckIntervalMs ahead before this one runs.
                    nextCorporateGatewayDiscoveryUtc = DateTime.UtcNow.AddMilliseconds(CorporateGatewayCheckIntervalMs);
                    if (FindConfiguredManagedGateway() != null && await TryEnterCorporateGatewayModeAsync("обнаружен во время работы клиента"))
                        return;
                }
                var running = await CoreIsRunningAsync();
                // Acts only when the running state changes. If it was running and still is,
                // nothing happens; each change to running or to stopped is handled once.
                if (running == lastPersistentCoreRunning)
                    return;
                lastPersistentCoreRunning = running;
                if (running)
                {
                    Append("CORE • ATTACHED • persistent core was started by another GUI instance.");
                    // A core that appeared without this instance starting it clears
                    // manualDisconnect. The health monitor and verification start only if a
                    // profile is loaded.
                    manualDisconnect = false;
                    SetConnectedPendingVerification();
                    if (profile != null)
                    {
                        StartHealthMonitor();
                        SchedulePostConnectVerification("external core attach");
                    }
                }
                else
                {
                    CancelHealthMonitor();
                    // When the user disconnected, the stop is expected and no extra message is
                    // logged, but the state still becomes Disconnected.
                    if (!manualDisconnect)
                        Append("Persistent core остановлен другим evleVex GUI.");
                    SetDisconnected("Persistent core остановлен");
                }
            }
            finally
            {
                coreStatusProbeInProgress = false;
            }
        }

        private async void TrayToggle_Click(object sender, EventArgs e)
        {
            await ToggleAsync("трей");
        }
    }
}
