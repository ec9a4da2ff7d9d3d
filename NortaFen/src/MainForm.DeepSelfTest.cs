/*
 * Runs a read-only network diagnostic and collects every result into one shared StringBuilder
 * report, which is then echoed line by line into the log. RunDeepSelfTestAsync first reads the
 * persistent core status and compares its config hash with a freshly built one. It then runs, in
 * order, the direct DNS/TCP check, the network path check, the optional raw SSH check, the
 * active-route page and browser probes, and the per-transport matrix. Most stages catch their own
 * exceptions, so one failed probe still lets later ones run.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        private async Task RunDeepSelfTestAsync()
        {
            // Reentrancy guard: a second trigger while a test is running returns at once and
            // leaves the button, flag and log untouched.
            if (selfTestInProgress)
            {
                return;
            }

            selfTestInProgress = true;
            logSelfTestButton.Enabled = false;

            StringBuilder st = new StringBuilder();
            st.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz"));
            st.AppendLine("Версия: " + appVersion);
            st.AppendLine("Режим: read-only; active core/TUN не перезапускается и не останавливается.");
            Append("===== САМOТЕСТ СЕТИ (без изменения активного VPN) =====");

            try
            {
                // Stays null if StatusAsync throws; later checks treat null as "not running", so
                // the active-route section is then skipped.
                PersistentCoreStatus status = null;
                try
                {
                    status = await persistentCore.StatusAsync();
                    st.AppendLine("Persistent core: ok=" + YesNo(status.ok) + " running=" + YesNo(status.running) + " pid=" + status.pid + " version=" + (status.coreVersion ?? "") + " config_hash=" + ShortHash(status.configHash));
                }
                catch (Exception ex)
                {
                    st.AppendLine("Persistent core status: ERROR " + ex.Message);
                }

                if (profile == null)
                {
                    st.AppendLine("Профиль: не загружен — transport matrix недоступна.");
                    // Returning inside the try still runs the finally block, so the partial report
                    // with the core status is logged and the button is re-enabled.
                    return;
                }

                try
                {
                    // The match line appears only when the core is running and reports a non-blank
                    // hash. The comparison ignores case, so upper- and lower-case hex digests
                    // still count as equal.
                    string generatedHash = Sha256Hex(BuildConfig());
                    st.AppendLine("Generated config hash: " + ShortHash(generatedHash));
                    if (status != null && status.running && !string.IsNullOrWhiteSpace(status.configHash))
                    {
                        st.AppendLine("Config hash match: " + YesNo(string.Equals(generatedHash, status.configHash, StringComparison.OrdinalIgnoreCase)));
                    }
                }
                catch (Exception ex)
                {
                    st.AppendLine("Generated config hash: ERROR " + ex.Message);
                }

                await AppendDirectSelfTestAsync(st);
                AppendNetworkPathSelfTest(st);

                if (HasSshCredentials())
                {
                    // Only the first effective endpoint is used for the SSH check; with no
                    // endpoints the check is silently skipped.
                    TransportEndpoint sshEndpoint = EffectiveEndpoints().FirstOrDefault();
                    if (sshEndpoint != null)
                    {
                        await AppendRawSshSelfTestAsync(st, sshEndpoint);
                    }
                }

                // These live-page probes need a running core. Each optional site is probed only
                // when its matching settings flag is set.
                if (status != null && status.running)
                {
                    st.AppendLine();
                    st.AppendLine("[ACTIVE ROUTE]");
                    st.AppendLine("Yandex full page: " + await SafeHttpProbeAsync("https://yandex.ru/", 2048, null, new[] { "<html", "Яндекс", "Yandex" }));
                    if (settings.youtube)
                    {
                        st.AppendLine("YouTube full page: " + await SafeHttpProbeAsync("https://www.youtube.com/", 262144, null, new[] { "ytInitialData", "<title>YouTube" }));
                    }
                    if (settings.openai)
                    {
                        st.AppendLine("ChatGPT full page: " + await SafeHttpProbeAsync("https://chatgpt.com/", 8192, null, new[] { "ChatGPT" }));
                    }
                    if (settings.claude)
                    {
                        st.AppendLine("Claude full page: " + await SafeHttpProbeAsync("https://claude.ai/", 8192, null, new[] { "Claude" }));
                    }
                    if (settings.grok)
                    {
                        st.AppendLine("Grok full page: " + await SafeHttpProbeAsync("https://grok.com/", 8192, null, new[] { "Grok" }));
                    }

                    st.AppendLine();
                    st.AppendLine("[BROWSER RENDER THROUGH ACTIVE TUN]");
                    st.AppendLine("Чистый headless-браузер загружает и разбирает DOM; HTTP-заголовок сам по себе успехом не считается.");
                    foreach (HttpProbeSpec spec in GetConnectionProbeSpecs())
                    {
                        // Each browser probe has its own try/catch, so an exception records FAIL
                        // for that spec and the loop moves on to the next one.
                        try
                        {
                            st.AppendLine(spec.Name + ": " + await ProbeBrowserPageAsync(spec));
                        }
                        catch (Exception ex)
                        {
                            st.AppendLine(spec.Name + ": FAIL " + DescribeException(ex));
                        }
                    }
                }

                st.AppendLine();
                st.AppendLine("[RAW REALITY TRANSPORT MATRIX]");
                st.AppendLine("Каждый transport проверяется отдельным временным sing-box/mixed на localhost; active core не трогаем.");
                // The matrix runs even when the core is stopped or its status failed. Transports
                // are checked one after another, each awaited before the next starts.
                foreach (TransportEndpoint transport in EffectiveEndpoints())
                {
                    await AppendRawTransportSelfTestAsync(st, transport);
                }
            }
            catch (Exception ex)
            {
                // Catches throws from calls not wrapped above, such as EffectiveEndpoints or a
                // transport check. The report so far is kept and this line is added to it.
                st.AppendLine("SELFTEST FATAL: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                lastSelfTestReport = st.ToString();
                // RemoveEmptyEntries drops the blank separator lines from the log, but
                // lastSelfTestReport keeps them.
                foreach (string line in lastSelfTestReport.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Append("[SELFTEST] " + line);
                }
                Append("===== КОНЕЦ САМOТЕСТА =====");
                logSelfTestButton.Enabled = true;
                selfTestInProgress = false;
            }
        }

        /// <summary>
        /// Writes a [DIRECT] section: resolves example.com, then opens a plain TCP connection to
        /// port 443 on the first IPv4 result. Each step is bounded by a 5 s timeout.
        /// </summary>
        private async Task AppendDirectSelfTestAsync(StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("[DIRECT]");
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                Task<IPAddress[]> dnsTask = Dns.GetHostAddressesAsync("example.com");
                // On timeout the DNS task is only abandoned, not cancelled; it may still finish in
                // the background.
                Task winner = await Task.WhenAny(dnsTask, Task.Delay(5000));
                if (winner != dnsTask)
                {
                    throw new TimeoutException("DNS timeout 5 s");
                }
                IPAddress[] ips = await dnsTask;
                sw.Stop();
                // If resolution returns only IPv6 addresses, this is null and the TCP step is
                // skipped with no line of its own.
                IPAddress selectedDnsIp = ips.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                report.AppendLine("DNS example.com: OK " + sw.ElapsedMilliseconds + " ms -> " + string.Join(", ", ips.Select(x => x.ToString())));

                if (selectedDnsIp != null)
                {
                    using (TcpClient tcp = new TcpClient())
                    {
                        // Restarting means the TCP time excludes the DNS time measured above.
                        sw.Restart();
                        Task connectTask = tcp.ConnectAsync(selectedDnsIp, 443);
                        Task connectWinner = await Task.WhenAny(connectTask, Task.Delay(5000));
                        if (connectWinner != connectTask)
                        {
                            throw new TimeoutException("TCP timeout 5 s");
                        }
                        // The task has already completed here; awaiting it rethrows any connection
                        // error so the catch below reports it.
                        await connectTask;
                        sw.Stop();
                        report.AppendLine("TCP direct " + selectedDnsIp + ":443: OK " + sw.ElapsedMilliseconds + " ms");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the section at once; a DNS failure therefore leaves no TCP line
                // at all.
                report.AppendLine("DIRECT: FAIL " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
