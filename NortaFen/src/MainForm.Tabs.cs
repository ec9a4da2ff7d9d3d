/*
 * Builds the contents of three tab pages of the main window: routing choices, general settings and
 * the e-mail account screen. Each builder lays out a TableLayoutPanel grid on the given TabPage,
 * styles form fields that the rest of MainForm also reads, and wires their events so that most
 * edits write straight into the settings object. Domain edits also schedule a live apply, the
 * auto-start box calls ApplyAutoStart, and turning on conflict killing starts a background scan.
 * The buildingSettingsUi flag is the shared guard: while it is set, the text and combo handlers
 * skip their writes, so filling the fields from code does not echo back into settings. The account
 * tab places its header and e-mail row by hand in Resize handlers, which also run once during the
 * build to set the first bounds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NortaFen {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Lays out the routing tab as a two-column grid. The top row holds presets on the left and
        /// extra domains on the right, the middle row has the application list across both columns,
        /// and the bottom row has a one-line hint.
        /// </summary>
        private void BuildRoutingTab(TabPage tab) {
            // The tab scrolls and the grid has a minimum size, so a small window shows scrollbars
            // instead of squeezing the 660x490 layout.
            tab.AutoScroll = true;
            var p = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                BackColor = System.Drawing.Color.White,
                Padding = Padding.Empty,
                AutoScroll = true,
                MinimumSize = new System.Drawing.Size(660, 490)
            };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
            // Row heights: 190 px for presets and domains, the application block takes the
            // remaining height, and 46 px for the hint strip.
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 190F));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));

            var presets = CreateGroup("Готовые сервисы");
            var presetGrid = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = System.Drawing.Color.White, Padding = new Padding(4, 6, 4, 0)};
            presetGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            presetGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            presetGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            presetGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            // Clearing first means presetChecks only ever holds the boxes from this build. A
            // rebuild therefore cannot leave stale checkboxes behind.
            this.presetChecks.Clear();
            for (int i = 0; i < PresetOrder.Length; i++) {
                string key = PresetOrder[i];
                var cb = new AccentCheckBox {Text = key, Dock = DockStyle.Fill, Height = 34, Margin = new Padding(0, 0, 8, 2)};
                presetChecks.Add(cb);
                // Two presets per row in PresetOrder order: for example i = 3 gives column 3 % 2 =
                // 1 and row 3 / 2 = 1, which is the bottom-right cell.
                presetGrid.Controls.Add(cb, i % 2, i / 2);
            }
            presets.Controls.Add(presetGrid);

            var domainsGroup = CreateGroup("Дополнительные домены — по одному в строке");
            this.domainList.Multiline = true;
            this.domainList.ScrollBars = ScrollBars.Vertical;
            this.domainList.Dock = DockStyle.Fill;
            this.domainList.BorderStyle = BorderStyle.None;
            this.domainList.BackColor = BrandSurface;
            this.domainList.ForeColor = BrandDark;
            this.domainList.Font = new Font("Segoe UI", 10F);
            this.domainList.Margin = Padding.Empty;
            // Each edit replaces settings.domains with the cleaned lines and schedules a live
            // apply. Changes made from code while buildingSettingsUi is set are ignored, so
            // loading saved domains does not trigger an apply.
            this.domainList.TextChanged += (s, e) => {
                if (this.buildingSettingsUi) {
                    return;
                }
                this.settings.domains = CleanLines(this.domainList.Lines);
                this.ScheduleLiveDomainApply();
            };
            domainsGroup.Controls.Add(CreateBorderedHost(this.domainList));

            var appsGroup = CreateGroup("Приложения, которые работают через приватный канал");
            appsGroup.MinimumSize = new Size(0, 230);
            // The button column is fixed at 178 px, enough for the 158 px buttons plus the 14 px
            // left padding of their flow panel. The list column takes the rest of the width.
            var appsGrid = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = System.Drawing.Color.White, MinimumSize = new Size(0, 180)};
            appsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            appsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178F));
            this.appList.Dock = DockStyle.Fill;
            this.appList.BorderStyle = BorderStyle.None;
            this.appList.BackColor = BrandSurface;
            this.appList.ForeColor = BrandDark;
            this.appList.Font = new Font("Segoe UI", 9.5F);
            this.appList.HorizontalScrollbar = true;
            // Top-down flow with wrapping turned off keeps the three buttons stacked in one
            // column, even when the height is short.
            var appButtons = new FlowLayoutPanel {Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14, 4, 0, 18), BackColor = System.Drawing.Color.White, MinimumSize = new Size(0, 170)};
            var addApp = CreateSecondaryButton("Добавить .exe");
            addApp.Width = 158;
            addApp.IconKind = ButtonIcon.Add;
            addApp.IconColor = BrandAccent;
            addApp.BackColor = BrandAccentSoft;
            addApp.BorderColor = Color.FromArgb(184, 230, 219);
            addApp.HoverBackColor = Color.FromArgb(219, 244, 238);
            var pickProcess = CreateSecondaryButton("Выбрать процесс");
            pickProcess.Width = 158;
            pickProcess.IconKind = ButtonIcon.Process;
            pickProcess.IconColor = BrandAccent;
            var removeApp = CreateSecondaryButton("Удалить");
            removeApp.Width = 158;
            removeApp.IconKind = ButtonIcon.Trash;
            removeApp.IconColor = BrandDanger;
            removeApp.ForeColor = BrandDanger;
            removeApp.BorderColor = Color.FromArgb(239, 184, 188);
            removeApp.HoverBackColor = BrandDangerSoft;
            removeApp.PressedBackColor = Color.FromArgb(250, 224, 226);
            addApp.Click += (s, e) => AddApplication();
            pickProcess.Click += (s, e) => SelectRunningProcess();
            // SelectedIndex is -1 when nothing is selected, so the click does nothing in that
            // case. Otherwise only the highlighted entry is removed from the list box.
            removeApp.Click += (s, e) => {
                if (this.appList.SelectedIndex >= 0) {
                    this.appList.Items.RemoveAt(this.appList.SelectedIndex);
                }
            };
            appButtons.Controls.Add(addApp);
            appButtons.Controls.Add(pickProcess);
            appButtons.Controls.Add(removeApp);
            appsGrid.Controls.Add(CreateBorderedHost(this.appList), 0, 0);
            appsGrid.Controls.Add(appButtons, 1, 0);
            appsGroup.Controls.Add(appsGrid);

            var hint = new Panel {Dock = DockStyle.Fill, BackColor = BrandAccentSoft, Padding = new Padding(12, 0, 12, 0), Margin = new Padding(7, 8, 7, 0)};
            // AutoEllipsis cuts the long hint with an ellipsis when it does not fit the 46 px row,
            // instead of wrapping it out of view.
            var hintLabel = new Label {Text = "ⓘ  Невыбранный трафик идёт напрямую. Авто для выбранного: YouTube → Rutube, AI → VK, Web-домены → Yandex; при деградации новые соединения переходят на резерв.", ForeColor = BrandMuted, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft};
            hint.Controls.Add(hintLabel);

            p.Controls.Add(presets, 0, 0);
            p.Controls.Add(domainsGroup, 1, 0);
            p.Controls.Add(appsGroup, 0, 1);
            // The applications block and the hint start in column 0 and span both columns, so they
            // use the full width under the two top groups.
            p.SetColumnSpan(appsGroup, 2);
            p.Controls.Add(hint, 0, 2);
            p.SetColumnSpan(hint, 2);
            tab.Controls.Add(p);
        }
        /// <summary>
        /// Lays out the settings tab as one column of fixed-height rows: four checkboxes, a hint,
        /// the transport picker and the excluded-address editor. A final percent row takes up any
        /// leftover height.
        /// </summary>
        private void BuildSettingsTab(TabPage tab) {
            tab.AutoScroll = true;
            var p = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                BackColor = System.Drawing.Color.White,
                AutoScroll = true,
                MinimumSize = new System.Drawing.Size(620, 520),
                Padding = new Padding(4, 0, 4, 0)
            };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The first checkbox row is 46 px and the next three are 40 px. The larger top padding
            // of the auto-start box (10 vs 8) uses the extra room.
            for (int r = 0; r < 4; r++) {
                p.RowStyles.Add(new RowStyle(SizeType.Absolute, r == 0 ? 46F : 40F));
            }
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 160F));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            this.chkAutoStart.Text = "Запускать evleVex вместе с Windows";
            // Checked is set from settings before the handler is attached. This way, loading the
            // saved value does not call ApplyAutoStart during the build.
            this.chkAutoStart.Checked = settings.autoStart;
            this.chkAutoStart.ForeColor = BrandDark;
            this.chkAutoStart.Font = new Font("Segoe UI", 10.5F);
            this.chkAutoStart.AutoSize = true;
            this.chkAutoStart.Padding = new Padding(4, 10, 0, 0);
            // Every toggle stores the new value and calls ApplyAutoStart at once, whether the box
            // was switched on or off.
            this.chkAutoStart.CheckedChanged += (s, e) => {
                settings.autoStart = this.chkAutoStart.Checked;
                ApplyAutoStart();
            };
            this.chkAutoConnect.Text = "Подключаться автоматически при запуске";
            this.chkAutoConnect.Checked = this.settings.autoConnect;
            this.chkAutoConnect.ForeColor = BrandDark;
            this.chkAutoConnect.Font = new Font("Segoe UI", 10.5F);
            this.chkAutoConnect.AutoSize = true;
            this.chkAutoConnect.Padding = new Padding(4, 8, 0, 0);
            this.chkAutoReconnect.Text = "Переподключаться автоматически при обрыве";
            this.chkAutoReconnect.Checked = this.settings.autoReconnect;
            this.chkAutoReconnect.ForeColor = BrandDark;
            this.chkAutoReconnect.Font = new Font("Segoe UI", 10.5F);
            this.chkAutoReconnect.AutoSize = true;
            this.chkAutoReconnect.Padding = new Padding(4, 8, 0, 0);

            this.chkKillConflicts.Text = "Автокиллер конфликтных сервисов (GoodbyeDPI и подобные DPI-инъекторы)";
            // The saved value is assigned before the handler is attached, so a saved true does not
            // start a scan while the tab is built.
            this.chkKillConflicts.Checked = this.settings.killConflicts;
            this.chkKillConflicts.ForeColor = BrandDark;
            this.chkKillConflicts.Font = new Font("Segoe UI", 10.5F);
            this.chkKillConflicts.AutoSize = true;
            this.chkKillConflicts.Padding = new Padding(4, 8, 0, 0);
            // Only switching the option on starts a background scan (called with true). Switching
            // it off just stores false.
            this.chkKillConflicts.CheckedChanged += (s, e) => {
                settings.killConflicts = chkKillConflicts.Checked;
                if (settings.killConflicts) {
                    RunInBackground(() => ScanConflictSourcesAsync(true));
                }
            };
            var hintLabel = new Label {Text = "ⓘ  Security mode: фоновые проверки редкие; при подтверждённом обрыве reconnect использует длинный backoff (15–300 с, затем cooldown 15 мин). Выбранные домены не падают в DIRECT.", ForeColor = BrandMuted, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(4, 9, 6, 0)};

            // Two-by-two grid for the transport picker: a fixed 150 px label column beside the
            // combo, with the hint under the combo in the second row.
            var mf = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = System.Drawing.Color.White, Padding = new Padding(4, 4, 4, 2), Margin = Padding.Empty};
            mf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            mf.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mf.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            mf.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var masqLabel = new Label {Text = "Транспорт REALITY:", ForeColor = BrandDark, AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), TextAlign = ContentAlignment.MiddleLeft};
            this.masqCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.masqCombo.Dock = DockStyle.Fill;
            this.masqCombo.Margin = new Padding(0, 2, 0, 2);
            this.masqCombo.ForeColor = BrandDark;
            this.masqCombo.Font = new Font("Segoe UI", 10F);
            StyleComboBox(this.masqCombo);
            // The placeholder is added with buildingSettingsUi set, and selecting it must not
            // change settings.transportMode.
            this.buildingSettingsUi = true;
            this.masqCombo.Items.Add("— профиль не загружен —");
            this.masqCombo.SelectedIndex = 0;
            this.buildingSettingsUi = false;
            // Item i of the combo must match transportOptionIds[i]. Changes are skipped while
            // buildingSettingsUi is set, and also for any index that has no id. With only the
            // placeholder shown and no ids loaded, index 0 fails the Count check, so
            // settings.transportMode stays unchanged.
            masqCombo.SelectedIndexChanged += (s, e) => {
                if (buildingSettingsUi || masqCombo.SelectedIndex < 0 || masqCombo.SelectedIndex >= transportOptionIds.Count) {
                    return;
                }
                settings.transportMode = transportOptionIds[masqCombo.SelectedIndex];
            };
            var masqHint = new Label {Text = "Авто для выбранного трафика: Video→Rutube, AI→VK, Web→Yandex. Остальное идёт напрямую.", ForeColor = BrandMuted, AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 4, 0, 0)};
            mf.Controls.Add(masqLabel, 0, 0);
            mf.Controls.Add(this.masqCombo, 1, 0);
            mf.Controls.Add(masqHint, 1, 1);

            // The excluded-address block uses a 44/56 split, with the label on the left and the
            // input plus its example on the right.
            var extra = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = System.Drawing.Color.White, Padding = new Padding(4,6,4,0), Margin = System.Windows.Forms.Padding.Empty};
            extra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            extra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
            extra.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var excludeLabel = new Label {Text = "Не направлять в канал (адреса/CIDR, по одному на строку):", ForeColor = BrandDark, AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 6, 12, 0)};
            this.excludeCidrsBox.Multiline = true;
            this.excludeCidrsBox.ScrollBars = ScrollBars.Vertical;
            this.excludeCidrsBox.BorderStyle = BorderStyle.None;
            this.excludeCidrsBox.BackColor = BrandSurface;
            this.excludeCidrsBox.Font = new Font("Consolas", 9.5F);
            this.excludeCidrsBox.ForeColor = BrandDark;
            // Like the domain box, each edit replaces settings.excludeCidrs with the cleaned lines
            // unless the UI is being filled from code. No live apply is scheduled here.
            this.excludeCidrsBox.TextChanged += (s, e) => { if (!this.buildingSettingsUi) this.settings.excludeCidrs = CleanLines(this.excludeCidrsBox.Lines); };
            // The host panel's BrandBorder background, seen through 1 px of padding around the
            // docked text box, draws a one-pixel border.
            var excludeInput = new Panel {Dock = DockStyle.Fill, BackColor = BrandBorder, Padding = new Padding(1), Margin = System.Windows.Forms.Padding.Empty};
            this.excludeCidrsBox.Dock = DockStyle.Fill;
            excludeInput.Controls.Add(this.excludeCidrsBox);
            var excludeRight = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = System.Drawing.Color.White, Margin = System.Windows.Forms.Padding.Empty};
            excludeRight.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The input gets a fixed 82 px and the example text fills the rest of the 160 px row.
            excludeRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
            excludeRight.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var excludeHint = new Label {Text = "Например: 203.0.113.10 или 10.10.0.0/16. Эти адреса и сети пойдут напрямую, минуя канал.", ForeColor = BrandMuted, AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 7, 0, 0)};
            excludeRight.Controls.Add(excludeInput, 0, 0);
            excludeRight.Controls.Add(excludeHint, 0, 1);
            extra.Controls.Add(excludeLabel, 0, 0);
            extra.Controls.Add(excludeRight, 1, 0);

            // Rows 0–6 are filled here. Row 7 is the percent row, and it stays empty to take up
            // the extra height.
            p.Controls.Add(chkAutoStart, 0, 0);
            p.Controls.Add(chkAutoConnect, 0, 1);
            p.Controls.Add(chkAutoReconnect, 0, 2);
            p.Controls.Add(chkKillConflicts, 0, 3);
            p.Controls.Add(hintLabel, 0, 4);
            p.Controls.Add(mf, 0, 5);
            p.Controls.Add(extra, 0, 6);
            tab.Controls.Add(p);
        }
        /// <summary>
        /// Builds the account tab: a header with status text and a logout button, an e-mail label,
        /// a row with the address box and a continue button, and a framed note. The header and
        /// e-mail row are placed by code in their Resize handlers, not by docking.
        /// </summary>
        private void BuildAccountTab(TabPage tab) {
            this.accountLayout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = System.Drawing.Color.White,
                Padding = new Padding(22, 16, 22, 18)
            };
            this.accountLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.accountLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
            this.accountLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            this.accountLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            this.accountLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var accountHeader = new Panel {Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Margin = Padding.Empty};
            this.accountStatusLabel.ForeColor = BrandDark;
            this.accountStatusLabel.Font = new Font("Segoe UI Semibold", 10.8F);
            this.accountStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            // The right padding of 205 px keeps the status text clear of the 184 px logout button.
            // The label fills the whole header, and the button sits over its right end.
            this.accountStatusLabel.Padding = new Padding(4, 4, 205, 0);
            this.accountStatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.accountLogoutButton.Text = "Выйти из аккаунта";
            this.accountLogoutButton.Width = 184;
            this.accountLogoutButton.Height = 40;
            this.accountLogoutButton.BackColor = System.Drawing.Color.White;
            this.accountLogoutButton.ForeColor = BrandDanger;
            this.accountLogoutButton.BorderColor = Color.FromArgb(239, 184, 188);
            this.accountLogoutButton.HoverBackColor = BrandDangerSoft;
            this.accountLogoutButton.PressedBackColor = Color.FromArgb(250, 224, 226);
            this.accountLogoutButton.IconKind = ButtonIcon.Logout;
            this.accountLogoutButton.IconColor = BrandDanger;
            this.accountLogoutButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Both account buttons are disabled while LogoutAsync runs. This blocks a second
            // logout or an e-mail login from starting during it, and both are enabled again when
            // it completes.
            this.accountLogoutButton.Click += async (s, e) => {
                this.accountLogoutButton.Enabled = false;
                this.accountEmailButton.Enabled = false;
                await this.LogoutAsync();
                this.accountLogoutButton.Enabled = true;
                this.accountEmailButton.Enabled = true;
            };
            accountHeader.Controls.Add(this.accountStatusLabel);
            accountHeader.Controls.Add(this.accountLogoutButton);
            // Stretches the status label over the whole header and centers the button vertically,
            // 4 px from the right edge. For a header 92 px high and a 40 px button, top = (92 -
            // 40) / 2 = 26. Math.Max(0, …) pins the button to the edge when the header is smaller
            // than the button.
            Action layoutHeader = () => {
                this.accountStatusLabel.SetBounds(0, 0, accountHeader.ClientSize.Width, accountHeader.ClientSize.Height);
                int buttonTop = Math.Max(0, (accountHeader.ClientSize.Height - this.accountLogoutButton.Height) / 2);
                this.accountLogoutButton.Location = new Point(Math.Max(0, accountHeader.ClientSize.Width - this.accountLogoutButton.Width - 4), buttonTop);
                // Bringing the button to the front keeps it on top of the full-size label, so it
                // can still be seen and clicked.
                this.accountLogoutButton.BringToFront();
            };
            accountHeader.Resize += (s, e) => layoutHeader();
            // Running it once sets the first bounds. Resize only fires on later size changes.
            layoutHeader();

            this.accountEmailBox.Font = new Font("Segoe UI", 10.5F);
            this.accountEmailBox.BorderStyle = BorderStyle.None;
            this.accountEmailBox.BackColor = BrandSurface;
            this.accountEmailBox.ForeColor = BrandDark;
            this.accountEmailBox.Margin = Padding.Empty;
            this.accountEmailButton.Text = "Продолжить по e-mail";
            this.accountEmailButton.Dock = DockStyle.None;
            this.accountEmailButton.Height = 42;
            this.accountEmailButton.BackColor = BrandAccent;
            this.accountEmailButton.HoverBackColor = BrandAccentHover;
            this.accountEmailButton.PressedBackColor = Color.FromArgb(7, 132, 105);
            this.accountEmailButton.BorderColor = Color.Transparent;
            this.accountEmailButton.ForeColor = Color.White;
            this.accountEmailButton.IconColor = Color.White;
            // The e-mail button starts EmailLoginAsync. Unlike logout, its click does not disable
            // any buttons.
            this.accountEmailButton.Click += async (s, e) => await this.EmailLoginAsync();
            this.accountEmailLabel = new Label {
                Text = "E-mail:",
                Dock = DockStyle.Fill,
                ForeColor = BrandDark,
                Font = new Font("Segoe UI Semibold", 10F),
                TextAlign = ContentAlignment.BottomLeft,
                Padding = new Padding(2, 0, 0, 2)
            };
            this.accountEmailRow = new Panel {Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Margin = Padding.Empty};
            var emailHost = CreateTextInputHost(this.accountEmailBox);
            emailHost.Dock = DockStyle.None;
            emailHost.Margin = Padding.Empty;
            this.accountEmailButton.Dock = DockStyle.None;
            this.accountEmailButton.Margin = Padding.Empty;
            this.accountEmailRow.Controls.Add(emailHost);
            this.accountEmailRow.Controls.Add(this.accountEmailButton);
            // Splits the row between the input and the button, with a 14 px gap. For a row 714 px
            // wide: width = 700, and inputWidth = round(700 * 0.54) = 378, which is under the cap
            // of 700 - 250 = 450, so buttonWidth = 322. Each part is at least 220 px. In rows
            // under 454 px wide, the two controls together are wider than the row.
            Action layoutEmailRow = () => {
                int gap = 14;
                int controlHeight = 42;
                // Centers the 42 px controls in the row: for the 52 px row this gives top = 5.
                int top = Math.Max(0, (this.accountEmailRow.ClientSize.Height - controlHeight) / 2);
                int width = Math.Max(120, this.accountEmailRow.ClientSize.Width - gap);
                int inputWidth = Math.Max(220, (int)Math.Round(width * 0.54));
                inputWidth = Math.Min(inputWidth, Math.Max(220, width - 250));
                int buttonWidth = Math.Max(220, width - inputWidth);
                emailHost.SetBounds(0, top, inputWidth, controlHeight);
                this.accountEmailButton.SetBounds(inputWidth + gap, top, buttonWidth, controlHeight);
                // Forces the button to repaint at its new size after SetBounds.
                this.accountEmailButton.Invalidate();
            };
            this.accountEmailRow.Resize += (s, e) => layoutEmailRow();
            // Sets the first layout now, because Resize only fires on later changes.
            layoutEmailRow();

            var notePanel = new Panel {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(247, 250, 252),
                Padding = new Padding(16, 14, 16, 14),
                Margin = new Padding(0, 8, 0, 0),
                MinimumSize = new Size(0, 82)
            };
            // Draws a rounded outline with a 10 px radius. The rectangle is one pixel smaller than
            // the panel, so the right and bottom strokes land inside the client area and are not
            // clipped.
            notePanel.Paint += (s, e) => {
                using (var pen = new Pen(BrandBorder))
                using (var path = RoundedRect(new Rectangle(0, 0, notePanel.Width - 1, notePanel.Height - 1), 10)) {
                    e.Graphics.DrawPath(pen, path);
                }
            };
            var noteLabel = new Label {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = BrandMuted,
                Font = new Font("Segoe UI", 9.5F),
                UseCompatibleTextRendering = true,
                Text = "ⓘ  Введите e-mail и откройте ссылку из письма. Если аккаунта ещё нет, он создастся автоматически. Никаких паролей и кодов вводить не нужно. При входе evleVex отправляет технические сведения об устройстве (ОС, CPU, RAM, GPU, диски и сетевые адаптеры), но не пароли, файлы, MAC-адреса или серийные номера."
            };
            notePanel.Controls.Add(noteLabel);

            // The four controls fill the four rows in order: header (92 px), label (34 px), e-mail
            // row (52 px), then the note, which takes the remaining height.
            this.accountLayout.Controls.Add(accountHeader, 0, 0);
            this.accountLayout.Controls.Add(this.accountEmailLabel, 0, 1);
            this.accountLayout.Controls.Add(this.accountEmailRow, 0, 2);
            this.accountLayout.Controls.Add(notePanel, 0, 3);
            tab.Controls.Add(this.accountLayout);
        }
    }
}
