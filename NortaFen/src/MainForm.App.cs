/*
 * Loads the connection profile and drives the main form's connect/disconnect switch.
 * LoadProfileAsync reads bootstrap.json and asks the control-plane server for a profile through
 * FetchRemoteProfileAsync. It falls back to the cached profile or to profile.json only when the
 * failure was not an explicit denial, then sets the status line and the toggle. ToggleAsync is
 * guarded by TryBeginConnect and by the shared connectInProgress flag, which its finally block
 * clears. It loads a profile when none is held, probes endpoints and starts the core, and on any
 * failure it stops the core and resets the UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Management;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen {
    /// <summary>
    /// Главная форма: одна кнопка "Включить/Выключить" + лог + статус.
    /// </summary>
    sealed partial class MainForm : Form {

        /// <summary>
        /// Tries sources in order: the remote server, then the cached profile, then local
        /// profile.json. Whatever the outcome, it ends by setting the status text and enabling or
        /// disabling the toggle, so it can run again at any time.
        /// </summary>
        private async Task LoadProfileAsync() {
            // Cleared first so a failed attempt cannot leave an older profile that would keep the
            // toggle enabled.
            profile = null;
            status.Text = "●  Получение конфигурации";
            status.ForeColor = BrandWarning;
            endpoint.Text = "Подключаемся к vpn.control-plane.example…";
            Append("");
            Append("=== Получение конфигурации профиля ===");

            // 1) Удалённый bootstrap управляющего сервера — основной канал.
            string deniedError = null;
            // receivedDenied blocks the profile.json fallback below. deniedError actually holds
            // the message of any failure and feeds the status text.
            bool receivedDenied = false;
            string bootstrapPath = Path.Combine(baseDir, "bootstrap.json");
            // With no bootstrap.json nothing remote is tried and deniedError stays null, so the
            // status asks for a reinstall.
            if (File.Exists(bootstrapPath)) {
                Bootstrap bootstrap = null;
                try {
                    Append("Запрашиваем профиль у управляющего сервера…");
                    bootstrap = ReadJson<Bootstrap>(bootstrapPath);
                    ValidateBootstrap(bootstrap);
                    activeBootstrap = bootstrap;
                    if (deviceSession != null) TryMigrateLegacyBootstrapToPublicTrust(bootstrap);
                    // Migration may replace activeBootstrap. Re-reading it makes the fetch use the
                    // migrated bootstrap, and the original is kept if activeBootstrap came back
                    // null.
                    bootstrap = activeBootstrap ?? bootstrap;
                    // A malformed URL only leaves controlPlaneHost unchanged; the fetch below
                    // still runs.
                    try { controlPlaneHost = new Uri(bootstrap.controlPlaneUrl).Host; } catch {}
                    profile = await FetchRemoteProfileAsync(bootstrap).ConfigureAwait(true);
                    profileSource = "vpn.control-plane.example";
                    Append("Профиль получен: " + profile.name + " (" + EffectiveEndpoints().Count + " транспортов)");
                } catch (VpnServiceDeniedException denied) {
                    // 401 or 403 from the server lands here. Deleting the cache prevents any
                    // offline fallback after an explicit refusal.
                    receivedDenied = true;
                    deniedError = denied.Message;
                    DeleteCachedProfile();
                    Append("ACCESS DENIED: " + denied.Message);
                    Append("  Защищённый кеш удалён: явный запрет сервиса нельзя обходить офлайн-профилем.");
                } catch (Exception ex) {
                    deniedError = ex.Message;
                    Append("WARN Управляющий сервер недоступен: " + ex.Message);
                    // The cache fallback needs a parsed bootstrap and a device session, so a
                    // broken bootstrap.json skips it.
                    if (bootstrap != null && deviceSession != null) {
                        Append("  Управляющий сервер недоступен — пробуем защищённый кеш…");
                        try {
                            profile = LoadCachedProfile(bootstrap);
                            profileSource = "защищённый кеш";
                            Append("Профиль из кеша: " + profile.name + " (" + EffectiveEndpoints().Count + " транспортов)");
                        } catch (Exception cacheEx) {
                            Append("WARN Кеш недоступен: " + cacheEx.Message);
                        }
                    }
                }
            }

            // 2) Локальный profile.json — резерв только для установленной сессии устройства.
            if (profile == null && !receivedDenied && deviceSession != null && File.Exists(Path.Combine(baseDir, "profile.json"))) {
                Append("Локальный profile.json: " + Path.Combine(baseDir, "profile.json"));
                LoadProfile();
            }

            if (profile != null) {
                var identity = ProfileIdentity();
                // Notifies only when a previous key exists and differs, ignoring case. For
                // example, "" to "A" stays silent on first load, while "A" to "B" notifies.
                if (lastProfileKey.Length > 0 && !string.Equals(lastProfileKey, identity, StringComparison.OrdinalIgnoreCase)) {
                    Notify("Получена новая конфигурация: " + profile.name);
                }
                lastProfileKey = identity;
                endpoint.Text = profile.name + "  •  " + EffectiveEndpoints().Count + " транспорта  •  " + profileSource;
                // Stays disabled while a connect is running, because this method is also called
                // from ToggleAsync.
                toggle.Enabled = !connectInProgress;
                status.Text = "●  Готово к подключению";
                status.ForeColor = BrandMuted;
                RefreshMasqOptions();
            } else {
                // Example: bootstrap.json is valid but there is no session.
                // FetchRemoteProfileAsync throws, activeBootstrap is already set, so the user is
                // sent to the account tab.
                bool needsLogin = deviceSession == null && activeBootstrap != null;
                if (needsLogin) {
                    status.Text = "●  Требуется вход";
                    status.ForeColor = BrandWarning;
                    endpoint.Text = "Укажите e-mail на вкладке «Аккаунт».";
                } else {
                    status.Text = "●  Конфигурация недоступна";
                    status.ForeColor = BrandDanger;
                    endpoint.Text = string.IsNullOrWhiteSpace(deniedError) ? "Не найден bootstrap.json. Переустановите приложение." : "Не удалось получить профиль: " + deniedError;
                }
                toggle.Enabled = false;
            }
        }

        /// <summary>
        /// Основной профиль доставляется control-plane.
        /// </summary>
        private async Task<Profile> FetchRemoteProfileAsync(Bootstrap bootstrap) {
            // Validated again because this method takes any bootstrap passed to it.
            ValidateBootstrap(bootstrap);
            byte[] bytes;
            using (var http = new HttpClient()) {
                http.Timeout = TimeSpan.FromSeconds(10);
                // Requires a session with a non-blank token whose deviceUid matches the current
                // one, ignoring case. Otherwise it throws, and the caller treats that as an
                // ordinary failure, not a denial.
                if (deviceSession != null && !string.IsNullOrWhiteSpace(deviceSession.deviceToken) && string.Equals(deviceSession.deviceUid, deviceUid, StringComparison.OrdinalIgnoreCase)) {
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", deviceSession.deviceToken);
                    string url = bootstrap.controlPlaneUrl.TrimEnd('/') + "/v1/profile?device_uid=" + Uri.EscapeDataString(deviceUid);
                    Append("Используется персональная авторизация устройства " + deviceUid + ".");
                    using (var response = await http.GetAsync(url)) {
                        // Only 401 and 403 become a denial, with the body appended when it can be
                        // read. Other errors surface from EnsureSuccessStatusCode.
                        if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized) {
                            string body = "";
                            try { body = await response.Content.ReadAsStringAsync(); } catch {}
                            throw new VpnServiceDeniedException(string.IsNullOrWhiteSpace(body) ? "VPN-сервис не разрешён для этого аккаунта." : "VPN-сервис не разрешён: " + body);
                        }
                        response.EnsureSuccessStatusCode();
                        bytes = await response.Content.ReadAsByteArrayAsync();
                    }
                } else {
                    throw new InvalidOperationException("Для получения профиля требуется вход по e-mail.");
                }
            }
            Append("Профиль получен с " + bootstrap.controlPlaneUrl + " (" + bytes.Length + " байт).");
            // The cache is written only after the envelope validates, so a bad response never
            // replaces the cached profile.
            var selected = ValidateEnvelope(bytes, bootstrap);
            SaveCachedEnvelope(bytes);
            return selected;
        }

        private async Task ToggleAsync(string source) {
            // When the guard fails, the return happens before the try, so this call's finally does
            // not clear connectInProgress, which belongs to the operation already running.
            if (!TryBeginConnect()) {
                Append("WARN Операция подключения/отключения уже выполняется — запрос «" + source + "» пропущен.");
                return;
            }
            toggle.Enabled = false;
            trayToggle.Enabled = false;
            try {
                CancelHealthMonitor();
                // In corporate gateway mode the switch only re-marks the connection as connected
                // and restarts gateway monitoring. The core is not started.
                if (corporateGatewayMode) {
                    SetCorporateGatewayConnected();
                    StartCorporateGatewayMonitor();
                    return;
                }
                // A configured managed gateway is checked before the personal channel. If the form
                // can switch to gateway mode, that path wins.
                if (FindConfiguredManagedGateway() != null && await TryEnterCorporateGatewayModeAsync("проверка перед подключением персонального канала").ConfigureAwait(true)) {
                    SetCorporateGatewayConnected();
                    StartCorporateGatewayMonitor();
                    return;
                }
                // During auto-reconnect a press cancels reconnection instead of starting a new
                // connect.
                if (autoReconnecting) {
                    Append("Автопереподключение остановлено по команде пользователя.");
                    autoReconnecting = false;
                    manualDisconnect = true;
                    await StopCoreAsync("пользователь отменил автопереподключение через " + source).ConfigureAwait(true);
                    SetDisconnected("Переподключение отменено");
                    return;
                }

                // A failed status query counts as not running, so the press falls through to
                // connecting.
                bool coreRunning = await CoreIsRunningAsync().ConfigureAwait(true);
                // кнопка работает как переключатель ТОЛЬКО когда ядро реально запущено
                if (coreRunning) {
                    // Automatic post-install/post-reboot/session events are
                    // idempotent: they must never toggle an already-running core
                    // off. Only an explicit user click on the switch may disconnect.
                    if (string.Equals(source, "автоподключение", StringComparison.OrdinalIgnoreCase)) {
                        Append("Автоподключение: persistent core уже работает — отключать его не будем.");
                        manualDisconnect = false;
                        SetConnectedPendingVerification();
                        StartHealthMonitor();
                        SchedulePostConnectVerification("auto-connect existing core");
                        return;
                    }
                    // Marked as a manual stop before stopping the core.
                    manualDisconnect = true;
                    await StopCoreAsync("ручное отключение через " + source).ConfigureAwait(true);
                    return;
                }
                manualDisconnect = false;
                // Per-session transport choices are reset so every new connect starts from the
                // defaults.
                sessionVideoTransportOverrideId = "";
                sessionWebTransportOverrideId = "";
                sessionForceRealityTransport = false;
                sessionUseJumpRelay = false;

                // If loading still yields no profile, LoadProfileAsync has already set the status
                // and disabled the toggle, so returning is enough.
                if (profile == null) await LoadProfileAsync().ConfigureAwait(true);
                if (profile == null) return;
                SaveSettings();
                SetConnecting("Подключаемся…");

                Append("");
                Append("==================================================");
                Append("ПОДКЛЮЧЕНИЕ   версия " + appVersion + "   профиль: " + profile.name + "  (" + profileSource + ")");
                Append("Транспорт: " + TransportModeLabel() + "  •  доступно: " + string.Join(", ", EffectiveEndpoints().Select(x => x.name + "/" + x.id)));
                Append("==================================================");
                Exception startError = null;
                try {
                    Append("Шаг 1 из 3 — проверяем TCP до transport endpoint…");
                    // 5000 ms matches the 5 s in the error text; null means no endpoint answered
                    // in time.
                    TransportEndpoint selected = await FindReachableEndpointForConnectAsync(5000).ConfigureAwait(true);
                    if (selected == null) throw new TimeoutException("Ни один transport endpoint не отвечает по TCP (5 с).");
                    Append("Шаг 1 из 3 — TCP: OK через " + selected.name + " (" + selected.server + ":" + selected.port + ")");
                    // The order matters: the transport is chosen before the core starts, and
                    // readiness is reported only after it is running.
                    await SelectInitialSessionTransportAsync(selected).ConfigureAwait(true);
                    await StartCoreAsync().ConfigureAwait(true);
                    await ReportRuntimeReadinessAsync().ConfigureAwait(true);
                    manualDisconnect = false;
                    SetConnectedPendingVerification();
                    StartHealthMonitor();
                    Notify("Подключено: " + profile.name, BrandAccent);
                    SchedulePostConnectVerification("initial connect");
                } catch (Exception ex) { startError = ex; }
                // Any failure in the steps above stops the core, even one that started partly. The
                // log records whether it was still alive and the tail of its log.
                if (startError != null) {
                    bool coreAlive = await CoreIsRunningAsync().ConfigureAwait(true);
                    Append("==================================================");
                    Append("СБОЙ ПОДКЛЮЧЕНИЯ: " + startError.GetType().Name + ": " + startError.Message);
                    Append("Ядро sing-box: " + (coreAlive ? "ещё работает" : "остановлено") + "  •  " + DateTime.Now.ToString("HH:mm:ss"));
                    AppendCoreLogTail();
                    await StopCoreAsync("ошибка подключения: " + startError.GetType().Name).ConfigureAwait(true);
                    SetDisconnected("Подключение отменено");
                    Notify("Не удалось подключиться", BrandDanger);
                }
            } finally {
                // The guard is released here. The switches stay disabled while corporate gateway
                // mode is active.
                connectInProgress = false;
                toggle.Enabled = !corporateGatewayMode;
                trayToggle.Enabled = !corporateGatewayMode;
            }
        }

        /// <summary>
        /// Any exception from the status call counts as not running.
        /// </summary>
        private async Task<bool> CoreIsRunningAsync() {
            try {
                PersistentCoreStatus coreStatus = await persistentCore.StatusAsync().ConfigureAwait(true);
                // Needs both a successful reply and a running core; ok alone is not enough.
                return coreStatus.ok && coreStatus.running;
            } catch {
                return false;
            }
        }
    }
}
