using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Captures a host name or IPv4 literal after "connection to", with optional brackets and
        /// port. For example, "connection to [api.example.com]:443" yields "api.example.com".
        /// </summary>
        static readonly Regex ActivityHostPattern = new Regex(@"connection to \[?([A-Za-z0-9.\-]+)\]?(?::\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// One queued log line with the time it was written.
        /// </summary>
        private sealed class UiLogEntry
        {
            internal readonly string Text;
            internal readonly DateTime Time;

            internal UiLogEntry(string text, DateTime time)
            {
                Text = text ?? "";
                Time = time;
            }
        }

        /// <summary>
        /// Failed direct connections that arrive close together, reported as one WARN line.
        /// </summary>
        private sealed class DirectErrorAggregate
        {
            internal readonly DateTime OpenedAt;
            internal DateTime LastAt;
            internal int Count;
            internal readonly List<string> Lines = new List<string>();

            internal DirectErrorAggregate(DateTime now)
            {
                OpenedAt = now;
                LastAt = now;
            }

            internal void Add(string line, DateTime now)
            {
                Count++;
                LastAt = now;
                // Count includes every error, but only the first MaxDirectErrorGroupLines lines
                // are kept, so Count can exceed Lines.Count.
                if (Lines.Count < MaxDirectErrorGroupLines) Lines.Add(line);
            }

            internal bool IsClosed(DateTime now)
            {
                // A group closes when it has been open for the full window or when no error has
                // arrived for the idle time, whichever comes first.
                return (now - OpenedAt).TotalMilliseconds >= DirectErrorAggregateWindowMs
                    || (now - LastAt).TotalMilliseconds >= DirectErrorAggregateIdleMs;
            }
        }

        /// <summary>
        /// Callable from any thread: the line waits in the queue for the UI flush timer.
        /// </summary>
        private void Append(string text)
        {
            lock (logQueueSync)
            {
                // The queue is bounded. Overflow is only counted, and FlushPendingLog reports the
                // count once.
                if (pendingLogLines.Count >= MaxPendingLogLines)
                {
                    droppedLogLines++;
                    return;
                }
                // The timestamp is taken here rather than at flush, so it shows when the line was
                // logged.
                pendingLogLines.Enqueue(new UiLogEntry(text, DateTime.Now));
            }
        }

        private void FlushPendingLog()
        {
            if (log.IsDisposed) return;
            // A call from another thread is marshalled synchronously to the UI thread.
            if (log.InvokeRequired)
            {
                log.Invoke((Action)FlushPendingLog);
                return;
            }
            List<UiLogEntry> entries;
            int dropped;
            // The queue is emptied under the lock, and the RichTextBox is written outside it, so
            // Append callers never wait on the UI.
            lock (logQueueSync)
            {
                entries = new List<UiLogEntry>(pendingLogLines);
                pendingLogLines.Clear();
                dropped = droppedLogLines;
                droppedLogLines = 0;
            }
            if (dropped > 0) entries.Add(new UiLogEntry("WARN Журнал перегружен: пропущено строк: " + dropped, DateTime.Now));
            if (entries.Count == 0) return;
            // Consecutive lines of one colour and font are written as one run, so a burst of
            // lines costs one append.
            StringBuilder run = new StringBuilder();
            Color runColor = BrandDark;
            Font runFont = log.Font;
            foreach (UiLogEntry entry in entries)
            {
                Color color = LogLineColor(entry.Text);
                Font font = entry.Text.StartsWith("=====", StringComparison.Ordinal) ? logBoldFont : log.Font;
                if (run.Length > 0 && (color != runColor || font != runFont)) WriteLogRun(run, runColor, runFont);
                runColor = color;
                runFont = font;
                // An empty entry becomes a blank line without a timestamp.
                run.Append(entry.Text.Length == 0 ? "" : entry.Time.ToString("HH:mm:ss") + "  " + entry.Text).Append('\n');
            }
            WriteLogRun(run, runColor, runFont);
            if (log.TextLength > MaxVisibleLogChars)
            {
                // Text is removed from the start, keeping only the last RetainedLogChars
                // characters. For example, with 1200 characters and 1000 retained, the first 200
                // are removed.
                log.Select(0, log.TextLength - RetainedLogChars);
                log.SelectedText = "";
            }
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
        }

        private void WriteLogRun(StringBuilder run, Color color, Font font)
        {
            int start = log.TextLength;
            log.AppendText(run.ToString());
            // The selection covers exactly the text just appended, so colour and font apply only
            // to this run.
            log.Select(start, run.Length);
            log.SelectionColor = color;
            log.SelectionFont = font;
            run.Clear();
        }

        private static Color LogLineColor(string text)
        {
            // Prefixes are matched ordinally and case-sensitively, so "error ..." keeps the
            // default colour.
            if (text.StartsWith("ERROR", StringComparison.Ordinal) || text.StartsWith("FAIL", StringComparison.Ordinal) || text.StartsWith("СБОЙ", StringComparison.Ordinal)) return BrandDanger;
            if (text.StartsWith("WARN", StringComparison.Ordinal)) return BrandWarning;
            if (text.StartsWith("OK", StringComparison.Ordinal)) return BrandAccent;
            return BrandDark;
        }

        private static string DescribeException(Exception ex)
        {
            if (ex == null) return "";
            // Only the outer exception carries its type name. For example: "HttpRequestException:
            // A → B" for one inner exception B.
            StringBuilder text = new StringBuilder(ex.GetType().Name + ": " + ex.Message);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                text.Append(" → " + inner.Message);
            return text.ToString();
        }

        private static string CoreLogPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weltazo.ru", RunValueName, "core", "core.log");
        }

        private void AppendCoreLogTail()
        {
            foreach (string line in TailLines(ReadCoreLogTail(40), 40).Split('\n'))
            {
                if (line.Trim().Length > 0) Append(line.TrimEnd('\r'));
            }
        }

        private static string TailLines(string text, int count)
        {
            // For example, "a\r\nb\r\nc\n" with count 2 gives "b\nc". Empty or null text gives "".
            string[] lines = (text ?? "").Replace("\r", "").TrimEnd('\n').Split('\n');
            return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - count)));
        }

        /// <summary>
        /// Reads what core.log gained since the last tick; an unfinished last line waits in
        /// coreActivityPartial for the next one.
        /// </summary>
        private void ReadCoreActivity()
        {
            DateTime now = DateTime.Now;
            try
            {
                string path = CoreLogPath();
                if (File.Exists(path))
                {
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // A file shorter than the saved offset has been truncated or replaced, so
                        // reading restarts at its beginning and the partial line is dropped.
                        if (stream.Length < coreActivityOffset)
                        {
                            coreActivityOffset = 0;
                            coreActivityPartial = "";
                        }
                        if (stream.Length > coreActivityOffset)
                        {
                            stream.Seek(coreActivityOffset, SeekOrigin.Begin);
                            byte[] added = new byte[stream.Length - coreActivityOffset];
                            int read = stream.Read(added, 0, added.Length);
                            coreActivityOffset += read;
                            // For example, a partial "ab" plus new bytes "c\nde" gives the line
                            // "abc" and leaves "de" pending.
                            string text = coreActivityPartial + Encoding.UTF8.GetString(added, 0, read);
                            int lastBreak = text.LastIndexOf('\n');
                            coreActivityPartial = text.Substring(lastBreak + 1);
                            if (lastBreak >= 0)
                            {
                                foreach (string line in text.Substring(0, lastBreak).Split('\n'))
                                    HandleCoreActivityLine(line.TrimEnd('\r'), now);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // This runs even when the file is missing or unreadable, so an idle group still gets
            // reported.
            if (directErrorAggregate != null && directErrorAggregate.IsClosed(now)) CloseDirectErrorGroup();
        }

        private void HandleCoreActivityLine(string line, DateTime now)
        {
            if (line.IndexOf("ERROR", StringComparison.Ordinal) >= 0 && line.IndexOf("outbound/direct", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A stale group is reported before this error, so a new burst starts a fresh
                // group.
                if (directErrorAggregate != null && directErrorAggregate.IsClosed(now)) CloseDirectErrorGroup();
                if (directErrorAggregate == null) directErrorAggregate = new DirectErrorAggregate(now);
                directErrorAggregate.Add(line, now);
                return;
            }
            Match match = ActivityHostPattern.Match(line);
            if (!match.Success) return;
            string host = match.Groups[1].Value.TrimEnd('.').ToLowerInvariant();
            // The leading dot stops "badexample.com" from matching the domain "example.com".
            if (!activityProxyDomains.Any(domain => host == domain || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))) return;
            DateTime last;
            // Each host is logged at most once per minute.
            if (recentCoreActivity.TryGetValue(host, out last) && (now - last).TotalMinutes < 1) return;
            recentCoreActivity[host] = now;
            Append("ACTIVITY • " + host);
        }

        private void CloseDirectErrorGroup()
        {
            DirectErrorAggregate group = directErrorAggregate;
            directErrorAggregate = null;
            lastDirectErrorGroupText = string.Join(Environment.NewLine, group.Lines);
            // Every group gets its first Add right after it is created, so Lines[0] refers to the
            // first error of the group.
            Append("WARN DIRECT • ошибок прямых соединений: " + group.Count + "; первая: " + group.Lines[0]);
        }
    }
}
