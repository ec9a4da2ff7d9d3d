/*
 * Drives an external helper executable by running one short-lived process per command (status,
 * start, select, stop, domains) and turning the first line it prints into a PersistentCoreStatus.
 * The helper's location is looked up again on every access, from an environment variable, two
 * registry keys, Program Files and then the base directory. Each public command checks that
 * location and builds a quoted argument string. It then calls Run with its own time limit, and Run
 * launches, waits, parses and checks the protocol version. The Async variants only move the same
 * synchronous call onto the thread pool, so their exceptions surface through the returned task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace NortaFen
{
    internal sealed class PersistentCoreClient
    {
        /// <summary>
        /// Serves as the last place searched for the helper and as the helper's working directory
        /// for every run.
        /// </summary>
        private readonly string baseDirectory;

        internal PersistentCoreClient(string baseDirectory)
        {
            this.baseDirectory = baseDirectory;
        }

        internal string ExecutablePath { get { return HelperPath; } }

        /// <summary>
        /// Not cached, so each command repeats the environment, registry and disk checks; it
        /// returns a full path to an existing file or an empty string, never null.
        /// </summary>
        private string HelperPath
        {
            get
            {
                string envPath = Environment.GetEnvironmentVariable("EVLEVEX_CORE_HELPER");
                // The override applies only when it names an existing file; a stale or blank value
                // falls through to the registry.
                if (!String.IsNullOrWhiteSpace(envPath) && File.Exists(envPath))
                    return Path.GetFullPath(envPath);

                try
                {
                    // The 64-bit registry view is opened whatever the process bitness; any
                    // exception here, such as denied access, is swallowed and the search continues
                    // on disk.
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey key = root.OpenSubKey(@"Software\weltazo.ru\evleVexCore"))
                        {
                            string path = key == null ? null : key.GetValue("Path") as string;
                            if (!String.IsNullOrWhiteSpace(path) && File.Exists(path))
                                return Path.GetFullPath(path);
                        }
                        // This second key stores the path under the value name CorePath instead of
                        // Path.
                        using (RegistryKey key = root.OpenSubKey(@"Software\weltazo.ru\evleVex"))
                        {
                            string path = key == null ? null : key.GetValue("CorePath") as string;
                            if (!String.IsNullOrWhiteSpace(path) && File.Exists(path))
                                return Path.GetFullPath(path);
                        }
                    }
                }
                catch
                {
                }

                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (!String.IsNullOrWhiteSpace(programFiles))
                {
                    string candidate = Path.Combine(programFiles, "weltazo.ru", "evleVexCore", "evleVexCore.exe");
                    if (File.Exists(candidate))
                        return candidate;
                }

                string localCandidate = Path.Combine(baseDirectory, "evleVexCore.exe");
                // An empty string lets callers test for a missing helper with File.Exists or
                // IsNullOrWhiteSpace without a null check.
                return File.Exists(localCandidate) ? localCandidate : "";
            }
        }

        /// <summary>
        /// A missing helper is reported as a not-ok, not-running status instead of an exception.
        /// </summary>
        internal PersistentCoreStatus Status()
        {
            if (!File.Exists(HelperPath))
            {
                return new PersistentCoreStatus
                {
                    ok = false,
                    running = false,
                    message = "evleVexCore.exe не найден."
                };
            }
            return Run("status", 4000);
        }

        internal Task<PersistentCoreStatus> StatusAsync()
        {
            return Task.Run(delegate { return Status(); });
        }

        /// <summary>
        /// Unlike Status and Stop, a missing helper throws here; this command has the longest
        /// limit, 15 seconds.
        /// </summary>
        internal PersistentCoreStatus Start(string configPath)
        {
            if (String.IsNullOrWhiteSpace(HelperPath))
                throw new FileNotFoundException("evleVexCore.exe не найден. Переустановите evleVex.");
            return Run("start --config " + QuoteArgument(configPath), 15000);
        }

        internal Task<PersistentCoreStatus> StartAsync(string configPath)
        {
            return Task.Run(delegate { return Start(configPath); });
        }

        /// <summary>
        /// Both names are checked before any process is launched, so a blank argument costs no
        /// helper run.
        /// </summary>
        internal PersistentCoreStatus Select(string selector, string outbound)
        {
            if (String.IsNullOrWhiteSpace(HelperPath))
                throw new FileNotFoundException("evleVexCore.exe не найден. Переустановите evleVex.");
            if (String.IsNullOrWhiteSpace(selector))
                throw new ArgumentException("Не указан selector.", "selector");
            if (String.IsNullOrWhiteSpace(outbound))
                throw new ArgumentException("Не указан outbound.", "outbound");
            return Run("select --selector " + QuoteArgument(selector) + " --outbound " + QuoteArgument(outbound), 6000);
        }

        internal Task<PersistentCoreStatus> SelectAsync(string selector, string outbound)
        {
            return Task.Run(delegate { return Select(selector, outbound); });
        }

        /// <summary>
        /// With no helper present there is nothing to stop, so this counts as success.
        /// </summary>
        internal PersistentCoreStatus Stop()
        {
            if (!File.Exists(HelperPath))
            {
                return new PersistentCoreStatus
                {
                    ok = true,
                    running = false,
                    message = "Persistent core не установлен."
                };
            }
            return Run("stop", 6000);
        }

        internal Task<PersistentCoreStatus> StopAsync()
        {
            return Task.Run(delegate { return Stop(); });
        }

        internal PersistentCoreStatus Domains(string filePath)
        {
            if (String.IsNullOrWhiteSpace(HelperPath))
                throw new FileNotFoundException("evleVexCore.exe не найден. Переустановите evleVex.");
            return Run("domains --file " + QuoteArgument(filePath), 14000);
        }

        internal Task<PersistentCoreStatus> DomainsAsync(string filePath)
        {
            return Task.Run(delegate { return Domains(filePath); });
        }

        /// <summary>
        /// Quotes a value so that standard Windows command-line parsing gives it back unchanged.
        /// Backslashes are held back until the next character shows what they mean. For a\"b the
        /// single backslash is followed by a quote, so three backslashes and the quote are written,
        /// giving "a\\\"b". A null value becomes "".
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // A trailing run is doubled because the closing quote follows; C:\dir\ becomes
            // "C:\dir\\", so the quote is not escaped.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private PersistentCoreStatus Run(string arguments, int timeoutMs)
        {
            ProcessStartInfo start = new ProcessStartInfo(HelperPath, arguments);
            // Redirecting the output streams requires shell execution to be off.
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = baseDirectory;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.StandardErrorEncoding = Encoding.UTF8;

            Process process = new Process();
            process.StartInfo = start;
            if (!process.Start())
                throw new InvalidOperationException("Не удалось запустить evleVexCore.exe.");
            // Both streams are drained from the start, so a helper that writes more than a pipe
            // buffer is not blocked before it exits; the first line of each is kept.
            TaskCompletionSource<string> stdoutLine = new TaskCompletionSource<string>();
            TaskCompletionSource<string> stderrLine = new TaskCompletionSource<string>();
            // TrySetResult lets only the first line complete each source, and later lines are
            // ignored; a null Data at end of stream becomes "", so a silent helper still
            // completes.
            process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e) { stdoutLine.TrySetResult(e.Data ?? ""); };
            process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e) { stderrLine.TrySetResult(e.Data ?? ""); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // On timeout the helper is killed and given a second to exit before the
            // TimeoutException; failures from Kill, for example when the process has exited
            // meanwhile, are ignored.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(); }
                catch { }
                try { process.WaitForExit(1000); }
                catch { }
                process.Dispose();
                throw new TimeoutException("evleVexCore не ответил за " + timeoutMs + " мс.");
            }
            // Only the first line of each stream is kept, under its own time limit. A reply split
            // across lines would therefore be rejected as invalid JSON.
            string stdout = ReadLineBounded(stdoutLine.Task, 3000);
            string stderr = ReadLineBounded(stderrLine.Task, 1000);
            // The exit code is read before Dispose, which is possible only after the wait has
            // reported that the process exited.
            int exitCode = process.ExitCode;
            process.Dispose();
            // With no reply, the first stderr line is appended to the message as the only
            // diagnostic.
            if (String.IsNullOrWhiteSpace(stdout))
                throw new InvalidDataException("evleVexCore не вернул JSON. " + stderr);

            try
            {
                using (MemoryStream body = new MemoryStream(Encoding.UTF8.GetBytes(stdout.Trim())))
                {
                    PersistentCoreStatus status = (PersistentCoreStatus)new DataContractJsonSerializer(typeof(PersistentCoreStatus)).ReadObject(body);
                    if (status == null)
                        throw new InvalidDataException("Пустой ответ evleVexCore.");
                    // Replies with protocolVersion 1 or lower are accepted; a newer helper is
                    // refused rather than misread.
                    if (status.protocolVersion > 1)
                        throw new InvalidDataException("Версия IPC evleVexCore " + status.protocolVersion + " новее поддерживаемой (1).");
                    // A nonzero exit overrides the reply's own success flag but keeps the rest of
                    // it: exit code 2 with "ok":true returns ok false.
                    if (exitCode != 0 && status.ok)
                        status.ok = false;
                    return status;
                }
            }
            catch (Exception ex)
            {
                // Every failure above, including the checks thrown inside the try, is wrapped with
                // the raw reply text, and the original is kept as the inner exception.
                throw new InvalidDataException("Некорректный ответ evleVexCore: " + stdout, ex);
            }
        }

        /// <summary>
        /// Waits with a time limit for a line that the process's reader delivers. Returns an empty
        /// string on timeout, end of stream or error.
        /// </summary>
        private static string ReadLineBounded(Task<string> task, int timeoutMs)
        {
            try
            {
                // A faulted task makes Wait throw, which the catch turns into an empty result; a
                // timeout leaves the task pending and only stops waiting for it.
                if (task.Wait(timeoutMs))
                    return task.Result ?? "";
            }
            catch
            {
            }
            return "";
        }
    }
}
