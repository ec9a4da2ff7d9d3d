/*
 * Runs the self-check that follows a VPN connection, and separately checks a page through a
 * headless browser. VerifyConnectivityAsync works in a fixed order: first the VPN server (via the
 * jump relay or a reachable transport endpoint), then plain DNS, then a direct TCP connect to port
 * 443 at the resolved IPv4 address, then each configured HTTP probe. A failure in any of the first
 * three stages throws and ends the check. Probe failures are only logged, stored in
 * lastProbeFailures and lastAdvisoryNotes, and reflected in the returned bool.
 * ProbeBrowserPageAsync runs a browser with --dump-dom in a throwaway profile and checks the DOM
 * it prints against a probe's size and marker rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when every non-advisory probe succeeded, and throws when the server,
        /// DNS or direct HTTPS stage fails, so callers must handle a thrown exception and a false
        /// result as different outcomes.
        /// </summary>
        private async Task<bool> VerifyConnectivityAsync()
        {
            // Task.Delay reads MaxDirectErrorGroupLines as a millisecond count and pauses that
            // long before the first check.
            await Task.Delay(MaxDirectErrorGroupLines);

            Append("INFO Проверка • убеждаемся, что сервер VPN доступен после включения защищённого канала…");
            TransportEndpoint transportEndpoint;
            // The relay path needs both a configured relay and a successful banner probe, and
            // either one failing ends verification with a TimeoutException.
            if (sessionUseJumpRelay)
            {
                if (!JumpRelayConfigured() || !await ProbeJumpRelayBannerAsync())
                {
                    throw new TimeoutException("Jump relay недоступен при поднятом канале.");
                }
                Append("OK VPN • сервер доступен через jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort + " → VPS.");
            }
            else
            {
                // Passes 4000 to FindReachableEndpointAsync, and a null result means no endpoint
                // answered.
                var endpoint = await FindReachableEndpointAsync(4000);
                transportEndpoint = endpoint;
                if (transportEndpoint == null)
                {
                    throw new TimeoutException("Все transport endpoint недоступны по TCP при поднятом канале.");
                }
                Append("OK VPN • сервер доступен через " + transportEndpoint.name + " (" + transportEndpoint.server + ":" + transportEndpoint.port + ").");
            }

            IPAddress dnsProbeAddress = null;
            Exception dnsError = null;
            // Makes two DNS attempts, each capped at 4 s, with an 800 ms pause between them, so
            // the worst case is 4000 + 800 + 4000 = 8.8 s; dnsError keeps the last failure for the
            // final message.
            for (int dnsAttempt = 1; dnsAttempt <= 2; dnsAttempt++)
            {
                Exception currentError = null;
                try
                {
                    Append("INFO Проверка • проверяем обычный DNS через DIRECT (попытка " + dnsAttempt + ")…");
                    var dnsTask = Dns.GetHostAddressesAsync("example.com");
                    // Task.WhenAny races the lookup against a 4 s delay, and on timeout the lookup
                    // is abandoned rather than cancelled.
                    var dnsDone = await Task.WhenAny(dnsTask, Task.Delay(4000));
                    if (!ReferenceEquals(dnsDone, dnsTask))
                    {
                        throw new TimeoutException("DNS-запрос истёк (4 с).");
                    }

                    var dnsAddresses = await dnsTask;
                    if (dnsAddresses == null || dnsAddresses.Length == 0)
                    {
                        throw new InvalidDataException("DNS не вернул адрес.");
                    }
                    // Only an IPv4 address is accepted because it is reused below for the direct
                    // HTTPS connect, so an answer with only IPv6 addresses counts as a failed
                    // attempt and is retried.
                    dnsProbeAddress = dnsAddresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                    if (dnsProbeAddress == null)
                    {
                        throw new InvalidDataException("DNS не вернул IPv4-адрес.");
                    }
                    Append("OK DIRECT • DNS работает: example.com → " + string.Join(", ", dnsAddresses.Select(x => x.ToString())));
                    // On success, break leaves the loop with currentError still null, so no retry
                    // message is logged.
                    break;
                }
                catch (Exception error)
                {
                    currentError = error;
                }

                if (currentError != null)
                {
                    dnsError = currentError;
                    // The retry message and pause happen only after the first attempt; a second
                    // failure falls through to the null check after the loop.
                    if (dnsAttempt < 2)
                    {
                        Append("  DNS не ответил: " + currentError.Message + " — повторяем…");
                        await Task.Delay(800);
                    }
                }
            }

            if (dnsProbeAddress == null)
            {
                throw new TimeoutException("После запуска канала обычный DNS не отвечает (" + (dnsError == null ? "нет данных" : dnsError.Message) + "). Маршруты восстановлены.");
            }

            Append("INFO Проверка • проверяем обычный HTTPS напрямую (" + dnsProbeAddress + ":443)…");
            // A bare TCP connect to port 443 proves direct reachability without TLS or HTTP, and
            // the client is disposed when the block ends whether or not it connected.
            using (var directHttpsProbe = new TcpClient())
            {
                var connectTask = directHttpsProbe.ConnectAsync(dnsProbeAddress, 443);
                var connectDone = await Task.WhenAny(connectTask, Task.Delay(4000));
                if (!ReferenceEquals(connectDone, connectTask))
                {
                    throw new TimeoutException("После запуска канала прямой интернет недоступен. Маршруты восстановлены.");
                }
                // Awaiting the finished task raises a refused or failed connect as its own
                // exception instead of as a timeout.
                await connectTask;
            }
            Append("OK DIRECT • обычный интернет доступен напрямую, мимо VPN.");

            var connectionProbeSpecs = GetConnectionProbeSpecs();
            // allProbesOk becomes false only for non-advisory failures; advisory ones are logged
            // and listed but leave the result unchanged.
            bool allProbesOk = true;
            List<string> failedProbeNames = new List<string>();
            List<string> advisoryProbeNames = new List<string>();
            foreach (var probe in connectionProbeSpecs)
            {
                Exception lastProbeError = null;
                // Follows the same two-attempt pattern as DNS, and because lastProbeError is
                // cleared on success it is non-null after the loop only when both attempts failed.
                for (int probeAttempt = 1; probeAttempt <= 2; probeAttempt++)
                {
                    try
                    {
                        string result = await ProbeHttpAsync(probe.Url, probe.RequiredPayloadBytes, null, probe.ExpectedMarkers);
                        Append("OK VPN • " + probe.Name + " открывается через выбранный маршрут: " + result);
                        lastProbeError = null;
                        break;
                    }
                    catch (Exception error)
                    {
                        lastProbeError = error;
                    }

                    if (lastProbeError != null)
                    {
                        if (probeAttempt < 2)
                        {
                            Append("WARN Полная проверка " + probe.Name + " не удалась: " + DescribeException(lastProbeError) + " — повторяем…");
                            await Task.Delay(800);
                        }
                    }
                }

                if (lastProbeError != null)
                {
                    // For example, an Advisory probe that fails twice goes into advisoryProbeNames
                    // and is skipped with continue, so it never reaches failedProbeNames.
                    if (probe.Advisory)
                    {
                        advisoryProbeNames.Add(probe.Name);
                        Append("WARN " + probe.Name + " ограничил эту сеть/клиента: " + DescribeException(lastProbeError) + ". Это ограничение самого сервиса (его защита от автоматизации), а не отказ канала — на статус связи не влияет.");
                        continue;
                    }

                    allProbesOk = false;
                    failedProbeNames.Add(probe.Name);
                    Append("FAIL " + probe.Name + " не подтверждён: " + DescribeException(lastProbeError) + ". Это ошибка автоматической проверки; сам защищённый канал остаётся активным.");
                }
            }

            // The shared lists are replaced, not appended to, so they hold only this run's
            // results, and they are written only after all earlier stages have passed.
            lastProbeFailures.Clear();
            lastProbeFailures.AddRange(failedProbeNames);
            lastAdvisoryNotes.Clear();
            lastAdvisoryNotes.AddRange(advisoryProbeNames);

            // Chooses one of three summaries: nothing failed, only advisory limits were hit, or at
            // least one real failure occurred (with any advisory names appended).
            if (failedProbeNames.Count == 0 && advisoryProbeNames.Count == 0)
            {
                Append("OK Проверка завершена: обычный интернет и все выбранные сервисы подтверждены.");
            }
            else if (failedProbeNames.Count == 0)
            {
                Append("OK Проверка завершена: транспорт и канальные сервисы подтверждены; ограничения на стороне сервисов: " + string.Join(", ", advisoryProbeNames) + " (см. выше) — на работу канала не влияют.");
            }
            else
            {
                Append("WARN Проверка завершена: канал работает, но автоматически не удалось подтвердить: " + string.Join(", ", failedProbeNames) + ". Подробности отмечены красным выше." + (advisoryProbeNames.Count > 0 ? " Дополнительно ограничены сервисами: " + string.Join(", ", advisoryProbeNames) + "." : ""));
            }

            return allProbesOk;
        }

        /// <summary>
        /// Holds the started process so the 30 s wait can run through Task.Run, and process stays
        /// null until Process.Start returns.
        /// </summary>
        private sealed class HeadlessBrowserProcess
        {
            public Process process;

            public bool Wait()
            {
                // Returns false if the process is still running after 30000 ms.
                return process.WaitForExit(30000);
            }
        }

        /// <summary>
        /// Throws on any failed check, and only when every check passes returns a summary with the
        /// DOM size, elapsed milliseconds and browser file name.
        /// </summary>
        private async Task<string> ProbeBrowserPageAsync(HttpProbeSpec probe)
        {
            string browserPath = FindHeadlessBrowserPath();
            if (string.IsNullOrWhiteSpace(browserPath))
            {
                throw new FileNotFoundException("Edge, Chrome или Yandex Browser не найден для браузерной проверки.");
            }

            // A new GUID-named profile directory per call keeps runs from sharing browser state,
            // and the finally block deletes it.
            string profileDir = Path.Combine(Path.GetTempPath(), "evlevex-browser-probe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profileDir);
            var runningBrowser = new HeadlessBrowserProcess();

            try
            {
                var info = new ProcessStartInfo();
                info.FileName = browserPath;
                // --dump-dom makes the browser write the loaded page's DOM to standard output,
                // which the checks below read; both paths go through
                // PersistentCoreClient.QuoteArgument.
                info.Arguments = "--headless=new --disable-gpu --disable-quic --no-first-run --no-default-browser-check --disable-background-networking --user-data-dir=" + PersistentCoreClient.QuoteArgument(profileDir) + " --dump-dom " + PersistentCoreClient.QuoteArgument(probe.Url);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;

                var stopwatch = Stopwatch.StartNew();
                runningBrowser.process = Process.Start(info);
                if (runningBrowser.process == null)
                {
                    throw new InvalidOperationException("Не удалось запустить браузер.");
                }

                // Both streams are read before the wait starts so that a full output pipe cannot
                // stall the browser while WaitForExit blocks.
                var stdoutTask = runningBrowser.process.StandardOutput.ReadToEndAsync();
                var stderrTask = runningBrowser.process.StandardError.ReadToEndAsync();
                // The blocking wait runs on a pool thread so the calling context is not held for
                // up to 30 s.
                var finished = await Task.Run(() => runningBrowser.Wait());
                if (!finished)
                {
                    // Kill may throw if the process exits in the meantime; that error is ignored
                    // because the timeout is reported anyway.
                    try { runningBrowser.process.Kill(); } catch { }
                    throw new TimeoutException("браузер не завершил загрузку за 30 секунд");
                }

                string output = await stdoutTask;
                await stderrTask;
                stopwatch.Stop();

                if (string.IsNullOrWhiteSpace(output))
                {
                    throw new IOException("браузер вернул пустой DOM");
                }
                // Any case-insensitive ERR_ anywhere in the DOM is treated as a browser network
                // error page, even inside normal page content.
                if (output.IndexOf("ERR_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new IOException("браузер показал сетевую страницу ошибки");
                }
                // These strings mark an anti-bot interstitial, and such a page fails the probe
                // instead of counting as loaded.
                if (output.IndexOf("cf-chl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    output.IndexOf("Just a moment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    output.IndexOf("Один момент", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new IOException("браузер остановился на антибот-проверке, рабочая страница не открыта");
                }
                // Size is counted in UTF-8 bytes, so a 500-character Cyrillic page counts as about
                // 1000 bytes against RequiredPayloadBytes.
                int bytesReceived = Encoding.UTF8.GetByteCount(output);
                if (bytesReceived < probe.RequiredPayloadBytes)
                {
                    throw new IOException("DOM слишком мал: " + bytesReceived + "/" + probe.RequiredPayloadBytes + " байт");
                }
                // A null or empty marker list skips this check; otherwise a single
                // case-insensitive match of any one marker is enough.
                if (probe.ExpectedMarkers != null && probe.ExpectedMarkers.Length > 0 && !probe.ExpectedMarkers.Any(x => output.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    throw new InvalidDataException("DOM не содержит ожидаемый признак сервиса");
                }

                return "OK DOM=" + bytesReceived + " B, " + stopwatch.ElapsedMilliseconds + " ms, " + Path.GetFileName(browserPath);
            }
            finally
            {
                // Cleanup runs on every exit path, and deletion errors are swallowed so they never
                // replace the probe's own exception or result.
                if (runningBrowser.process != null)
                {
                    runningBrowser.process.Dispose();
                }
                try
                {
                    if (Directory.Exists(profileDir))
                    {
                        Directory.Delete(profileDir, true);
                    }
                }
                catch { }
            }
        }
    }
}
