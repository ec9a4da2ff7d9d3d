/*
 * Builds the main window: a header holding a brand mark, status and endpoint labels and a connect
 * toggle, above four owner-drawn tabs. It also builds the log tab, handles closing to the tray,
 * and provides styling helpers and two hand-painted controls. The constructor first creates every
 * field. It then lays out the header and tabs and loads settings between building the log tab and
 * the settings tab. Only after that does it start the three periodic timers and attach startup
 * work to Shown. A user close hides the window unless isExiting is set. A real exit stops the
 * timers, cancels pending sign-in and health work, saves settings and disposes the job. The brand
 * palette is shared by the form and both nested control classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Shared palette for the header, tabs, buttons and check boxes. The Hover colours are
        /// darker shades of their base, and the Soft colours are pale tints of the same hue.
        /// </summary>
        static readonly Color BrandDark = Color.FromArgb(24, 33, 45);
        static readonly Color BrandMuted = Color.FromArgb(99, 110, 125);
        static readonly Color BrandAccent = Color.FromArgb(9, 153, 121);
        static readonly Color BrandAccentHover = Color.FromArgb(8, 142, 113);
        static readonly Color BrandAccentSoft = Color.FromArgb(236, 249, 246);
        static readonly Color BrandDanger = Color.FromArgb(214, 69, 80);
        static readonly Color BrandDangerHover = Color.FromArgb(194, 59, 69);
        static readonly Color BrandDangerSoft = Color.FromArgb(253, 238, 239);
        static readonly Color BrandWarning = Color.FromArgb(214, 141, 18);
        static readonly Color BrandSurface = Color.FromArgb(247, 250, 252);
        static readonly Color BrandBorder = Color.FromArgb(221, 227, 234);

        internal MainForm()
        {
            // baseDir must be set before PersistentCoreClient is created a few lines below,
            // because it is passed to its constructor.
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
            appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            appIcon = LoadApplicationIcon();
            persistentCore = new PersistentCoreClient(baseDir);
            coreJob = new CoreJob();
            lastProfileKey = "";
            uiToolTip = new ToolTip();
            presetChecks = new List<AccentCheckBox>();
            domainList = new TextBox();
            appList = new ListBox();
            tray = new NotifyIcon();
            trayToggle = new ToolStripMenuItem("Подключить");
            // WordWrap is off, so each log line stays on one row and long lines scroll sideways
            // instead of folding.
            log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("Consolas", 9F), WordWrap = false };
            // Built once from the log box's font, so the bold face matches its family and size.
            logBoldFont = new Font(log.Font, FontStyle.Bold);
            // Formatting written before the box has a handle is lost when the handle is created
            // under Mono, so the handle exists before the first line.
            log.Handle.ToString();
            logLevelCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(0, 6, 12, 0) };
            logClearButton = CreateSecondaryButton("Очистить");
            logCopyButton = CreateSecondaryButton("Копировать");
            logSelfTestButton = CreateSecondaryButton("Самотест сети");
            chkAutoStart = new AccentCheckBox();
            chkAutoConnect = new AccentCheckBox();
            chkAutoReconnect = new AccentCheckBox();
            chkKillConflicts = new AccentCheckBox();
            masqCombo = new ComboBox();
            // The transport list holds only "auto" until RefreshMasqOptions runs further down,
            // after settings and device state are loaded.
            transportOptionIds = new List<string> { "auto" };
            excludeCidrsBox = new TextBox();
            accountStatusLabel = new Label();
            accountEmailBox = new TextBox();
            accountEmailButton = new ModernButton();
            accountLogoutButton = new ModernButton();
            // Intervals are in milliseconds: the pending log is flushed every 250 ms, core status
            // is polled every 5 s and core activity is read every second. domainApplyTimer is not
            // started here; its Tick stops it before applying edits, so it acts as a one-second
            // one-shot delay.
            logFlushTimer = new System.Windows.Forms.Timer { Interval = 250 };
            coreStatusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            coreActivityTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            domainApplyTimer = new System.Windows.Forms.Timer { Interval = 1000 };

            Text = "evleVex";
            Icon = appIcon;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(940, 720);
            MinimumSize = new Size(760, 640);
            StartPosition = FormStartPosition.CenterScreen;

            // Header grid: a fixed 170 px brand column, a stretching middle column and a fixed 190
            // px toggle column. The rows split 55/45 so status sits above endpoint, while the mark
            // and toggle span both rows.
            var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 92, ColumnCount = 3, RowCount = 2, BackColor = Color.White, Padding = new Padding(22, 12, 22, 8) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            Control mark = CreateBrandMark(20f);
            mark.Dock = DockStyle.Fill;
            status = new Label { Text = "●  Отключено", Dock = DockStyle.Fill, ForeColor = BrandMuted, Font = new Font("Segoe UI Semibold", 11F), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            endpoint = new Label { Text = "", Dock = DockStyle.Fill, ForeColor = BrandMuted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            toggle = new ModernButton { Text = "Подключить", IconKind = ButtonIcon.Power, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10.5F), Margin = new Padding(0, 6, 0, 6) };
            // Paints the toggle in its disconnected colours, to match the initial "Отключено"
            // status text.
            SetTogglePalette(false);
            toggle.Click += ToggleButton_Click;
            header.Controls.Add(mark, 0, 0);
            header.SetRowSpan(mark, 2);
            header.Controls.Add(status, 1, 0);
            header.Controls.Add(endpoint, 1, 1);
            header.Controls.Add(toggle, 2, 0);
            header.SetRowSpan(toggle, 2);

            // OwnerDrawFixed with Fixed sizing makes every tab 170×36 and hands all tab painting
            // to the DrawItem handler below.
            var tabs = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, ItemSize = new Size(170, 36), SizeMode = TabSizeMode.Fixed, Padding = new Point(14, 6) };
            tabs.DrawItem += (s, e) =>
            {
                TabPage page = tabs.TabPages[e.Index];
                bool selected = e.Index == tabs.SelectedIndex;
                Color color = selected ? BrandAccent : BrandMuted;
                // The selected tab is drawn on white in the accent colour; the others use the
                // surface fill and the muted colour.
                using (var background = new SolidBrush(selected ? Color.White : BrandSurface)) e.Graphics.FillRectangle(background, e.Bounds);
                // The icon is an 18 px square placed 12 px from the tab's left edge and centred
                // vertically; in a 36 px tab its top is Top + 9. The text starts at 36 px, leaving
                // a 6 px gap after the icon. The tab's title selects which icon is drawn.
                DrawTabIcon(e.Graphics, new Rectangle(e.Bounds.Left + 12, e.Bounds.Top + (e.Bounds.Height - 18) / 2, 18, 18), page.Text, color);
                TextRenderer.DrawText(e.Graphics, page.Text, Font, new Rectangle(e.Bounds.Left + 36, e.Bounds.Top, e.Bounds.Width - 40, e.Bounds.Height), color, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            };
            var routingTab = new TabPage("Маршрутизация") { BackColor = Color.White, Padding = new Padding(10) };
            var logTab = new TabPage("Журнал") { BackColor = Color.White, Padding = new Padding(10) };
            var settingsTab = new TabPage("Настройки") { BackColor = Color.White, Padding = new Padding(10) };
            var accountTab = new TabPage("Аккаунт") { BackColor = Color.White };
            tabs.TabPages.AddRange(new[] { routingTab, logTab, settingsTab, accountTab });

            // The log box and level combo exist before LoadSettings runs, while the settings and
            // account tabs are built only after it.
            BuildRoutingTab(routingTab);
            BuildLogTab(logTab);
            LoadSettings();
            BuildSettingsTab(settingsTab);
            BuildAccountTab(accountTab);
            LoadDeviceState();
            RefreshMasqOptions();
            InitializeTray();
            // Subscribed only after the builders and loaders above, so any selection they make on
            // the combo does not run the handler.
            logLevelCombo.SelectedIndexChanged += LogLevelCombo_SelectedIndexChanged;

            // The Fill control is added before the Top-docked header, so the header claims its 92
            // px strip first and the tabs fill the rest. Reversing the order would lay the header
            // over the tabs.
            Controls.Add(tabs);
            Controls.Add(header);

            logFlushTimer.Tick += (s, e) => FlushPendingLog();
            coreStatusTimer.Tick += CoreStatusTimer_Tick;
            coreActivityTimer.Tick += (s, e) => ReadCoreActivity();
            // Each scheduled run fires once, because the timer stops itself before applying the
            // domain edits.
            domainApplyTimer.Tick += (s, e) => { domainApplyTimer.Stop(); OnDomainsEdited(); };
            logFlushTimer.Start();
            coreStatusTimer.Start();
            coreActivityTimer.Start();

            // KeyPreview lets F1 reach the form's KeyDown even when a child control has focus.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.F1) return;
                e.Handled = true;
                ShowAbout();
            };
            // Startup attach waits for Shown, so it runs once the window is visible, with the tab
            // control and account tab passed in.
            Shown += (s, e) => RunStartupAttach(tabs, accountTab);
            FormClosing += OnMainFormClosing;
        }

        private void BuildLogTab(TabPage tab)
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.White };
            var levelLabel = new Label { Text = "Уровень:", AutoSize = true, ForeColor = BrandDark, Margin = new Padding(0, 10, 6, 0) };
            logLevelCombo.Items.AddRange(LogLevelValues);
            StyleComboBox(logLevelCombo);
            logClearButton.Width = 130;
            logCopyButton.Width = 140;
            logSelfTestButton.Width = 170;
            // Clear and Copy act only on the text in the box; core.log on disk is reached through
            // the context menu items.
            logClearButton.Click += (s, e) => log.Clear();
            logCopyButton.Click += (s, e) => CopyToClipboard(log.Text);
            logSelfTestButton.Click += SelfTestButton_Click;
            bar.Controls.AddRange(new Control[] { levelLabel, logLevelCombo, logClearButton, logCopyButton, logSelfTestButton });

            var menu = new ContextMenuStrip();
            var copySelection = new ToolStripMenuItem("Копировать выделенное", null, (s, e) => CopyToClipboard(log.SelectedText));
            var copyVisible = new ToolStripMenuItem("Копировать видимый журнал", null, (s, e) => CopyToClipboard(log.Text));
            // If lastDirectErrorGroupText is null or empty, CopyToClipboard returns without
            // touching the clipboard.
            var copyDirectGroup = new ToolStripMenuItem("Копировать группу ошибок DIRECT", null, (s, e) => CopyToClipboard(lastDirectErrorGroupText));
            var openCoreLog = new ToolStripMenuItem("Открыть core.log", null, (s, e) => OpenWithShell(CoreLogPath()));
            var showCoreFolder = new ToolStripMenuItem("Показать папку ядра", null, (s, e) => OpenWithShell(System.IO.Path.GetDirectoryName(CoreLogPath())));
            menu.Items.AddRange(new ToolStripItem[] { copySelection, copyVisible, copyDirectGroup, new ToolStripSeparator(), openCoreLog, showCoreFolder });
            // Item states are recomputed every time the menu opens, so they follow the current
            // selection and log text.
            menu.Opening += (s, e) => UpdateLogMenuItems(copySelection, copyVisible, copyDirectGroup, openCoreLog, showCoreFolder);
            log.ContextMenuStrip = menu;

            layout.Controls.Add(bar, 0, 0);
            layout.Controls.Add(CreateBorderedHost(log), 0, 1);
            tab.Controls.Add(layout);
        }

        private void CopyToClipboard(string text)
        {
            // Null or empty text returns early, leaving the clipboard's previous contents in
            // place.
            if (string.IsNullOrEmpty(text)) return;
            // A clipboard failure, such as the clipboard being held by another process, becomes a
            // WARN log line instead of an exception.
            try { Clipboard.SetText(text); }
            catch (Exception ex) { Append("WARN Не удалось скопировать в буфер обмена: " + ex.Message); }
        }

        private void OpenWithShell(string path)
        {
            // UseShellExecute opens a file with its associated program and a folder in the file
            // browser; any failure is logged rather than thrown.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Append("WARN Не удалось открыть " + path + ": " + ex.Message); }
        }

        /// <summary>
        /// Closing the window only hides it to the tray; the tray's "Выход" sets isExiting first.
        /// The persistent core keeps running after the client exits.
        /// </summary>
        private void OnMainFormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close while not exiting is turned into hide-to-tray. Other close
            // reasons, such as a system shutdown, and any close after isExiting is set fall
            // through to cleanup.
            if (!isExiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // Set here as well, so a repeated FormClosing during or after cleanup goes straight to
            // cleanup and never hides the window.
            isExiting = true;
            // The timers stop first, so no tick runs while the state below is being torn down.
            logFlushTimer.Stop();
            coreStatusTimer.Stop();
            coreActivityTimer.Stop();
            domainApplyTimer.Stop();
            CancelHealthMonitor();
            if (authCts != null) authCts.Cancel();
            // A failed save is logged and cleanup continues, so the tray icon is still removed and
            // the job still disposed.
            try { SaveSettings(); }
            catch (Exception ex) { Append("WARN Не удалось сохранить settings.json: " + ex.Message); }
            tray.Visible = false;
            coreJob.Dispose();
        }

        private GroupBox CreateGroup(string title)
        {
            return new GroupBox { Text = title, Dock = DockStyle.Fill, ForeColor = BrandDark, BackColor = Color.White, Font = new Font("Segoe UI Semibold", 10F), Padding = new Padding(10, 8, 10, 10), Margin = new Padding(7) };
        }

        private ModernButton CreateSecondaryButton(string text)
        {
            return new ModernButton
            {
                Text = text,
                Height = 38,
                BackColor = Color.White,
                ForeColor = BrandDark,
                BorderColor = BrandBorder,
                HoverBackColor = BrandSurface,
                PressedBackColor = BrandBorder,
                IconColor = BrandDark,
                Margin = new Padding(0, 0, 10, 10)
            };
        }

        /// <summary>
        /// Border effect: the host panel is filled with the border colour and has 1 px padding,
        /// while the child fills the inside. This leaves a 1 px line showing around the child.
        /// </summary>
        private Panel CreateBorderedHost(Control control)
        {
            var host = new Panel { Dock = DockStyle.Fill, BackColor = BrandBorder, Padding = new Padding(1), Margin = Padding.Empty };
            control.Dock = DockStyle.Fill;
            host.Controls.Add(control);
            return host;
        }

        /// <summary>
        /// Text box style: the box is docked at the top of a surface-coloured panel with 10 px
        /// padding on the left, top and right, then wrapped in the 1 px border host.
        /// </summary>
        private Panel CreateTextInputHost(TextBox box)
        {
            var inner = new Panel { Dock = DockStyle.Fill, BackColor = BrandSurface, Padding = new Padding(10, 10, 10, 0) };
            box.Dock = DockStyle.Top;
            inner.Controls.Add(box);
            return CreateBorderedHost(inner);
        }

        private Label CreateBrandMark(float size)
        {
            // The brand mark is plain text in the accent colour. AutoSize is off, so the header
            // cell it is docked into decides its size.
            return new Label { Text = "evleVex", ForeColor = BrandAccent, Font = new Font("Segoe UI Semibold", size), TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, BackColor = Color.Transparent };
        }

        private static void StyleComboBox(ComboBox combo)
        {
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = Color.White;
            combo.ForeColor = BrandDark;
        }

        /// <summary>
        /// A button painted by hand: a rounded fill that follows the mouse state, an optional
        /// outline and a line icon left of the text.
        /// </summary>
        private sealed class ModernButton : Button
        {
            /// <summary>
            /// hover and pressed select the fill colour in OnPaint. Each mouse override below
            /// updates them and calls Invalidate, so the button repaints in its new state.
            /// </summary>
            bool hover;
            bool pressed;

            internal ModernButton()
            {
                // UserPaint with AllPaintingInWmPaint and double buffering sends all drawing to
                // OnPaint without flicker. Flat style with a zero border size keeps the stock
                // frame from showing.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                Cursor = Cursors.Hand;
            }

            internal ButtonIcon IconKind { get; set; }
            internal Color IconColor { get; set; }
            internal Color BorderColor { get; set; }
            internal Color HoverBackColor { get; set; }
            internal Color PressedBackColor { get; set; }

            protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
            /// <summary>
            /// Leaving also clears pressed, so dragging off the button while the mouse is held does
            /// not leave the pressed colour behind.
            /// </summary>
            protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
            protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Clearing to the parent's colour makes the corners outside the rounded shape
                // blend into the background.
                g.Clear(Parent != null ? Parent.BackColor : Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Priority runs pressed, then hover, then BackColor; an unset (empty) pressed or
                // hover colour falls through to the next one. A disabled button lightens whichever
                // colour was chosen.
                Color fill = pressed && !PressedBackColor.IsEmpty ? PressedBackColor : hover && !HoverBackColor.IsEmpty ? HoverBackColor : BackColor;
                if (!Enabled) fill = ControlPaint.Light(fill);
                // One pixel smaller than the control, so the outline's right and bottom edges stay
                // inside the drawable area.
                Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath path = RoundedRect(bounds, 8))
                using (var brush = new SolidBrush(fill))
                {
                    g.FillPath(brush, path);
                    // The outline is skipped when BorderColor is unset or fully transparent.
                    if (!BorderColor.IsEmpty && BorderColor.A > 0)
                        using (var pen = new Pen(BorderColor)) g.DrawPath(pen, path);
                }
                Size textSize = TextRenderer.MeasureText(Text, Font);
                int iconWidth = IconKind == ButtonIcon.None ? 0 : 24;
                // The icon and text are centred as one block. With Width 140, text 80 px and an
                // icon (24 px), left = (140 - 80 - 24) / 2 = 18. Left never drops below 8, so long
                // text starts at 8 and ends with an ellipsis.
                int left = Math.Max(8, (Width - textSize.Width - iconWidth) / 2);
                if (iconWidth > 0)
                    DrawButtonIcon(g, new Rectangle(left, (Height - 16) / 2, 16, 16), IconKind, IconColor);
                Color text = Enabled ? ForeColor : ControlPaint.Light(ForeColor);
                TextRenderer.DrawText(g, Text, Font, new Rectangle(left + iconWidth, 0, Width - left - iconWidth, Height), text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// A check box whose box is drawn in the brand accent.
        /// </summary>
        private sealed class AccentCheckBox : CheckBox
        {
            internal AccentCheckBox()
            {
                // Same painting setup as ModernButton, so OnPaint draws both the box and the
                // label.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Parent != null ? Parent.BackColor : Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The 18 px box is centred vertically below the top padding; with Height 30 and
                // Padding.Top 0, top = 6. Max(0, …) keeps a short control from placing the box
                // above its padding.
                int top = Padding.Top + Math.Max(0, (Height - Padding.Top - 18) / 2);
                Rectangle box = new Rectangle(Padding.Left, top, 18, 18);
                using (GraphicsPath path = RoundedRect(box, 4))
                {
                    using (var brush = new SolidBrush(Checked ? BrandAccent : Color.White)) g.FillPath(brush, path);
                    using (var pen = new Pen(Checked ? BrandAccent : BrandBorder, 1.5f)) g.DrawPath(pen, path);
                }
                // The check mark is a three-point white line drawn inside the 18 px box over the
                // accent fill.
                if (Checked)
                    using (var pen = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(pen, new[] { new Point(box.Left + 4, box.Top + 9), new Point(box.Left + 8, box.Top + 13), new Point(box.Left + 14, box.Top + 5) });
                // The label starts 8 px right of the box; a disabled box draws its text in the
                // muted colour.
                TextRenderer.DrawText(g, Text, Font, new Rectangle(box.Right + 8, Padding.Top, Width - box.Right - 8, Height - Padding.Top), Enabled ? ForeColor : BrandMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            }
        }
    }
}
