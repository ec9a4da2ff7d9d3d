/*
 * Checks that a local process is listening on a loopback port and that a direct HTTPS request to
 * the YouTube home page delivers a full-sized, recognizable page. WaitForCorePortAsync polls the
 * port until a connect succeeds, the process exits or time runs out. ProbeYouTubePayloadAsync
 * fetches and validates one response and throws on any failure. ProbeYouTubePayloadWithWarmupAsync
 * wraps it in two delayed attempts, logs each failure through Append and then throws a
 * TimeoutException carrying the last error as its inner exception.
 */
using System;
using System.Diagnostics;
using System.IO;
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
        /// Returns true on the first successful connect. Each attempt gets 250 ms and is followed
        /// by a 100 ms pause, so with timeoutMs 1000 about three attempts fit. Returns false once
        /// the process has exited or the deadline passes, and a null process skips the exit check.
        /// </summary>
        private static async Task<bool> WaitForCorePortAsync(int port, Process process, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    if (process != null && process.HasExited)
                    {
                        return false;
                    }

                    using (TcpClient client = new TcpClient())
                    {
                        Task connectTask = client.ConnectAsync(IPAddress.Loopback, port);
                        if (await Task.WhenAny(connectTask, Task.Delay(250)) == connectTask)
                        {
                            await connectTask;
                            return true;
                        }
                    }
                }
                catch
                {
                }

                // Refused or failed connections are swallowed by the empty catch, so polling
                // simply continues until the deadline.
                await Task.Delay(100);
            }

            return false;
        }

        private async Task ProbeYouTubePayloadAsync(bool verbose)
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.AllowAutoRedirect = true;
            // With UseProxy false the request ignores the system proxy settings and goes out
            // directly.
            handler.UseProxy = false;
            using (HttpClient httpClient = new HttpClient(handler))
            {
                httpClient.Timeout = TimeSpan.FromSeconds(12);
                // ResponseHeadersRead returns once the headers arrive, so the body is read
                // afterwards under its own 15-second deadline.
                using (HttpResponseMessage response = await httpClient.GetAsync("https://www.youtube.com/", HttpCompletionOption.ResponseHeadersRead))
                {
                    int code = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException("YouTube ответил HTTP " + code + " " + response.ReasonPhrase);
                    }

                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        // The body must fill all 262144 bytes (256 KiB). A stream that ends
                        // earlier fails the size check below.
                        byte[] buffer = new byte[262144];
                        int total = 0;
                        DateTime readDeadline = DateTime.UtcNow.AddSeconds(15);
                        while (total < buffer.Length)
                        {
                            // Math.Max clamps the value to at least 1, so a deadline that has
                            // already passed yields exactly 1 and raises the timeout instead of
                            // passing a negative delay.
                            int remainingMs = (int)Math.Max(1.0, (readDeadline - DateTime.UtcNow).TotalMilliseconds);
                            if (remainingMs <= 1)
                            {
                                throw new TimeoutException("YouTube payload не передаётся.");
                            }

                            // A read that loses the race is not cancelled. The exception leaves
                            // the using block, which disposes the stream.
                            Task<int> readTask = stream.ReadAsync(buffer, total, buffer.Length - total);
                            if (await Task.WhenAny(readTask, Task.Delay(remainingMs)) != readTask)
                            {
                                throw new TimeoutException("YouTube payload не передаётся за 15 секунд.");
                            }

                            int read = await readTask;
                            if (read <= 0)
                            {
                                break;
                            }

                            total += read;
                        }

                        if (total < buffer.Length)
                        {
                            throw new IOException("YouTube ответил HTTP " + code + ", но payload слишком мал (" + total + " байт).");
                        }

                        string text = Encoding.UTF8.GetString(buffer, 0, total);
                        // Either marker, matched case-insensitively anywhere in the first 256 KiB,
                        // is enough to accept the page.
                        if (text.IndexOf("ytInitialData", StringComparison.OrdinalIgnoreCase) < 0 &&
                            text.IndexOf("<title>YouTube", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            throw new InvalidDataException("YouTube вернул большой ответ без признаков полноценной страницы.");
                        }

                        if (verbose)
                        {
                            Append("YouTube payload: HTTP " + code + ", получено " + total + " байт — OK.");
                        }
                    }
                }
            }
        }

        private async Task ProbeYouTubePayloadWithWarmupAsync(bool verbose)
        {
            Exception lastError = null;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // The first attempt waits 2.5 s and the retry waits 1.5 s, so two failures cost at
                // least 4 s plus the time both probes take.
                await Task.Delay(attempt == 1 ? 2500 : 1500);
                try
                {
                    await ProbeYouTubePayloadAsync(verbose);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Append("WARN YouTube payload, попытка " + attempt + "/2: " + DescribeException(ex));
                }
            }

            throw new TimeoutException(
                "YouTube payload не передаётся после прогрева и повторной проверки" +
                (lastError == null ? "." : ": " + DescribeException(lastError)),
                lastError);
        }
    }
}
