/*
 * Draws the small vector tab icons, builds the tray icon and its menu, shows the about dialog, and
 * assembles a plain-text diagnostics report that is copied to the clipboard. The tray image is the
 * application icon (appIcon) with a coloured status dot drawn over it. Each colour change creates
 * a new icon, stores it in trayStatusIcon and disposes the one it replaced. The report is built in
 * a fixed order: form state, a process list, routing and profile summaries, the tail of the
 * on-screen log, a redacted copy of the active config from local application data, the end of the
 * core log, and the last self-test report if there is one. Every file and process read is wrapped
 * so that a failure becomes a line of text in the report instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Management;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using Microsoft.Win32;
namespace NortaFen {
internal sealed partial class MainForm : Form {
    /// <summary>
    /// Chooses a shape by exact match on the tab title, and any other title gets the default
    /// figure. All offsets are relative to r and its centre (cx, cy); for r = (0,0,20,20) the
    /// centre is (10,10).
    /// </summary>
    private static void DrawTabIcon(Graphics g, Rectangle r, string title, Color color) {
        using (Pen p = new Pen(color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
            if (title == "Маршрутизация") {
                g.DrawLine(p, cx, r.Top + 2, r.Left + 4, r.Bottom - 3);
                g.DrawLine(p, cx, r.Top + 2, r.Right - 4, r.Bottom - 3);
                g.DrawEllipse(p, cx - 2, r.Top, 4, 4); g.DrawEllipse(p, r.Left + 2, r.Bottom - 5, 4, 4); g.DrawEllipse(p, r.Right - 6, r.Bottom - 5, 4, 4);
            } else if (title == "Журнал") {
                // Three list rows 5 px apart. With r.Top = 0 the rows start at y = 4, 9 and 14,
                // and each rule is drawn 2 px lower, at 6, 11 and 16, to the right of its dot.
                for (int i = 0; i < 3; i++) {
                    int y = r.Top + 4 + i * 5;
                    // A fresh brush is created and disposed for each row's dot.
                    using (var b = new SolidBrush(color)) g.FillEllipse(b, r.Left + 1, y + 1, 2.5f, 2.5f);
                    g.DrawLine(p, r.Left + 6, y + 2, r.Right - 1, y + 2);
                }
            } else if (title == "Настройки") {
                // Outer ring inset 5 px on every side, so a 20 px rect gives a 10×10 ring around a
                // 4 px hub. The four 4 px ticks below sit in the margin outside the ring, one on
                // each side.
                g.DrawEllipse(p, r.Left + 5, r.Top + 5, r.Width - 10, r.Height - 10);
                g.DrawEllipse(p, cx - 2, cy - 2, 4, 4);
                g.DrawLine(p, cx, r.Top + 1, cx, r.Top + 5); g.DrawLine(p, cx, r.Bottom - 5, cx, r.Bottom - 1);
                g.DrawLine(p, r.Left + 1, cy, r.Left + 5, cy); g.DrawLine(p, r.Right - 5, cy, r.Right - 1, cy);
            } else {
                // Default figure: an 8 px head circle and an arc starting at 190° and sweeping
                // 160°, which forms the shoulders.
                g.DrawEllipse(p, cx - 4, r.Top + 1, 8, 8); g.DrawArc(p, r.Left + 3, r.Top + 10, r.Width - 6, r.Height - 8, 190, 160);
            }
        }
    }
    /// <summary>
    /// trayToggle is a field item wired to TrayToggle_Click and placed first. Then come open,
    /// about, a separator and exit.
    /// </summary>
    private void InitializeTray() {
        ContextMenuStrip menu = new ContextMenuStrip();
        trayToggle.Click += TrayToggle_Click;
        ToolStripMenuItem open = new ToolStripMenuItem("Открыть", null, (s, e) => ShowFromTray());
        ToolStripMenuItem about = new ToolStripMenuItem("О программе", null, (s, e) => ShowAbout());
        // isExiting is set before Close(), so it is already true while the form's closing logic
        // runs.
        ToolStripMenuItem exit = new ToolStripMenuItem("Выход", null, (s, e) => { isExiting = true; Close(); });
        menu.Items.Add(trayToggle); menu.Items.Add(open); menu.Items.Add(about); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(exit);
        tray.ContextMenuStrip = menu;
        // Initial tray state is disconnected, and the danger-coloured dot is drawn before the icon
        // is made visible.
        tray.Text = "evleVex — отключено";
        SetTrayStatusIcon(BrandDanger);
        tray.Visible = true;
        tray.DoubleClick += (s, e) => ShowFromTray();
    }

    /// <summary>
    /// Always returns a new Icon the caller owns. The extracted icon is cloned because the using
    /// block disposes it. Any failure, or a null result, falls back to a clone of the system
    /// application icon.
    /// </summary>
    private static Icon LoadApplicationIcon() {
        try
        {
            using (Icon extracted = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
            {
                if (extracted != null) return (Icon)extracted.Clone();
            }
        }
        catch
        {
        }

        return (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Needs appIcon to be loaded, because it is drawn as the 32×32 background. An 11 px dot is
    /// drawn at (20,20) in the bottom-right corner with a 2 px white outline. GetHicon creates an
    /// unmanaged icon handle and Icon.FromHandle does not own it. So a managed clone is taken
    /// first, and the handle is released in finally even if cloning fails.
    /// </summary>
    private Icon CreateStatusIcon(Color color) {
        const int size = 32;
        using (Bitmap bitmap = new Bitmap(size, size))
        using (var graphics = Graphics.FromImage(bitmap))
        using (var statusBrush = new SolidBrush(color))
        using (var statusPen = new Pen(Color.White, 2f)) {
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.DrawIcon(appIcon, new Rectangle(0, 0, size, size));
            graphics.FillEllipse(statusBrush, 20, 20, 11, 11);
            graphics.DrawEllipse(statusPen, 20, 20, 11, 11);
            IntPtr handle = bitmap.GetHicon();
            try {
                return (Icon)Icon.FromHandle(handle).Clone();
            }
            finally {
                NativeMethods.DestroyIcon(handle);
            }
        }
    }

    /// <summary>
    /// The new icon is built and assigned before the old one is disposed, so the tray never points
    /// at a disposed icon. Setting Icon to null first makes the assignment of next a real change.
    /// </summary>
    private void SetTrayStatusIcon(Color color) {
        Icon next = CreateStatusIcon(color);
        Icon previous = trayStatusIcon;
        trayStatusIcon = next;
        tray.Icon = null;
        tray.Icon = next;
        if (previous != null) previous.Dispose();
    }

    /// <summary>
    /// WindowState is reset to Normal so a window hidden while minimised comes back normal.
    /// ShowFromTray also activates it to bring it to the front.
    /// </summary>
    private void HideToTray() { Hide(); WindowState = FormWindowState.Normal; }
    private void ShowFromTray() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// Modal dialog owned by this form and disposed on return. The layout is two columns, 40% logo
    /// and 60% text.
    /// </summary>
    private void ShowAbout() {
        using (Form about = new Form {
            Text = "О программе evleVex", ClientSize = new Size(760, 450), MinimumSize = new Size(700, 420),
            StartPosition = FormStartPosition.CenterParent, BackColor = Color.White,
            Font = new Font("Segoe UI", 10F), AutoScaleMode = AutoScaleMode.Dpi,
            ShowInTaskbar = false, Icon = appIcon
        }) {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(28) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            PictureBox logo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 28, 0) };
            string logoPath = Path.Combine(baseDir, "weltazo_logo_1.1.png");
            // The logo is optional. It is copied into a new Bitmap so it stays valid after the
            // stream and the loaded image are closed.
            if (File.Exists(logoPath)) using (FileStream s = File.OpenRead(logoPath)) using (Image img = Image.FromStream(s)) logo.Image = new Bitmap(img);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            // Six rows: brand mark 62 px, version 35 px, the purpose text taking all remaining
            // height, hint 35 px, link 48 px and buttons 44 px.
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Control aboutMark = CreateBrandMark(27f); aboutMark.Dock = DockStyle.Fill;
            Label version = new Label { Text = "Версия " + appVersion, Dock = DockStyle.Fill, ForeColor = BrandMuted, TextAlign = ContentAlignment.MiddleLeft };
            Label purpose = new Label { Text = "Выборочный доступ к нужным сервисам через защищённый канал. Только явно выбранные сервисы, домены, сети и приложения идут через канал; остальной трафик и обычный DNS используют прямое интернет-соединение.", Dock = DockStyle.Fill, ForeColor = BrandDark, AutoSize = false };
            Label help = new Label { Text = "F1 открывает это окно", Dock = DockStyle.Fill, ForeColor = BrandMuted, TextAlign = ContentAlignment.MiddleLeft };
            LinkLabel site = new LinkLabel { Text = "weltazo.ru", Dock = DockStyle.Fill, LinkColor = BrandAccent, ActiveLinkColor=BrandDark, Font = new Font("Segoe UI Semibold", 11F), TextAlign = ContentAlignment.MiddleLeft };
            // Opens the address through the shell, which uses the default browser.
            site.LinkClicked += (s,e)=>Process.Start(new ProcessStartInfo("https://weltazo.ru") { UseShellExecute=true });
            ModernButton copyDiag = CreateSecondaryButton("Скопировать диагностику"); copyDiag.Width = 220; copyDiag.Margin = new Padding(0,0,10,0); copyDiag.Click += (s,e)=>CopyDiagnostics();
            ModernButton ok = CreateSecondaryButton("Закрыть"); ok.Width = 132; ok.Click += (s,e)=>about.Close();
            // RightToLeft flow, so ok, added first, ends up at the right edge with the diagnostics
            // button to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 0, 0, 4), AutoSize = false };
            buttons.Controls.Add(ok); buttons.Controls.Add(copyDiag);
            right.Controls.Add(aboutMark, 0, 0); right.Controls.Add(version, 0, 1); right.Controls.Add(purpose, 0, 2); right.Controls.Add(help, 0, 3); right.Controls.Add(site, 0, 4); right.Controls.Add(buttons, 0, 5);
            // The PictureBox does not dispose its Image, so the copied bitmap is disposed
            // explicitly once the dialog closes.
            layout.Controls.Add(logo, 0, 0); layout.Controls.Add(right, 1, 0); about.Controls.Add(layout); about.ShowDialog(this); if (logo.Image != null) logo.Image.Dispose();
        }
    }

    /// <summary>
    /// Copy failures, such as a busy clipboard, are written to the log as warnings and never
    /// thrown.
    /// </summary>
    private void CopyDiagnostics() {
        try { Clipboard.SetText(BuildDiagnostics()); Append("Диагностика скопирована в буфер обмена."); }
        catch (Exception ex) { Append("WARN Не удалось скопировать диагностику: " + ex.Message); }
    }

    /// <summary>
    /// FlushPendingLog runs before log.Text is read further down, so whatever it writes is included
    /// in the tail.
    /// </summary>
    private string BuildDiagnostics() {
        FlushPendingLog();
        StringBuilder diagnostics = new StringBuilder();
        diagnostics.AppendLine("evleVex — диагностика");
        diagnostics.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz"));
        diagnostics.AppendLine("Версия приложения: " + appVersion);
        diagnostics.AppendLine("Сборка: USER");
        // A null or whitespace UID is printed as a placeholder.
        diagnostics.AppendLine("Device UID: " + (string.IsNullOrWhiteSpace(deviceUid) ? "(нет)" : deviceUid));
        // The account line needs both deviceSession and its account to be non-null; otherwise a
        // fixed label is printed.
        diagnostics.AppendLine("Аккаунт: " + (deviceSession != null && deviceSession.account != null
            ? deviceSession.account.displayName + " / " + deviceSession.account.email
            : "(legacy bootstrap)"));
        diagnostics.AppendLine("ОС: " + Environment.OSVersion);
        diagnostics.AppendLine("Версия .NET: " + Environment.Version);
        diagnostics.AppendLine("evleVexCore: " + (string.IsNullOrWhiteSpace(persistentCore.ExecutablePath) ? "не найден" : persistentCore.ExecutablePath));
        diagnostics.AppendLine("Ядро sing-box: " + CoreVersionText());
        diagnostics.AppendLine("Core running (cached): " + YesNo(lastPersistentCoreRunning));
        diagnostics.AppendLine("Connect in progress: " + YesNo(connectInProgress));
        diagnostics.AppendLine("Маршруты IPv4: " + RouteSummary());
        diagnostics.AppendLine("Процессы evleVex:");
        diagnostics.Append(ProcessInventory());
        diagnostics.AppendLine("Профиль: " + (profile != null ? profile.name : "(не загружен)"));
        if (profile != null) {
            // Lists each effective endpoint's name, id/role, server:port and SNI. Credentials are
            // not included.
            List<TransportEndpoint> endpoints = EffectiveEndpoints();
            diagnostics.AppendLine("Транспортов: " + endpoints.Count + "  •  режим: " + TransportModeLabel());
            foreach (TransportEndpoint e in endpoints) {
                diagnostics.AppendLine("  " + e.name + " [" + e.id + "/" + e.role + "]: " + e.server + ":" + e.port + "  •  REALITY SNI: " + e.serverName);
            }
        }
        diagnostics.AppendLine("Источник профиля: " + (profileSource.Length > 0 ? profileSource : "(нет)"));
        diagnostics.AppendLine("Статус: " + status.Text);
        // An empty lastProbeFailures prints "no"; otherwise the names are comma-joined.
        diagnostics.AppendLine("Не подтверждены автопроверкой: " + (lastProbeFailures.Count == 0 ? "нет" : string.Join(", ", lastProbeFailures)));
        diagnostics.AppendLine("Режим журнала: " + (settings.logLevel ?? "info"));
        diagnostics.AppendLine("Автозапуск: " + YesNo(settings.autoStart) + "  •  Автоподключение: " + YesNo(settings.autoConnect) + "  •  Автопереподключение: " + YesNo(settings.autoReconnect));
        diagnostics.AppendLine("Политика транспорта: " + (profile != null ? TransportModeLabel() : "(профиль не загружен)"));
        diagnostics.AppendLine("Маршрут по умолчанию: DIRECT через обычный интернет");
        // Selective mode means no applications are listed. Adding any application switches the TUN
        // label to full-TUN compatibility.
        bool selectiveMode = appList.Items.Count == 0;
        // The DNS line printed below depends only on whether the SSH transport is enabled.
        bool primarySshPath = SshTransportEnabled();
        diagnostics.AppendLine("TUN режим: " + (selectiveMode ? "SELECTIVE FakeIP (только 198.18.0.0/16 + явно защищённые CIDR)" : "COMPATIBILITY full-TUN (включена маршрутизация целых приложений)"));
        diagnostics.AppendLine(primarySshPath
            ? "DNS: выбранные домены → FakeIP → protected DoH через legacy SSH; остальные → LOCAL/SYSTEM"
            : "DNS: выбранные домены → FakeIP → Reality с удалённым DNS; остальные → LOCAL/SYSTEM");
        diagnostics.AppendLine("Исключения из канала: " + (settings.excludeCidrs != null && settings.excludeCidrs.Count > 0 ? string.Join(", ", settings.excludeCidrs) : "нет"));
        List<string> presets = CheckedPresetNames().ToList();
        diagnostics.AppendLine("Готовые сервисы: " + (presets.Count > 0 ? string.Join(", ", presets) : "нет"));
        diagnostics.AppendLine("Дополнительные домены: " + CleanLines(domainList.Lines).Count);
        diagnostics.AppendLine("Приложения: " + appList.Items.Count);
        diagnostics.AppendLine("Секреты (uuid, publicKey, shortId, токен API) в диагностику не включаются.");

        // Splitting on '\n' counts lines, including an empty last element after a trailing
        // newline. With 400 pieces, Skip(250) keeps the last 150 and the header reports 400. At
        // 150 or fewer the whole log is copied.
        const int logTailLines = 150;
        string logText = log.Text ?? "";
        string[] logLines = logText.Split('\n');
        if (logLines.Length > logTailLines) {
            diagnostics.AppendLine("--- Журнал (хвост, последние " + logTailLines + " строк из " + logLines.Length + ") ---");
            diagnostics.Append(string.Join("\n", logLines.Skip(logLines.Length - logTailLines)));
        } else {
            diagnostics.AppendLine("--- Журнал ---");
            diagnostics.Append(logText);
        }
        // Each section that ends in appended file text is followed by a line break if it lacks
        // one, so the next marker starts on its own line.
        if (diagnostics.Length > 0 && diagnostics[diagnostics.Length - 1] != '\n') diagnostics.AppendLine();
        diagnostics.AppendLine();
        diagnostics.AppendLine("--- active sing-box config (sanitized) ---");
        diagnostics.Append(ReadSanitizedActiveConfig());
        if (diagnostics.Length > 0 && diagnostics[diagnostics.Length - 1] != '\n') diagnostics.AppendLine();
        diagnostics.AppendLine("--- конец active sing-box config ---");
        diagnostics.AppendLine();
        diagnostics.AppendLine("--- evleVexCore/core.log (последние 250 строк) ---");
        diagnostics.Append(ReadCoreLogTail(250));
        if (diagnostics.Length > 0 && diagnostics[diagnostics.Length - 1] != '\n') diagnostics.AppendLine();
        diagnostics.AppendLine("--- конец evleVexCore/core.log ---");
        // The self-test section appears only when a report has been stored.
        if (!string.IsNullOrWhiteSpace(lastSelfTestReport)) {
            diagnostics.AppendLine();
            diagnostics.AppendLine("--- последний встроенный самотест сети ---");
            diagnostics.Append(lastSelfTestReport);
            if (diagnostics.Length > 0 && diagnostics[diagnostics.Length - 1] != '\n') diagnostics.AppendLine();
            diagnostics.AppendLine("--- конец встроенного самотеста ---");
        }
        return diagnostics.ToString();
    }

    /// <summary>
    /// Reads active.json from the per-user local application data folder. A missing file or a read
    /// error returns a single descriptive line instead of throwing.
    /// </summary>
    private string ReadSanitizedActiveConfig() {
        try {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weltazo.ru", RunValueName, "core", "active.json");
            if (!File.Exists(path)) return "[CONFIG] active.json не найден: " + path + Environment.NewLine;
            string text = File.ReadAllText(path, Encoding.UTF8);
            // Case-insensitive match on a quoted key from the list, a colon and a quoted string
            // value. Only the text between the quotes is replaced, and the key and quotes are kept
            // through $1 and $2. For example "uuid": "abc" becomes "uuid": "<redacted>". Only
            // quoted string values are matched.
            text = Regex.Replace(text, "(?i)(\\\"(?:uuid|public_key|short_id|api_token|device_token|token|password|private_key)\\\"\\s*:\\s*\\\")[^\\\"]*(\\\")", "$1<redacted>$2");
            return "[CONFIG] path=" + path + Environment.NewLine + text + Environment.NewLine;
        }
        catch (Exception exc) { return "[CONFIG] ошибка чтения: " + exc.Message + Environment.NewLine; }
    }
    /// <summary>
    /// The inner Math.Max keeps the window at least one line even for zero or negative maxLines.
    /// With 1000 lines and 250 requested, start is 750; with 100 lines, start is 0. The header
    /// reports the total, but blank lines in the window are skipped, so fewer lines may be printed.
    /// </summary>
    private string ReadCoreLogTail(int maxLines) {
        try {
            string corePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weltazo.ru", RunValueName, "core", "core.log");
            if (!File.Exists(corePath)) return "[CORELOG] core.log не найден: " + corePath + Environment.NewLine;
            string[] all = File.ReadAllLines(corePath, Encoding.UTF8);
            int start = Math.Max(0, all.Length - Math.Max(1, maxLines));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[CORELOG] path=" + corePath + "  lines=" + all.Length);
            for (int i = start; i < all.Length; i++) {
                if (!String.IsNullOrWhiteSpace(all[i])) sb.AppendLine("[CORELOG] " + all[i]);
            }
            return sb.ToString();
        } catch (Exception exc) { return "[CORELOG] ошибка чтения: " + exc.Message + Environment.NewLine; }
    }
    /// <summary>
    /// Checks three process names. If one lookup fails, its error is recorded and the remaining
    /// names are still listed. Matches are sorted by Id so repeated reports are easy to compare.
    /// </summary>
    private static string ProcessInventory() {
        StringBuilder builder = new StringBuilder();
        foreach (string name in new[] { RunValueName, "evleVexCore", "sing-box" }) {
            Process[] matches;
            try { matches = Process.GetProcessesByName(name); }
            catch (Exception exc) { builder.AppendLine("  " + name + ": ошибка перечисления: " + exc.Message); continue; }
            if (matches.Length == 0) { builder.AppendLine("  " + name + ": нет"); continue; }
            foreach (Process process in matches.OrderBy(x => x.Id)) {
                string path = "(путь недоступен)";
                // MainModule can throw for processes this one may not inspect, and then the
                // placeholder path is kept.
                try { path = process.MainModule == null ? path : process.MainModule.FileName; } catch { }
                builder.AppendLine("  " + name + " pid=" + process.Id + " path=" + path);
                // Each Process object is disposed once its line is written.
                try { process.Dispose(); } catch { }
            }
        }
        return builder.ToString();
    }
    private static string YesNo(bool value) { return value ? "да" : "нет"; }
    /// <summary>
    /// Looks for sing-box.exe next to the persistent core's executable, or in baseDir when that
    /// path is unknown. It runs the version command with output redirected and a 4-second limit; on
    /// timeout it kills the process. Every failure returns text, so the report is always built.
    /// </summary>
    private string CoreVersionText() {
        try {
            string actualCore = persistentCore.ExecutablePath;
            string exe = !string.IsNullOrWhiteSpace(actualCore) ? Path.Combine(Path.GetDirectoryName(actualCore), "sing-box.exe") : Path.Combine(baseDir, "sing-box.exe");
            if (!File.Exists(exe)) return "sing-box.exe не найден: " + exe;
            using (Process process = new Process()) {
                process.StartInfo = new ProcessStartInfo(exe, "version")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                if (!process.Start()) return "не удалось запустить";
                if (!process.WaitForExit(4000)) { try { process.Kill(); } catch { } return "таймаут"; }
                string text = process.StandardOutput.ReadToEnd();
                try { text += process.StandardError.ReadToEnd(); } catch { }
                // Carriage returns are removed before splitting, so CRLF and LF output both give
                // clean lines. The first non-blank line of stdout plus stderr is returned with the
                // executable path.
                string[] lines = text.Replace("\r", "").Split('\n');
                string firstLine = lines.FirstOrDefault(x => x.Trim().Length > 0);
                return (firstLine ?? "неизвестно").Trim() + "  •  " + exe;
            }
        }
        catch (Exception exc) { return "ошибка: " + exc.Message; }
    }
}
}
