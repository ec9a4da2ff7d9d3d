/*
 * A nested dialog of MainForm that shows running processes in a three-column list with Refresh,
 * Select and Cancel buttons, and exposes the choice through SelectedPath. Only the layout is built
 * here. Filling the list and taking the choice are left to the handlers wired to Shown, the
 * refresh and accept buttons, and double-click. SelectedPath starts as "", so reading it before
 * any choice gives an empty string, not null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lists running programs so one can be routed through the private channel.
        /// </summary>
        private sealed partial class ProcessPickerDialog : Form
        {
            private readonly ListView list;

            internal ProcessPickerDialog(Icon icon)
            {
                Text = "Выбрать процесс";
                Icon = icon;
                ClientSize = new Size(760, 460);
                MinimumSize = new Size(560, 360);
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                BackColor = Color.White;
                Font = new Font("Segoe UI", 9.5F);
                SelectedPath = "";

                // Single selection with full-row highlighting; HideSelection off keeps the chosen
                // row visible while the buttons have focus.
                list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                list.Columns.Add("Процесс", 170);
                list.Columns.Add("PID", 70);
                list.Columns.Add("Путь", 480);
                list.DoubleClick += OnListDoubleClick;

                var refresh = new Button { Text = "Обновить", Width = 110, Height = 32 };
                var accept = new Button { Text = "Выбрать", Width = 110, Height = 32 };
                // Cancel closes the dialog through its DialogResult alone. Accept has no
                // DialogResult, so its click handler decides whether and when the dialog closes.
                var cancel = new Button { Text = "Отмена", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
                refresh.Click += OnRefreshClick;
                accept.Click += OnAcceptClick;
                // In a RightToLeft flow, controls added as cancel, accept, refresh appear from the
                // right, so Cancel is rightmost.
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                buttons.Controls.AddRange(new Control[] { cancel, accept, refresh });
                AcceptButton = accept;
                CancelButton = cancel;

                // The list is added before the bottom-docked button panel, so the panel takes its
                // strip first and the list fills the rest.
                Controls.Add(list);
                Controls.Add(buttons);
                Shown += OnDialogShown;
            }

            internal string SelectedPath { get; private set; }
        }
    }
}
