/*
 * Checks after connecting that the tunnel really carries traffic and, in auto mode, walks through
 * fallback transports until one passes. The video check first probes a real YouTube payload on the
 * current transport. In an SSH session it then tries SSH through the jump relay and then REALITY.
 * After that it rotates the live "proxy-video" selector over the video endpoints, then tries SSH
 * and REALITY through the jump relay, and finally restores the selector and throws. The web check
 * rotates the "proxy-web" selector with an HTTPS probe and pins the first endpoint that passes.
 * Both share the settings, the session override ids and sessionUseJumpRelay.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns normally as soon as any step's probe passes and MarkCurrentTransportGood runs.
        /// It throws TimeoutException when a manual transport fails or every fallback is exhausted.
        /// </summary>
        private async Task EnsureVideoTransportAsync()
        {
            // With the YouTube option off, nothing is probed or switched.
            if (!settings.youtube) { return; }
            Append("Проверяем реальный YouTube payload через выбранный Video transport…");
            try
            {
                await ProbeYouTubePayloadWithWarmupAsync(true);
                MarkCurrentTransportGood();
                return;
            }
            catch (Exception payloadEx)
            {
                Append("WARN Video transport прошёл короткий probe, но реальный YouTube payload не работает: " + payloadEx.Message);
            }

            // An empty or whitespace mode counts as "auto". Any other value is treated as a manual
            // choice and gets no fallback at all.
            string mode = string.IsNullOrWhiteSpace(settings.transportMode) ? "auto" : settings.transportMode;
            if (!string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase))
            {
                throw new TimeoutException("Выбранный вручную transport не передаёт YouTube payload.");
            }

            // Set once the session is on, or has been switched to, SSH through the jump relay, so
            // the later last-resort SSH-via-jump step is not repeated.
            bool jumpDirectAttempted = false;
            if (SshTransportEnabled())
            {
                // Direct SSH may not reach the server at all while the jump relay still works.
                // Move the active session through the jump level before REALITY.
                if (sessionUseJumpRelay) { jumpDirectAttempted = true; }
                if (!sessionUseJumpRelay && JumpRelayConfigured())
                {
                    jumpDirectAttempted = true;
                    Append("WARN TRANSPORT • FALLBACK • пробуем SSH через jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort + "…");
                    // In this file the flag pairs match their label argument: the first flag picks
                    // REALITY over SSH and the second picks the jump relay. A false return skips
                    // the probe and falls through to the REALITY fallback.
                    if (await SwitchSessionTransportAsync(false, true, "YouTube payload failed", "SSH через jump relay"))
                    {
                        // The probe runs only after a short pause following the transport switch.
                        await Task.Delay(500);
                        try
                        {
                            await ProbeYouTubePayloadWithWarmupAsync(true);
                            MarkCurrentTransportGood();
                            Append("TRANSPORT • RECOVERED • YouTube подтверждён через jump relay после отказа прямого SSH.");
                            return;
                        }
                        catch (Exception jumpPayloadEx)
                        {
                            Append("WARN TRANSPORT • jump relay тоже не передаёт payload: " + DescribeException(jumpPayloadEx));
                        }
                    }
                }

                // If the REALITY fallback is unavailable, the method throws at once and skips
                // rotation and the jump levels. If it switches but the probe fails, control
                // continues to endpoint rotation.
                if (await FallbackFromSshToRealityAsync("YouTube payload failed"))
                {
                    await Task.Delay(500);
                    try
                    {
                        await ProbeYouTubePayloadWithWarmupAsync(true);
                        MarkCurrentTransportGood();
                        Append("TRANSPORT • RECOVERED • YouTube подтверждён через REALITY после отказа SSH.");
                        return;
                    }
                    catch (Exception realityPayloadEx)
                    {
                        Append("WARN TRANSPORT • REALITY после отказа SSH тоже не передаёт payload: " + DescribeException(realityPayloadEx) + "; продолжаем ротацию и уровни jump.");
                    }
                }
                else
                {
                    throw new TimeoutException("SSH transport не передаёт YouTube payload и REALITY fallback недоступен.");
                }
            }

            List<TransportEndpoint> ordered = OrderedEndpoints("video");
            // Moves the top-ranked endpoint to the end. For example, ordered [A, B, C] gives
            // candidates [B, C, A].
            List<TransportEndpoint> candidates = ordered.Skip(1).Concat(ordered.Take(1)).ToList();
            Exception lastPayloadError = null;

            foreach (TransportEndpoint candidate in candidates)
            {
                // Set before the selector switch, so a failed candidate leaves its id in place.
                // The jump-relay steps below therefore run with the last candidate's id still set,
                // until it is cleared near the end.
                sessionVideoTransportOverrideId = candidate.id;
                Append("Video fallback: переключаем живой selector на " + candidate.name + "/" + candidate.id + " (" + candidate.serverName + ") без перезапуска TUN…");
                try
                {
                    // An exception from the selector switch, the pause or the probe all count as a
                    // failed candidate, and the loop moves on.
                    await SelectRuntimeOutboundAsync("proxy-video", TransportLeafForEndpoint(candidate.id), "YouTube payload fallback");
                    await Task.Delay(300);
                    await ProbeYouTubePayloadWithWarmupAsync(true);
                    MarkCurrentTransportGood();
                    Append("Video fallback: " + candidate.name + "/" + candidate.id + " подтверждён; YouTube временно закреплён selector-ом до следующего подключения.");
                    return;
                }
                catch (Exception candidateEx)
                {
                    lastPayloadError = candidateEx;
                    Append("WARN Video fallback " + candidate.id + " не прошёл payload-проверку: " + candidateEx.Message);
                }
            }

            // Последняя прямая линия: jump relay.
            if (JumpRelayConfigured() && HasSshCredentials() && !jumpDirectAttempted)
            {
                // Reached only when relay and SSH credentials exist and no SSH-via-jump attempt
                // happened earlier. A false switch result falls through silently to the
                // REALITY-via-jump step.
                Append("WARN TRANSPORT • FALLBACK • пробуем SSH через jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort + "…");
                if (await SwitchSessionTransportAsync(false, true, "ни один прямой Reality не передаёт payload", "SSH через jump relay"))
                {
                    await Task.Delay(500);
                    // The flag keeps MarkCurrentTransportGood outside the try, so an exception
                    // from it propagates instead of being logged as a payload failure.
                    bool jumpSSHOk = false;
                    try
                    {
                        await ProbeYouTubePayloadWithWarmupAsync(true);
                        jumpSSHOk = true;
                    }
                    catch (Exception jumpSSHEx)
                    {
                        Append("WARN TRANSPORT • SSH через jump relay тоже не передаёт payload: " + DescribeException(jumpSSHEx));
                    }
                    if (jumpSSHOk)
                    {
                        MarkCurrentTransportGood();
                        Append("TRANSPORT • RECOVERED • YouTube подтверждён через SSH через jump relay после отказа всех прямых путей.");
                        return;
                    }
                }
            }

            // Runs whenever a relay is configured, whatever was tried before.
            if (JumpRelayConfigured())
            {
                Append("WARN TRANSPORT • FALLBACK • все прямые пути исчерпаны; пробуем REALITY через jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort + "…");
                if (await SwitchSessionTransportAsync(true, true, "ни один прямой путь не передаёт payload", "REALITY через jump relay"))
                {
                    await Task.Delay(500);
                    bool jumpRealityOk = false;
                    try
                    {
                        await ProbeYouTubePayloadWithWarmupAsync(true);
                        jumpRealityOk = true;
                    }
                    catch (Exception jumpEx)
                    {
                        Append("WARN TRANSPORT • REALITY через jump relay тоже не передаёт payload: " + DescribeException(jumpEx));
                    }

                    if (jumpRealityOk)
                    {
                        MarkCurrentTransportGood();
                        Append("TRANSPORT • RECOVERED • YouTube подтверждён через REALITY через jump relay.");
                        return;
                    }

                    // After a failed REALITY-via-jump probe the session is moved back to direct
                    // REALITY/TCP. A restore error is only logged, so the final TimeoutException
                    // is still reached.
                    try
                    {
                        await SwitchSessionTransportAsync(true, false, "jump relay REALITY не подтвердился", "REALITY/TCP");
                    }
                    catch (Exception restoreEx)
                    {
                        Append("WARN TRANSPORT • не удалось вернуть прямой REALITY: " + DescribeException(restoreEx));
                    }
                }
            }

            // Clears the pin and points "proxy-video" back at the current top-ranked video
            // endpoint. A selector error here is logged, not thrown.
            sessionVideoTransportOverrideId = "";
            try
            {
                TransportEndpoint autoCandidate = OrderedEndpoints("video").FirstOrDefault();
                if (autoCandidate != null)
                {
                    await SelectRuntimeOutboundAsync("proxy-video", TransportLeafForEndpoint(autoCandidate.id), "возврат к role-preferred transport");
                }
            }
            catch (Exception restoreSelectorEx)
            {
                Append("WARN Не удалось вернуть proxy-video в auto-video: " + restoreSelectorEx.Message);
            }

            // Only the last rotation error is quoted, not the jump-relay errors. lastPayloadError
            // stays null only when there were no candidates at all.
            throw new TimeoutException("Ни один Reality transport не передаёт реальный YouTube payload" + (lastPayloadError == null ? "." : ": " + lastPayloadError.Message));
        }

        /// <summary>
        /// Returns without checking for SSH sessions or a manual transport mode. Only auto mode
        /// with REALITY endpoints is probed.
        /// </summary>
        private async Task EnsureWebTransportAsync()
        {
            if (SshTransportEnabled()) { return; }
            string mode = string.IsNullOrWhiteSpace(settings.transportMode) ? "auto" : settings.transportMode;
            if (!string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase)) { return; }
            Exception lastError = null;
            // Unlike the video rotation, endpoints are tried in their ranked order, starting with
            // the first.
            foreach (TransportEndpoint candidate in OrderedEndpoints("web"))
            {
                Append("Web fallback: проверяем " + candidate.name + "/" + candidate.id + " (" + candidate.serverName + ") полноценным HTTPS через selective TUN…");
                try
                {
                    await SelectRuntimeOutboundAsync("proxy-web", TransportLeafForEndpoint(candidate.id), "Web HTTPS health selection");
                    await Task.Delay(300);
                    // The probe target is a public trace page whose body lists the client address
                    // as "ip=".
                    await ProbeHttpAsync("https://cloudflare-dns.com/cdn-cgi/trace", 16, null, new string[] { "ip=" });
                    // The override is recorded only after the probe passes, so a failed candidate
                    // never stays pinned.
                    sessionWebTransportOverrideId = candidate.id;
                    Append("Web fallback: " + candidate.name + "/" + candidate.id + " подтверждён и закреплён до следующего подключения.");
                    return;
                }
                catch (Exception candidateEx)
                {
                    lastError = candidateEx;
                    Append("WARN Web transport " + candidate.id + " не прошёл HTTPS-проверку: " + DescribeException(candidateEx));
                }
            }
            // When every endpoint fails, the pin is cleared and the last error travels as the
            // inner exception. lastError is null only when there were no web endpoints.
            sessionWebTransportOverrideId = "";
            throw new TimeoutException("Ни один Reality transport не передаёт Web HTTPS payload" + (lastError == null ? "." : ": " + DescribeException(lastError)), lastError);
        }
    }
}
