/*
 * Keeps the connection UI in step with the core process and looks for software that interferes
 * with the tunnel. An unexpected core exit releases the process and its config and stops health
 * monitoring. It then either starts a reconnect loop under a fresh cancellation source or shows
 * the disconnected state. The state setters route status label, toggle button, tray menu item,
 * tray icon and tray tooltip through one method so they stay consistent. The conflict scan runs
 * four independent probes (services, drivers, processes, foreign tunnel adapters), each adding
 * keys to a shared reported set so a source is logged once, and stops or disarms sources only when
 * both the caller and the user setting allow it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NortaFen
{
    internal sealed partial class MainForm
    {

        // Событие Exited у sing-box может прийти не только из-под нашего контроля
        // (OOM, сбой, ручной kill). При включённом автовосстановлении поднимаем
        // ядро заново без участия пользователя.
        private void HandleUnexpectedCoreExit(Process exitedProcess)
        {
            // Exits raised while the core is being stopped on purpose are not unexpected, so none
            // of the recovery below runs for them.
            if (stoppingCore) return;
            // The field is cleared only if it still points at the process that exited; a newer
            // core started since then stays referenced.
            if (ReferenceEquals(core, exitedProcess))
            {
                core = null;
            }
            // Dispose failures are swallowed so cleanup still reaches the config removal and the
            // UI update.
            try { exitedProcess.Dispose(); } catch { }
            CleanupCoreConfig();
            Append("WARN sing-box неожиданно завершил работу.");
            // Cancelling here disposes and nulls the old source, so the reconnect below gets a
            // fresh token instead of an already cancelled one.
            CancelHealthMonitor();
            // Reconnect only when the user enabled it, did not ask to disconnect and the app is
            // not closing; any other case falls back to the disconnected state.
            if (settings.autoReconnect && !manualDisconnect && !isExiting)
            {
                SetReconnecting("Связь потеряна — переподключение…");
                Notify("Связь потеряна — переподключение…", BrandDanger);
                // The reconnect loop reuses the health-monitor token field, so a later
                // CancelHealthMonitor also cancels the reconnect attempts.
                healthCts = new CancellationTokenSource();
                RunInBackground(() => AttemptReconnectAsync(healthCts.Token));
            }
            else
            {
                SetDisconnected("Ядро остановлено");
            }
        }

        private void Notify(string text)
        {
            Notify(text, null);
        }

        private void Notify(string text, Color? statusColor)
        {
            Append("INFO UI • " + text);
        }

        // Приводит кнопку к палитре бренда: режим «Отключить» или «Подключить».
        private void SetTogglePalette(bool disconnectMode)
        {
            // Disconnect mode takes the danger palette and connect mode the accent palette; both
            // keep white text and icon and no border.
            if (disconnectMode)
            {
                toggle.BackColor = BrandDanger;
                toggle.HoverBackColor = BrandDangerHover;
                toggle.PressedBackColor = Color.FromArgb(173, 51, 59);
                toggle.BorderColor = Color.Transparent;
                toggle.ForeColor = Color.White;
                toggle.IconColor = Color.White;
            }
            else
            {
                toggle.BackColor = BrandAccent;
                toggle.HoverBackColor = BrandAccentHover;
                toggle.PressedBackColor = Color.FromArgb(7, 132, 105);
                toggle.BorderColor = Color.Transparent;
                toggle.ForeColor = Color.White;
                toggle.IconColor = Color.White;
            }
            // Invalidate forces a repaint so the new colors appear at once rather than at the next
            // incidental paint.
            toggle.Invalidate();
        }

        // Одна операция для основных состояний подключения:
        // текст + цвет статуса + текст кнопки + цвет кнопки + подсказка в трее.
        private void ApplyPrimaryConnectionState(string text, Color color,
            bool connected, string trayText)
        {
            // The bullet is part of the label text, and the same color drives both the label and
            // the tray icon.
            status.Text = "●  " + text;
            status.ForeColor = color;
            // One flag selects both the button caption and its palette, so caption and colors
            // always match; the tray menu item mirrors the caption.
            toggle.Text = connected ? "Отключить" : "Подключить";
            SetTogglePalette(connected);
            trayToggle.Text = connected ? "Отключить" : "Подключить";
            SetTrayStatusIcon(color);
            tray.Text = trayText;
        }

        private void SetConnecting(string text)
        {
            uiToolTip.SetToolTip(status, "Connection setup is in progress.");
            // Passes connected as false, so during setup the button still reads as connect and
            // keeps the accent palette, while the status shows the warning color.
            ApplyPrimaryConnectionState(text, BrandWarning, false,
                "evleVex — подключение…");
            Append("LINK • CONNECTING • protected link setup is in progress.");
        }

        private void SetReconnecting(string text)
        {
            // Bumps connectionGeneration first, then shows the lost-link state in the danger color
            // with the button back in connect mode.
            connectionGeneration++; uiToolTip.SetToolTip(status, "The protected link is currently unavailable."); ApplyPrimaryConnectionState(text, BrandDanger, false, "evleVex — связь потеряна"); Append("LINK • LOST • protected link is unavailable; reconnect policy is active.");
        }

        private void StartHealthMonitor()
        {
            // The previous monitor's token is cancelled and disposed before a new source replaces
            // the field.
            CancelHealthMonitor();
            healthCts = new CancellationTokenSource();
            RunInBackground(() => HealthMonitorAsync(healthCts.Token));
        }

        private void CancelHealthMonitor()
        {
            // A null field means there is nothing to cancel, so a second call in a row does
            // nothing.
            if (healthCts == null)
            {
                return;
            }
            // Cancel can throw if registered callbacks throw; disposing and clearing the field
            // still happen afterwards.
            try { healthCts.Cancel(); } catch { }
            healthCts.Dispose();
            healthCts = null;
        }

        private Task ScanConflictSourcesAsync(bool applyKills)
        {
            // Runs the WMI queries and process enumeration on the thread pool so the calling
            // thread is not blocked.
            return Task.Run(() => ScanConflictSources(applyKills));
        }

        private void ScanConflictSources(bool applyKills)
        {
            // Stopping anything needs both the caller's request and the user's setting; a
            // report-only scan passes false.
            var killsAllowed = applyKills && settings.killConflicts;
            var newFindings = 0;
            // Each probe has its own try, so a failure in one, such as a WMI error, is logged and
            // the remaining probes still run.
            try
            {
                newFindings += ScanConflictServices(killsAllowed);
            }
            catch (Exception ex)
            {
                Append("WARN КОНФЛИКТЫ • сбой сканирования служб: " + DescribeException(ex));
            }
            try
            {
                newFindings += ScanConflictDrivers(killsAllowed);
            }
            catch (Exception ex)
            {
                Append("WARN КОНФЛИКТЫ • сбой сканирования драйверов: " + DescribeException(ex));
            }
            try
            {
                newFindings += ScanConflictProcesses(killsAllowed);
            }
            catch (Exception ex)
            {
                Append("WARN КОНФЛИКТЫ • сбой сканирования процессов: " + DescribeException(ex));
            }
            try
            {
                newFindings += ScanForeignTunAdapters();
            }
            catch (Exception ex)
            {
                Append("WARN КОНФЛИКТЫ • сбой сканирования адаптеров: " + DescribeException(ex));
            }
            // Only keys newly added to reportedConflictKeys during this pass are counted, so
            // repeated scans stay quiet about known sources; the hint text depends on whether
            // kills were allowed.
            if (newFindings > 0)
            {
                Append("INFO КОНФЛИКТЫ • новых источников помех: " + newFindings +
                       (killsAllowed
                           ? "; автокиллер активен — остановленные службы и снятые автозапуски перечислены выше."
                           : ". В Настройках есть чекбокс «Автокиллер конфликтных сервисов» — включите его, чтобы evleVex останавливал такие источники сам."));
            }
        }

        private void AppendConflictFinding(string what, string danger, string recommendation)
        {
            // Each finding takes three log lines: what was found, its danger and the
            // recommendation.
            Append("WARN КОНФЛИКТ • " + what);
            Append("WARN КОНФЛИКТ •   Чем грозит: " + danger);
            Append("WARN КОНФЛИКТ •   Рекомендация: " + recommendation);
        }

        private static bool IsConflictToken(string text)
        {
            // Lowercases the text and returns true on the first configured token it contains; null
            // is treated as empty.
            var lower = (text ?? "").ToLowerInvariant();
            foreach (var token in ConflictServiceTokens)
            {
                if (lower.Contains(token)) return true;
            }
            return false;
        }

        private string DescribeConflictDanger(string name)
        {
            // One specific injector name gets a detailed description; any other name gets the
            // generic one.
            if ((name ?? "").ToLowerInvariant().Contains("goodbyedpi"))
            {
                return "подменяет ClientHello с фейковым SNI www.w3.org прямо поверх нашего TUN: проверено A/B — с GoodbyeDPI ютуб по туннелю не открывается (000), после остановки — 200 за 1.5 с, в pcap видны инъецированные пакеты.";
            }
            return "фейковые пакеты от такого инъектора попадают внутрь нашего TUN и рвут TLS-соединения защищённых доменов (youtube/чёрные списки) — диагностика покажет обрывы при живом транспорте.";
        }

        // Службы-инъекторы (GoodbyeDPI, zapret, WinDivert-владельцы). Если у
        // службы Auto-запуск — после перезагрузки она вернётся, поэтому
        // автокиллер не только останавливает её, но и снимает автозапуск.
        private int ScanConflictServices(bool killsAllowed)
        {
            var newFindings = 0;
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, DisplayName, State, StartMode, PathName FROM Win32_Service"))
            using (var services = searcher.Get())
            {
                foreach (ManagementObject service in services)
                {
                    var name = Convert.ToString(service["Name"]);
                    var display = Convert.ToString(service["DisplayName"]);
                    // Name and display name are joined with a space so a token can match either of
                    // them.
                    if (!IsConflictToken(name + " " + display)) continue;

                    var state = Convert.ToString(service["State"]);
                    var startMode = Convert.ToString(service["StartMode"]);
                    // Only the report depends on this key being new; the stop or disarm below runs
                    // on every scan for a matching service.
                    if (reportedConflictKeys.Add("svc:" + name))
                    {
                        newFindings++;
                        // Example: Name "abc" and DisplayName "ABC" compare equal ignoring case,
                        // so the label is just abc; a differing display name is appended in
                        // quotes.
                        var label = string.Equals(display, name, StringComparison.OrdinalIgnoreCase)
                            ? name
                            : name + " (\"" + display + "\")";
                        var finding = "служба-инъектор пакетов " + label + ": состояние=" + state + ", автозапуск=" + startMode +
                                      " (установлена: " + Convert.ToString(service["PathName"]) + ")";
                        AppendConflictFinding(
                            finding,
                            DescribeConflictDanger(name),
                            killsAllowed
                                ? "автокиллер активен — evleVex остановит эту службу и снимет автозапуск сам."
                                : "sc.exe stop " + name + " и sc.exe config " + name + " start= demand — либо включите чекбокс «Автокиллер конфликтных сервисов» в Настройках.");
                    }
                    // A running service is stopped and, if Auto, disarmed; a stopped Auto service
                    // is only disarmed so it cannot return after a reboot; any other stopped
                    // service is left alone.
                    if (killsAllowed)
                    {
                        if (string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase))
                        {
                            KillConflictService(name, startMode);
                        }
                        else if (string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase))
                        {
                            DisarmConflictServiceAutoStart(name);
                        }
                    }
                }
            }
            return newFindings;
        }

        private void KillConflictService(string name, string startMode)
        {
            // The name is quoted before reaching sc.exe; a failed stop is logged with the manual
            // command to run.
            var stopOk = RunScCommand("stop " + QuoteServiceName(name));
            Append(stopOk
                ? "АВТОКИЛЛЕР • служба " + name + " остановлена — её инъекции больше не искажают трафик в нашем TUN."
                : "WARN АВТОКИЛЛЕР • не удалось остановить службу " + name + " — выполните вручную: sc.exe stop " + name);
            // Disarming is attempted even when the stop failed, so the service at least stays off
            // after a reboot.
            if (string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                DisarmConflictServiceAutoStart(name);
            }
        }

        private void DisarmConflictServiceAutoStart(string name)
        {
            // sc.exe requires the space after "start="; demand switches the service to manual
            // start.
            var cfgOk = RunScCommand("config " + QuoteServiceName(name) + " start= demand");
            Append(cfgOk
                ? "АВТОКИЛЛЕР • автозапуск службы " + name + " отключён (Auto → demand), чтобы после перезагрузки она не вернулась. Вернуть: sc.exe config " + name + " start= auto"
                : "WARN АВТОКИЛЛЕР • не удалось снять автозапуск у " + name + " — выполните вручную: sc.exe config " + name + " start= demand");
        }

        private static string QuoteServiceName(string name)
        {
            // Embedded double quotes are removed before wrapping, so the name always stays one
            // quoted argument.
            return "\"" + (name ?? "").Replace("\"", "") + "\"";
        }

        // Таймаут защищает от зависшего sc.exe: через 15 секунд процесс убивается.
        private static bool RunScCommand(string arguments)
        {
            // Any launch failure, timeout or nonzero exit code yields false; callers log it and
            // carry on.
            try
            {
                var info = new ProcessStartInfo("sc.exe", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(info))
                {
                    if (process == null) return false;
                    // Waits up to 15000 ms; on timeout the process is killed and the command
                    // counts as failed.
                    if (!process.WaitForExit(15000))
                    {
                        try { process.Kill(); } catch { }
                        return false;
                    }
                    // Exit code 0 is success; the tool's output is not captured.
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        // Драйвер WinDivert — транспорт для инъекторного софта: сообщаем о
        // найденных файлах WinDivert*.sys и о загруженных копиях драйвера.
        private int ScanConflictDrivers(bool killsAllowed)
        {
            var newFindings = 0;
            // Resolved at run time from the Windows folder, for example
            // C:\Windows\System32\drivers.
            var driversDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "drivers");
            var driverFiles = Directory.GetFiles(driversDir, "WinDivert*.sys");
            // The key uses only the first matching file name, so one finding covers all files; a
            // different first file on a later scan is reported again.
            if (driverFiles.Length > 0 &&
                reportedConflictKeys.Add("driver:" + Path.GetFileName(driverFiles[0])))
            {
                newFindings++;
                AppendConflictFinding(
                    "драйвер WinDivert установлен: " + Path.GetFileName(driverFiles[0]) +
                    " (файлов WinDivert*.sys: " + driverFiles.Length + ")",
                    "это транспорт для DPI-инъекторов: любой запущенный GoodbyeDPI/zapret грузит его и подменяет пакеты уже поверх нашего TUN.",
                    "сам файл автокиллер не удаляет (системный); важно, чтобы инъекторы не работали — служб-виновников автокиллер останавливает и снимает с автозапуска.");
            }
            // WMI LIKE uses % as the wildcard; only drivers whose state is Running go on to be
            // reported.
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, State FROM Win32_SystemDriver WHERE Name LIKE '%WinDivert%'"))
            using (var drivers = searcher.Get())
            {
                foreach (ManagementObject driver in drivers)
                {
                    var name = Convert.ToString(driver["Name"]);
                    var state = Convert.ToString(driver["State"]);
                    if (!string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase)) continue;
                    // The unload attempt sits inside the first-report branch, so a running driver
                    // is stopped at most once per key, unlike services, which are retried every
                    // scan.
                    if (reportedConflictKeys.Add("drvrun:" + name))
                    {
                        newFindings++;
                        AppendConflictFinding(
                            "драйвер " + name + " загружен и работает (Running)",
                            "пока он загружен, инъектор активен и искажает трафик в нашем TUN.",
                            killsAllowed
                                ? "автокиллер попытается выгрузить драйвер: sc.exe stop " + name
                                : "остановите службу-владельца (например sc.exe stop GoodbyeDPI) — драйвер выгрузится сам.");
                        // A failed unload writes nothing; only success is logged.
                        if (killsAllowed && RunScCommand("stop " + QuoteServiceName(name)))
                        {
                            Append("АВТОКИЛЛЕР • драйвер " + name + " выгружен.");
                        }
                    }
                }
            }
            return newFindings;
        }

        private int ScanConflictProcesses(bool killsAllowed)
        {
            var newFindings = 0;
            // Names are looked up without the .exe extension, as GetProcessesByName expects.
            foreach (var processName in ConflictProcessNames)
            {
                Process[] running;
                try
                {
                    // A lookup failure for one name skips it without aborting the loop over the
                    // other names.
                    running = Process.GetProcessesByName(processName);
                }
                catch
                {
                    continue;
                }
                foreach (var process in running)
                {
                    try
                    {
                        // The key includes the pid, so a restarted process with a new pid is
                        // reported again.
                        if (reportedConflictKeys.Add("proc:" + processName + ":" + process.Id))
                        {
                            newFindings++;
                            var finding = "процесс " + processName + ".exe (pid " + process.Id +
                                          ") выполняется прямо сейчас";
                            AppendConflictFinding(
                                finding,
                                DescribeConflictDanger(processName),
                                killsAllowed
                                    ? "автокиллер сейчас завершит этот процесс."
                                    : "завершите процесс и уберите его автозапуск — либо включите автокиллер в Настройках.");
                        }
                        // The kill runs on every scan for a matching process, including ones
                        // already reported.
                        if (killsAllowed)
                        {
                            process.Kill();
                            Append("АВТОКИЛЛЕР • процесс " + processName + ".exe (pid " + process.Id + ") завершён.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged only when a kill was allowed; in report-only mode they
                        // stay silent.
                        if (killsAllowed)
                        {
                            Append("WARN АВТОКИЛЛЕР • не удалось завершить " + processName + ": " + ex.Message);
                        }
                    }
                    finally
                    {
                        // Every Process object from the lookup is disposed, whether or not it was
                        // killed or threw.
                        try { process.Dispose(); } catch { }
                    }
                }
            }
            return newFindings;
        }

        private int ScanForeignTunAdapters()
        {
            var newFindings = 0;
            // NetConnectionStatus = 2 limits the query to connected adapters.
            using (var searcher = new ManagementObjectSearcher(
                "SELECT NetConnectionID, Name FROM Win32_NetworkAdapter WHERE NetConnectionStatus = 2"))
            using (var adapters = searcher.Get())
            {
                foreach (ManagementObject adapter in adapters)
                {
                    var connectionId = Convert.ToString(adapter["NetConnectionID"]);
                    var name = Convert.ToString(adapter["Name"]);
                    // The app's own adapter, matched by its connection id ignoring case, is
                    // skipped before token matching.
                    if (string.Equals(connectionId, "evlevex", StringComparison.OrdinalIgnoreCase)) continue;
                    // Example: connection id "Tun" and name "X" join to "Tun X", which lowercases
                    // to contain "tun ", so the adapter is flagged.
                    if (!LooksLikeForeignTun(connectionId + " " + name)) continue;
                    // Without a connection id the bare name is the label; the key uses the label,
                    // so a renamed adapter is reported again.
                    var label = string.IsNullOrEmpty(connectionId) ? name : connectionId + " (\"" + name + "\")";
                    if (reportedConflictKeys.Add("tun:" + label))
                    {
                        newFindings++;
                        AppendConflictFinding(
                            "подключён чужой VPN/TUN-адаптер: " + label,
                            "два стека TUN одновременно борются за маршруты и DNS: трафик может уходить мимо нашего канала или рваться на границе интерфейсов.",
                            "отключите параллельный VPN/TUN на время работы evleVex (наш собственный адаптер evlevex автокиллер не трогает).");
                    }
                }
            }
            return newFindings;
        }

        private static bool LooksLikeForeignTun(string text)
        {
            var lower = (text ?? "").ToLowerInvariant();
            // Separators in "tun ", "-tun" and "tap-" keep words that merely contain those
            // letters, such as "fortune", from matching.
            var tokens = new[] { "tun ", "-tun", "tap-", "wintun", "wireguard", "nordlynx", "openvpn", "tailscale", "zerotier" };
            foreach (var token in tokens)
            {
                if (lower.Contains(token)) return true;
            }
            return false;
        }

    }
}
