/*
 * Recovers a lost tunnel in a loop with growing delays. Each pass waits, looks for a reachable
 * transport endpoint, stops a running core, takes the shared connect guard, starts the core and
 * checks that services answer. The shared flags manualDisconnect and isExiting and the
 * cancellation token are checked between awaits, so a user disconnect or app exit stops the loop.
 * AttemptReconnectAsync wraps the loop and restarts the health monitor on success, or shows the
 * disconnected state otherwise.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace NortaFen
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only after the core has started and the last cancel, disconnect and exit
        /// check has passed. It returns false on cancellation, user disconnect, exit, or when
        /// another connect holds the guard. autoReconnecting stays set for the whole call and is
        /// cleared in the outer finally.
        /// </summary>
        private async Task<bool> AutoReconnectAsync(CancellationToken token)
        {
            autoReconnecting = true;
            int attempt = 0;
            // delay is the wait before the next attempt. It doubles after each failed pass, up to
            // ReconnectMaxDelayMs, and from attempt 5 on it becomes ReconnectCooldownDelayMs.
            int delay = ReconnectInitialDelayMs;
            try
            {
                while (!token.IsCancellationRequested && !manualDisconnect && !isExiting)
                {
                    attempt++;
                    string reconnectStatus = attempt == 1
                        ? "Связь потеряна — переподключение…"
                        : "Переподключение (попытка " + attempt + ")…";
                    SetReconnecting(reconnectStatus);
                    try
                    {
                        // Cancelling the token during this wait ends the call at once with false
                        // and leaves the core untouched.
                        await Task.Delay(delay, token);
                    }
                    catch (OperationCanceledException) { return false; }
                    // Checked again because the user may have disconnected, or the app may have
                    // begun exiting, while the loop slept.
                    if (token.IsCancellationRequested || manualDisconnect || isExiting) return false;

                    Exception lastError = null;
                    bool connectBegun = false;
                    try
                    {
                        TransportEndpoint reconnectEndpoint = await FindReachableEndpointForConnectAsync(4000);
                        // A null endpoint means none answered. That pass only grows the delay and
                        // loops again, without starting the core.
                        if (reconnectEndpoint == null)
                        {
                            // v1.5.56: нельзя запускать TUN, пока все endpoints мертвы:
                            // иначе Windows получает blackhole IPv4/IPv6 до VPN-сервера.
                            Append("Security reconnect: доступного transport endpoint пока нет; TUN остаётся fail-closed.");
                            // Example: with an initial delay of 1000 and a maximum of 8000,
                            // attempts 1 to 5 would wait 1000, 2000, 4000, 8000 and 8000. After
                            // attempt 5 fails, every later attempt waits the cooldown delay.
                            if (attempt >= 5)
                            {
                                delay = ReconnectCooldownDelayMs;
                            }
                            else if (delay < ReconnectMaxDelayMs)
                            {
                                delay = Math.Min(delay * 2, ReconnectMaxDelayMs);
                            }
                            continue;
                        }
                        bool corePresent = await CoreIsRunningAsync();
                        // A core that is still running is stopped first, so StartCoreAsync below
                        // always begins from a stopped core.
                        if (corePresent)
                        {
                            Append("Security reconnect: найден живой endpoint " + reconnectEndpoint.id + "; выполняем контролируемый restart.");
                            await StopCoreAsync("контролируемый restart авто-переподключения");
                        }
                        // If another connect is already in progress, this loop gives way to it
                        // rather than racing it, and leaves that connect's guard set.
                        connectBegun = TryBeginConnect();
                        if (!connectBegun)
                        {
                            Append("WARN Соединение уже устанавливается — прерываем авто-переподключение.");
                            return false;
                        }
                        Append("===== АВТО-ПЕРЕПОДКЛЮЧЕНИЕ (попытка " + attempt + ") =====");
                        SetConnecting("Переподключение (попытка " + attempt + ")…");
                        // When sessionForceRealityTransport is set, this selection step is skipped
                        // and the session keeps its forced transport.
                        if (!sessionForceRealityTransport)
                        {
                            // v1.5.23: же порядок, что и при первичном Connect (v1.5.22).
                            // Раньше авто-переподключение стартовало с passthrough независимо
                            // от сохранённого/выбранного режима — после обрыва обход терял
                            // сайты из списка, пока пользователь вручную не переключал режим.
                            await SelectInitialSessionTransportAsync(reconnectEndpoint);
                        }
                        await StartCoreAsync();
                        await ReportRuntimeReadinessAsync();
                        // A verification exception is turned into a warning here, so a started
                        // transport still counts as a successful reconnect.
                        SetConnectedPendingVerification();
                        bool reconnected = false;
                        try
                        {
                            await EnsureVideoTransportAsync();
                            reconnected = await VerifyConnectivityAsync();
                        }
                        catch (Exception e)
                        {
                            reconnected = false;
                            Append("WARN VERIFY • reconnect transport is up, but service verification failed: " + DescribeException(e));
                        }
                        // Checked again because verification takes time. If the user cancelled
                        // meanwhile, the newly started core is stopped before the call returns
                        // false.
                        if (token.IsCancellationRequested || manualDisconnect || isExiting)
                        {
                            await StopCoreAsync("авто-переподключение отменено после проверки канала");
                            return false;
                        }
                        // reconnected only chooses the connected state and the messages. The
                        // method still returns true when some services were not confirmed.
                        SetConnected(reconnected);
                        manualDisconnect = false;
                        Append(reconnected ? "====== Канал восстановлен ======" : "====== Транспорт восстановлен, но не все сервисы подтверждены ======");
                        Notify(reconnected ? "Канал восстановлен" : "Канал восстановлен • есть замечания автопроверки", BrandAccent);
                        return true;
                    }
                    catch (Exception e)
                    {
                        // Any failure while probing, stopping, starting or reporting readiness
                        // ends up here. The no-endpoint continue skips the cleanup block below.
                        lastError = e;
                    }
                    finally
                    {
                        // This runs on every exit from the try, including the early returns, so
                        // the connect guard that this loop set never stays set.
                        if (connectBegun) connectInProgress = false;
                    }

                    if (lastError != null)
                    {
                        Append("WARN Авто-переподключение не удалось: " + lastError.Message);
                        // Errors from the stop itself are swallowed, so a failed cleanup cannot
                        // end the retry loop.
                        try { await StopCoreAsync("ошибка авто-переподключения: " + lastError.GetType().Name); } catch { }
                        if (attempt >= 5)
                        {
                            delay = ReconnectCooldownDelayMs;
                        }
                        else if (delay < ReconnectMaxDelayMs)
                        {
                            delay = Math.Min(delay * 2, ReconnectMaxDelayMs);
                        }
                    }
                }
                // Reached only when the loop condition fails: the token was cancelled, the user
                // disconnected, or the app is exiting.
                return false;
            }
            finally
            {
                autoReconnecting = false;
            }
        }
        private async Task AttemptReconnectAsync(CancellationToken token)
        {
            bool reconnected = await AutoReconnectAsync(token);
            if (reconnected)
            {
                // The health monitor is restarted only if no cancel, disconnect or exit happened
                // after the reconnect returned.
                if (!token.IsCancellationRequested && !manualDisconnect && !isExiting)
                {
                    StartHealthMonitor();
                }
            }
            else if (!manualDisconnect && !isExiting)
            {
                // Reached after a cancelled token or a busy connect guard, but not after a user
                // disconnect or exit.
                SetDisconnected("Переподключение отменено");
            }
        }
    }
}
