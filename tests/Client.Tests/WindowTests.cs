/*
 * Window-level MainForm tests, each starting after Env.Reset. They cover the tab, tray and About
 * layout; settings that survive a second form and reach BuildConfig; domain normalising and
 * parsing of the restricted-routes file; log size limits and line colours; and how core-log direct
 * errors and proxied activity are reported. Tests using FormHost(false) skip the startup attach
 * and call private methods on the UI thread directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using NortaFen;
using Xunit;

namespace Client.Tests
{
    public sealed class WindowTests
    {
        public WindowTests() { Env.Reset(); }

        [Fact]
        public void StartsWithFourTabsTrayMenuAndAbout()
        {
            using (var host = new FormHost())
            {
                // Single also asserts that the form has exactly one top-level TabControl.
                var tabs = (string[])host.Run(f => f.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(x => x.Text).ToArray());
                Assert.Equal(new[] { "Маршрутизация", "Журнал", "Настройки", "Аккаунт" }, tabs);
                var tray = (string[])host.Run(f => ((NotifyIcon)Priv.Get(f, "tray")).ContextMenuStrip.Items.Cast<ToolStripItem>().Select(x => x.Text).ToArray());
                // The empty entry is the separator item.
                Assert.Equal(new[] { "Подключить", "Открыть", "О программе", "", "Выход" }, tray);
                Assert.Contains("Конфигурация недоступна", host.Status);

                // F1 opens the About window; its diagnostics are what "Скопировать диагностику" copies.
                host.Form.BeginInvoke((Action)(() => Priv.Call(host.Form, "OnKeyDown", new KeyEventArgs(Keys.F1))));
                // BeginInvoke returned at once, so the test thread can poll Application.OpenForms
                // and close the window while the key handler may still be running.
                Env.Until(() => (bool)host.Run(f => Application.OpenForms.Cast<Form>().Any(x => x.Text == "О программе evleVex")), 10000, "the About window");
                host.Run(f => { Application.OpenForms.Cast<Form>().First(x => x.Text == "О программе evleVex").Close(); return null; });
                string diagnostics = (string)host.Run(f => Priv.Call(f, "BuildDiagnostics"));
                Assert.Contains("Версия приложения: 1.5.56", diagnostics);
                Assert.Contains("evleVexCore: " + Env.CoreExe, diagnostics);
            }
        }

        [Fact]
        public void SettingsAndRoutingChoicesSurviveARestart()
        {
            // The client assembly's own path is used as an app entry because it is a file that
            // surely exists.
            string app = typeof(MainForm).Assembly.Location;
            using (var host = new FormHost())
            {
                // Exit is clicked while the form is live, so the settings are written through the
                // program's own exit path before the second form reads them.
                host.Run(f =>
                {
                    var checks = ((System.Collections.IList)Priv.Get(f, "presetChecks")).Cast<CheckBox>().ToList();
                    checks[1].Checked = false;
                    ((TextBox)Priv.Get(f, "domainList")).Text = "Example.org\r\nhttps://*.News.example.net/path";
                    ((ListBox)Priv.Get(f, "appList")).Items.Add(app);
                    ((CheckBox)Priv.Get(f, "chkAutoReconnect")).Checked = false;
                    ((CheckBox)Priv.Get(f, "chkKillConflicts")).Checked = true;
                    ((TextBox)Priv.Get(f, "excludeCidrsBox")).Text = "203.0.113.10\r\n10.10.0.0/16";
                    ((ComboBox)Priv.Get(f, "logLevelCombo")).SelectedIndex = 0;
                    ((NotifyIcon)Priv.Get(f, "tray")).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(x => x.Text == "Выход").PerformClick();
                    return null;
                });
            }
            using (var host = new FormHost())
            {
                host.Run(f =>
                {
                    var checks = ((System.Collections.IList)Priv.Get(f, "presetChecks")).Cast<CheckBox>().Select(x => x.Checked).ToArray();
                    // Only the preset unchecked above stays off; the other three keep their
                    // default on state.
                    Assert.Equal(new[] { true, false, true, true }, checks);
                    // The text box keeps the lines as typed; normalising shows only in the config
                    // below.
                    Assert.Equal(new[] { "Example.org", "https://*.News.example.net/path" }, ((TextBox)Priv.Get(f, "domainList")).Lines);
                    Assert.Equal(new object[] { app }, ((ListBox)Priv.Get(f, "appList")).Items.Cast<object>().ToArray());
                    Assert.False(((CheckBox)Priv.Get(f, "chkAutoReconnect")).Checked);
                    Assert.True(((CheckBox)Priv.Get(f, "chkKillConflicts")).Checked);
                    Assert.Equal(new[] { "203.0.113.10", "10.10.0.0/16" }, ((TextBox)Priv.Get(f, "excludeCidrsBox")).Lines);
                    // Index 0 of the combo is "debug", which reaches the config as the log level.
                    Assert.Equal("debug", ((ComboBox)Priv.Get(f, "logLevelCombo")).SelectedItem);

                    // The routing choices are what BuildConfig sends through the selectors.
                    Priv.Set(f, "profile", TestData.Profile());
                    string config = (string)Priv.Call(f, "BuildConfig");
                    Assert.Contains("{\"domain_suffix\":[\"youtube.com\",\"youtu.be\",\"googlevideo.com\",\"ytimg.com\",\"ggpht.com\",\"youtube-nocookie.com\"],\"action\":\"route\",\"outbound\":\"proxy-video\"}", config);
                    Assert.Contains("{\"domain_suffix\":[\"claude.ai\",\"anthropic.com\",\"grok.com\",\"x.ai\"],\"action\":\"route\",\"outbound\":\"proxy-ai\"}", config);
                    Assert.Contains("{\"domain_suffix\":[\"example.org\",\"news.example.net\"],\"action\":\"route\",\"outbound\":\"proxy-web\"}", config);
                    // Backslashes in the path are doubled by JSON escaping.
                    Assert.Contains("{\"process_path\":[" + "\"" + app.Replace("\\", "\\\\") + "\"],\"action\":\"route\",\"outbound\":\"proxy-web\"}", config);
                    Assert.DoesNotContain("chatgpt.com", config);
                    Assert.Contains("\"level\":\"debug\"", config);
                    return null;
                });
            }
        }

        [Fact]
        public void DomainsAreNormalisedAndRestrictedRoutesRead()
        {
            Func<string, string> normalize = x => (string)Priv.Call(typeof(MainForm), "NormalizeDomain", x);
            Func<string, bool> valid = x => (bool)Priv.Call(typeof(MainForm), "IsValidDomain", x);
            // Trace: the spaces, the scheme, the "*." label and the path with query are dropped,
            // and the rest is lowercased.
            Assert.Equal("example.com", normalize(" HTTPS://*.Example.COM/path?q=1 "));
            Assert.Equal("example.com", normalize(".example.com."));
            Assert.True(valid("a-b.example.com"));
            // Single-label names, labels that start with a hyphen, and labels with underscores are
            // all rejected.
            Assert.False(valid("localhost"));
            Assert.False(valid("-bad.example.com"));
            Assert.False(valid("bad_label.example.com"));

            // Holds one line of each kind: a comment, a bare IPv4 address, a CIDR, a domain, an
            // invalid entry and a blank line.
            File.WriteAllLines(Path.Combine(Env.BinDir, "restricted-russia.txt"), new[] { "# comment", "10.1.2.3", "192.0.2.0/24", "Blocked.Example", "not a domain", "" });
            using (var host = new FormHost(false))
            {
                var form = host.Form;
                var routes = (RestrictedRouteSet)Priv.Call(form, "LoadRestrictedRoutes");
                // A bare address gets /32. The comment, the invalid entry and the blank line are
                // skipped, and the domain is lowercased.
                Assert.Equal(new[] { "10.1.2.3/32", "192.0.2.0/24" }, routes.Networks);
                Assert.Equal(new[] { "blocked.example" }, routes.Domains);
                // The file is read again on each call, so deleting it empties the domain set.
                File.Delete(Path.Combine(Env.BinDir, "restricted-russia.txt"));
                Assert.Empty(((RestrictedRouteSet)Priv.Call(form, "LoadRestrictedRoutes")).Domains);
            }
        }

        [Fact]
        public void LogCountsDroppedLinesAndKeepsTheTail()
        {
            using (var host = new FormHost(false))
                host.Run(form =>
                {
                    var log = (RichTextBox)Priv.Get(form, "log");
                    Priv.Call(form, "FlushPendingLog");
                    log.Clear();
                    // Each line is "OK", the index, then 90 x's and a newline, about 98
                    // characters; 4200 lines total about 414,000. The text is trimmed to
                    // 290,000–300,000 characters with the newest line at the end.
                    string block = new string('x', 90);
                    for (int i = 0; i < 4200; i++) Priv.Call(form, "Append", "OK " + i + " " + block);
                    Priv.Call(form, "FlushPendingLog");
                    Assert.InRange(log.TextLength, 290000, 300000);
                    Assert.EndsWith("OK 4199 " + block + "\n", log.Text);

                    log.Clear();
                    for (int i = 0; i < 5003; i++) Priv.Call(form, "Append", "line " + i);
                    Priv.Call(form, "FlushPendingLog");
                    Assert.Contains("WARN Журнал перегружен: пропущено строк: 3", log.Text);
                    Assert.DoesNotContain("line 5000", log.Text);
                    log.Clear();
                    Priv.Call(form, "Append", "ERROR broken");
                    Priv.Call(form, "Append", "OK fine");
                    Priv.Call(form, "FlushPendingLog");
                    // Lines are coloured by their level prefix; ERROR and OK get different fixed
                    // colours.
                    log.Select(log.Text.IndexOf("ERROR", StringComparison.Ordinal), 1);
                    Assert.Equal(System.Drawing.Color.FromArgb(214, 69, 80).ToArgb(), log.SelectionColor.ToArgb());
                    log.Select(log.Text.IndexOf("OK fine", StringComparison.Ordinal), 1);
                    Assert.Equal(System.Drawing.Color.FromArgb(9, 153, 121).ToArgb(), log.SelectionColor.ToArgb());
                    return null;
                });
        }

        [Fact]
        public void CoreLogDirectErrorsAreGroupedAndActivityReported()
        {
            using (var host = new FormHost(false))
            {
                var form = host.Form;
                host.Run(f => { ((Timer)Priv.Get(f, "coreActivityTimer")).Stop(); ((List<string>)Priv.Get(f, "activityProxyDomains")).Add("youtube.com"); return null; });
                Directory.CreateDirectory(Env.CoreData);
                string coreLog = Path.Combine(Env.CoreData, "core.log");
                // Holds three direct dial errors, two identical inbound connections, and a last
                // line without a newline.
                File.WriteAllText(coreLog, "ERROR[0001] outbound/direct[direct]: dial tcp 192.0.2.1:443: connection refused\n"
                    + "ERROR[0001] outbound/direct[direct]: dial tcp 192.0.2.2:443: i/o timeout\n"
                    + "INFO[0001] inbound/tun[tun-in]: inbound connection to www.youtube.com:443\n"
                    + "INFO[0001] inbound/tun[tun-in]: inbound connection to www.youtube.com:443\n"
                    + "ERROR[0001] outbound/direct[direct]: dial tcp 192.0.2.3:443: refused\nINFO[0002] unfinished");
                // The first read keeps "INFO[0002] unfinished" as a partial line.
                host.Run(f => Priv.Call(f, "ReadCoreActivity"));
                Thread.Sleep(1400);
                // Completes the partial line so the second read consumes it.
                File.AppendAllText(coreLog, " line\n");
                host.Run(f => Priv.Call(f, "ReadCoreActivity"));
                string text = host.Log;
                // All three errors become one WARN line that quotes the first; the full group
                // keeps one line per error.
                Assert.Contains("WARN DIRECT • ошибок прямых соединений: 3; первая: ERROR[0001] outbound/direct[direct]: dial tcp 192.0.2.1:443", text);
                Assert.Equal(3, ((string)Priv.Get(form, "lastDirectErrorGroupText")).Split('\n').Length);
                // The repeated connection to the same host is reported once.
                Assert.Single(text.Split('\n').Where(x => x.EndsWith("ACTIVITY • www.youtube.com")));
                Assert.Equal("", Priv.Get(form, "coreActivityPartial"));
            }
        }
    }
}
