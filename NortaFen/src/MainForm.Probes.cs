/*
 * Runs connectivity self-tests and writes one human-readable line per check: page checks for the
 * checked presets, SSH banner checks for an endpoint and the jump relay, and a REALITY transport
 * check through a temporary sing-box process. ProbeHttpAsync reports failure by throwing.
 * SafeHttpProbeAsync and the Append methods catch those exceptions and turn them into "FAIL ..."
 * text, so one failed check does not end a report. The transport check runs in order: pick a free
 * loopback port, write a one-inbound, one-outbound config to the temp folder, start sing-box with
 * its output captured, wait for the port, then fetch a page using that port as an HTTP proxy. A
 * finally block kills the process and deletes the config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// One page check per checked preset. ChatGPT, Claude and Grok guard their pages against
        /// automation, so their failures are advisory.
        /// </summary>
        List<HttpProbeSpec> GetConnectionProbeSpecs()
        {
            // Keys match the names in PresetOrder, so the lookup below works by name.
            // RequiredPayloadBytes sets the smallest body that counts as a real page: 256 KiB for
            // YouTube and 8 KiB for the guarded pages.
            var all = new Dictionary<string, HttpProbeSpec>
            {
                { "YouTube", new HttpProbeSpec { Name = "YouTube", Url = "https://www.youtube.com/", RequiredPayloadBytes = 262144, ExpectedMarkers = new[] { "ytInitialData", "<title>YouTube" } } },
                { "ChatGPT", new HttpProbeSpec { Name = "ChatGPT", Url = "https://chatgpt.com/", RequiredPayloadBytes = 8192, ExpectedMarkers = new[] { "ChatGPT" }, Advisory = true } },
                { "Claude", new HttpProbeSpec { Name = "Claude", Url = "https://claude.ai/", RequiredPayloadBytes = 8192, ExpectedMarkers = new[] { "Claude" }, Advisory = true } },
                { "Grok", new HttpProbeSpec { Name = "Grok", Url = "https://grok.com/", RequiredPayloadBytes = 8192, ExpectedMarkers = new[] { "Grok" }, Advisory = true } }
            };
            // The result follows PresetOrder, because CheckedPresetNames yields names in that
            // order. A checked name that has no spec here is dropped by ContainsKey, and when no
            // preset is checked the list is empty.
            return CheckedPresetNames().Where(all.ContainsKey).Select(name => all[name]).ToList();
        }

        /// <summary>
        /// GETs url directly (proxy null) or through an HTTP proxy; a non-2xx reply, a body
        /// shorter than requiredBytes or one without any marker throws.
        /// </summary>
        static async Task<string> ProbeHttpAsync(string url, int requiredBytes, string proxy, string[] markers)
        {
            // UseProxy is false for direct calls, so no system proxy is used. Redirects are
            // followed, so the checks below run on the final page rather than on a redirect reply.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = true, UseProxy = proxy != null };
            if (proxy != null) handler.Proxy = new WebProxy(proxy);
            // The handler is disposed together with the client. A request that runs past 20
            // seconds ends with an exception, like any other failure.
            using (HttpClient http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
            {
                // The elapsed time covers the whole request, including reading the body.
                Stopwatch stopwatch = Stopwatch.StartNew();
                using (HttpResponseMessage response = await http.GetAsync(url))
                {
                    int code = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + code + " " + response.ReasonPhrase);
                    // The whole body is read into memory. The size check below counts raw bytes,
                    // not decoded characters.
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    // Example: an 8000-byte reply to a spec that needs 8192 bytes fails with
                    // "8000/8192", even when the status is 200.
                    if (body.Length < requiredBytes) throw new IOException("HTTP " + code + ", но payload слишком мал: " + body.Length + "/" + requiredBytes + " байт");
                    string text = Encoding.UTF8.GetString(body);
                    // One matching marker is enough, and matching ignores case. A null or empty
                    // marker array skips this check. The body is always decoded as UTF-8, whatever
                    // charset the server declares.
                    if (markers != null && markers.Length > 0 && !markers.Any(x => text.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
                        throw new InvalidDataException("ответ без ожидаемого признака сервиса (" + string.Join(", ", markers) + ")");
                    // Example result: "OK HTTP 200, 300000 B, 850 ms".
                    return "OK HTTP " + code + ", " + body.Length + " B, " + stopwatch.ElapsedMilliseconds + " ms";
                }
            }
        }

        /// <summary>
        /// Never throws. Any exception becomes "FAIL " plus DescribeException, so callers can print
        /// the result as it is.
        /// </summary>
        static async Task<string> SafeHttpProbeAsync(string url, int requiredBytes, string proxy, string[] markers)
        {
            try { return await ProbeHttpAsync(url, requiredBytes, proxy, markers); }
            catch (Exception ex) { return "FAIL " + DescribeException(ex); }
        }

        /// <summary>
        /// Returns the first browser executable that exists, checked in this order: Edge, then
        /// Chrome, then Yandex Browser. Returns null when none is found.
        /// </summary>
        static string FindHeadlessBrowserPath()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] candidates =
            {
                Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(localAppData, "Yandex", "YandexBrowser", "Application", "browser.exe")
            };
            // GetFolderPath returns an empty string when a special folder is missing, and
            // Path.Combine then builds a relative path. IsPathRooted rules those entries out.
            return candidates.FirstOrDefault(x => !string.IsNullOrEmpty(x) && Path.IsPathRooted(x) && File.Exists(x));
        }

        /// <summary>
        /// Writes a [RAW SSH] section with one banner line for the endpoint, plus a second line
        /// when the jump relay is configured. The relay is probed at JumpRelayServerAddress (the
        /// resolved IPv4 address), while its label keeps the name from settings.
        /// </summary>
        async Task AppendRawSshSelfTestAsync(StringBuilder report, TransportEndpoint endpoint)
        {
            report.AppendLine();
            report.AppendLine("[RAW SSH]");
            await AppendSshBannerLineAsync(report, "SSH " + endpoint.server + ":" + endpoint.port, endpoint);
            if (JumpRelayConfigured())
                await AppendSshBannerLineAsync(report, "Jump relay " + settings.jumpRelayServer + ":" + settings.jumpRelayPort,
                    new TransportEndpoint { server = JumpRelayServerAddress(), port = settings.jumpRelayPort });
        }

        async Task AppendSshBannerLineAsync(StringBuilder report, string label, TransportEndpoint endpoint)
        {
            // Both a false result and an exception produce a FAIL line, so a failed banner check
            // still leaves a line in the report.
            try { report.AppendLine(label + ": " + (await ProbeSshBannerAsync(endpoint, 3500) ? "OK SSH banner" : "FAIL нет SSH banner")); }
            catch (Exception ex) { report.AppendLine(label + ": FAIL " + DescribeException(ex)); }
        }

        /// <summary>
        /// Runs a temporary sing-box with one mixed inbound and this endpoint's REALITY outbound,
        /// then fetches the trace page through it. The active core is not touched.
        /// </summary>
        async Task AppendRawTransportSelfTestAsync(StringBuilder report, TransportEndpoint endpoint)
        {
            string core = persistentCore.ExecutablePath;
            // sing-box.exe is looked for in the folder of the persistent core's executable. If the
            // core has no path, baseDir is used instead.
            string singBox = !string.IsNullOrWhiteSpace(core) ? Path.Combine(Path.GetDirectoryName(core), "sing-box.exe") : Path.Combine(baseDir, "sing-box.exe");
            string label = endpoint.name + " [" + endpoint.id + "] " + endpoint.server + ":" + endpoint.port + " SNI " + endpoint.serverName;
            // SafeTag keeps the file name to safe characters, and the new GUID gives every run its
            // own file, so parallel tests of several endpoints do not overwrite each other's
            // config.
            string configPath = Path.Combine(Path.GetTempPath(), "evlevex-selftest-" + SafeTag(endpoint.id) + "-" + Guid.NewGuid().ToString("N") + ".json");
            StringBuilder output = new StringBuilder();
            // Output and error events arrive on other threads, so every write to output, and every
            // read of it, takes this lock.
            object outputSync = new object();
            Process process = null;
            try
            {
                // The operating system picks this port. It is used for the temporary mixed
                // inbound, which accepts HTTP and SOCKS clients.
                int port = FreeLoopbackPort();
                // The outbound is VLESS over TCP with the xtls-rprx-vision flow, TLS with a chrome
                // uTLS fingerprint, and REALITY keys taken from the endpoint. The uuid comes from
                // the profile and is the same for every endpoint. Every value passes through Q, so
                // quotes and control characters cannot break the JSON.
                string outbound = "{\"type\":\"vless\",\"tag\":" + Q(RawTransportTag(endpoint.id)) + ",\"server\":" + Q(endpoint.server)
                    + ",\"server_port\":" + endpoint.port + ",\"uuid\":" + Q(profile.uuid)
                    + ",\"flow\":\"xtls-rprx-vision\",\"network\":\"tcp\",\"tls\":{\"enabled\":true,\"server_name\":"
                    + Q(endpoint.serverName) + ",\"utls\":{\"enabled\":true,\"fingerprint\":\"chrome\"},"
                    + "\"reality\":{\"enabled\":true,\"public_key\":" + Q(endpoint.publicKey) + ",\"short_id\":"
                    + Q(endpoint.shortId) + "}}}";
                // UTF8Encoding(false) writes no byte-order mark. The inbound listens only on
                // 127.0.0.1. Logging at info level fills output with lines that the failure path
                // can show.
                File.WriteAllText(configPath, "{\"log\":{\"level\":\"info\",\"timestamp\":true},\"inbounds\":[{\"type\":\"mixed\",\"tag\":\"mixed-in\",\"listen\":\"127.0.0.1\",\"listen_port\":"
                    + port + "}],\"outbounds\":[" + outbound + "]}", new UTF8Encoding(false));
                // This check runs after the config is written. The finally block still deletes
                // that file when the executable is missing.
                if (!File.Exists(singBox)) throw new FileNotFoundException("sing-box.exe не найден: " + singBox);
                process = new Process();
                process.StartInfo = new ProcessStartInfo(singBox, "run -c " + PersistentCoreClient.QuoteArgument(configPath))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                // A null e.Data marks the end of a stream, so it is skipped.
                DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (outputSync) output.AppendLine(e.Data); };
                process.OutputDataReceived += keep;
                process.ErrorDataReceived += keep;
                process.Start();
                coreJob.Add(process);
                // Asynchronous reading can only begin after Start.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // A false result from WaitForCorePortAsync (given the port, the process and 8000)
                // becomes a TimeoutException. It then takes the FAIL path, which also shows the
                // log tail.
                if (!await WaitForCorePortAsync(port, process, 8000)) throw new TimeoutException("временный sing-box не открыл порт " + port);
                // The trace page only has to be 16 bytes long and contain "ip=". Because it is
                // fetched through the temporary inbound, success shows that the whole REALITY path
                // works end to end.
                report.AppendLine(label + ": " + await ProbeHttpAsync("https://cloudflare-dns.com/cdn-cgi/trace", 16, "http://127.0.0.1:" + port, new[] { "ip=" }));
            }
            catch (Exception ex)
            {
                report.AppendLine(label + ": FAIL " + DescribeException(ex));
                // Adds up to 20 of the captured sing-box lines to the report, under this
                // endpoint's id.
                AppendDiagnosticProcessTail(report, output, outputSync, "  sing-box " + endpoint.id, 20);
            }
            finally
            {
                if (process != null)
                {
                    // Kill is called only while the process is still running, and
                    // WaitForExit(2000) limits the wait. Errors are swallowed so that Dispose and
                    // the file delete still run.
                    try { if (!process.HasExited) process.Kill(); process.WaitForExit(2000); } catch { }
                    process.Dispose();
                }
                try { File.Delete(configPath); } catch { }
            }
        }

        static int FreeLoopbackPort()
        {
            // Port 0 asks the operating system for a free loopback port. The listener is stopped
            // right away, so sing-box can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
