using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NortaFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    /// <summary>
    /// Paths and per-test state: each test starts from an empty data folder and no bootstrap.
    /// </summary>
    internal static class Env
    {
        /// <summary>
        /// Root is the nearest ancestor of the test binary folder that holds run.sh. Static
        /// initializers run in textual order, so Root is already set when CoreExe is computed.
        /// </summary>
        internal static readonly string Root = FindRoot();
        internal static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string CoreExe = Path.Combine(Root, "NortaFen.Core", "bin", "Release", "net10.0", "evleVexCore");

        /// <summary>
        /// Runs once, before Env is first used. XDG_DATA_HOME gets a temp folder only when it is
        /// unset. Processes started later inherit both variables.
        /// </summary>
        static Env()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_DATA_HOME")))
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "evlevex-client-tests"));
            Environment.SetEnvironmentVariable("EVLEVEX_CORE_HELPER", CoreExe);
        }

        /// <summary>
        /// Read on each access, so it follows whatever value the static constructor left in the
        /// environment.
        /// </summary>
        internal static string DataHome { get { return Environment.GetEnvironmentVariable("XDG_DATA_HOME"); } }
        internal static string AppData { get { return Path.Combine(DataHome, "provider.example", "evleVex"); } }
        internal static string CoreData { get { return Path.Combine(DataHome, "weltazo.ru", "evleVex", "core"); } }

        /// <summary>
        /// Deleting these folders and files gives each test an empty data folder and no bootstrap.
        /// File.Delete does nothing when the file is missing, but Directory.Delete would throw,
        /// hence the Exists check.
        /// </summary>
        internal static void Reset()
        {
            // A core server left by an earlier test would be attached to instead of started.
            if (!Core("status").Contains("Persistent core не запущен.")) Core("shutdown");
            foreach (string dir in new[] { AppData, CoreData })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            foreach (string file in new[] { "bootstrap.json", "control-plane-sessions.json", "restricted-russia.txt" })
                File.Delete(Path.Combine(BinDir, file));
        }

        /// <summary>
        /// Returns the helper's first stdout line decoded as UTF-8, or null if it wrote none. It
        /// waits at most 20 s for exit and returns the line either way without killing the process.
        /// </summary>
        internal static string Core(string arguments)
        {
            var start = new ProcessStartInfo(CoreExe, arguments) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using (Process process = Process.Start(start))
            {
                // Only the reply line is read.
                string line = process.StandardOutput.ReadLine();
                process.WaitForExit(20000);
                return line;
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS pick an unused loopback port. The listener is stopped at
        /// once so the caller can bind that port itself.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms and throws a TimeoutException naming what once the deadline has
        /// passed. The condition is checked before the deadline, so a condition that is already
        /// true returns even with a timeout of 0.
        /// </summary>
        internal static void Until(Func<bool> condition, int timeoutMs, string what)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Walks upward from the base directory. The trailing separator is trimmed so that
        /// GetDirectoryName yields the parent and not the same folder. If no run.sh is found, dir
        /// ends as null and Path.Combine throws.
        /// </summary>
        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "run.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }

    /// <summary>
    /// Reaches MainForm's private members the way the program's own code calls them.
    /// </summary>
    internal static class Priv
    {
        /// <summary>
        /// One lookup finds instance or static, public or non-public members.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// A Type target means a static call on a null instance; any other object is searched by
        /// its runtime type. Unwrapping TargetInvocationException lets assertions see the method's
        /// own exception. An overloaded name makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        internal static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            try { return type.GetMethod(name, All).Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Tries a field first and falls back to a property of the same name. A name that matches
        /// neither leaves GetProperty null, so the call throws.
        /// </summary>
        internal static object Get(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            FieldInfo field = type.GetField(name, All);
            return field != null ? field.GetValue(instance) : type.GetProperty(name, All).GetValue(instance);
        }

        /// <summary>
        /// Handles only instance fields declared on the object's runtime type.
        /// </summary>
        internal static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, All).SetValue(target, value);
        }
    }

    /// <summary>
    /// One UI thread with a message loop for every form of the run, as Program.Main has one.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Created on the first use of Ui; its thread lives for the rest of the test run.
        /// </summary>
        static readonly Form Pump = StartPump();

        /// <summary>
        /// Builds a hidden form on a new STA thread and signals the caller. It then runs a message
        /// loop with no main form, so closing any test form does not end the loop. ready.Wait
        /// blocks the caller until the handle exists, so pump is assigned before it is returned.
        /// </summary>
        static Form StartPump()
        {
            Form pump = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                pump = new Form { ShowInTaskbar = false };
                // Reading Handle creates the window; Control.Invoke needs a window handle to
                // marshal calls.
                pump.Handle.ToString();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return pump;
        }

        /// <summary>
        /// Runs call synchronously on the UI thread and returns its result. An exception thrown
        /// inside surfaces on the calling thread.
        /// </summary>
        internal static object Run(Func<object> call)
        {
            return Pump.Invoke(call);
        }
    }

    /// <summary>
    /// A MainForm on the UI thread; shown, it runs its startup attach as the program does.
    /// </summary>
    internal sealed class FormHost : IDisposable
    {
        /// <summary>
        /// Chooses the Dispose path: a shown form is closed, a hidden form has its closing handler
        /// called directly.
        /// </summary>
        readonly bool shown;
        internal readonly MainForm Form;

        /// <summary>
        /// The Shown handler is attached before Show, so the event cannot be missed. A hidden form
        /// returns right after construction and never runs the startup attach. A shown one waits up
        /// to 30 s for Shown, then until connectInProgress is false and the status no longer reads
        /// "Получение".
        /// </summary>
        internal FormHost(bool show = true)
        {
            shown = show;
            var visible = new ManualResetEventSlim();
            Form = (MainForm)Ui.Run(() =>
            {
                var form = new MainForm();
                form.Shown += (s, e) => visible.Set();
                if (show) form.Show();
                return form;
            });
            if (!show) return;
            Assert.True(visible.Wait(30000), "the window was not shown");
            Env.Until(() => !(bool)Run(f => Priv.Get(f, "connectInProgress")) && !Status.Contains("Получение"), 30000, "startup attach");
        }

        internal object Run(Func<MainForm, object> call)
        {
            return Ui.Run(() => call(Form));
        }

        /// <summary>
        /// Only the task is created on the UI thread; Wait blocks the test thread instead. That
        /// leaves the UI thread free to run continuations the method posts back to it.
        /// </summary>
        internal void Await(string method, params object[] args)
        {
            var task = (Task)Run(f => Priv.Call(f, method, args));
            Assert.True(task.Wait(120000), method + " did not finish");
        }

        internal string Status { get { return (string)Run(f => ((Label)Priv.Get(f, "status")).Text); } }

        internal string Log
        {
            // FlushPendingLog runs first so that queued lines are in the RichTextBox text.
            get { return (string)Run(f => { Priv.Call(f, "FlushPendingLog"); return ((RichTextBox)Priv.Get(f, "log")).Text; }); }
        }

        /// <summary>
        /// Order: set isExiting, run the exit path, dispose the tray icon, then the form. All of it
        /// runs on the UI thread.
        /// </summary>
        public void Dispose()
        {
            Run(f =>
            {
                Priv.Set(f, "isExiting", true);
                // A form never shown gets no FormClosing: its exit path is run directly, or its timers would go on
                // ticking on the UI thread for the rest of the run.
                if (shown) f.Close();
                else Priv.Call(f, "OnMainFormClosing", f, new FormClosingEventArgs(CloseReason.ApplicationExitCall, false));
                ((NotifyIcon)Priv.Get(f, "tray")).Dispose();
                f.Dispose();
                return null;
            });
        }
    }

    /// <summary>
    /// Starts stubs/control-plane on loopback, writing bootstrap.json beside evleVex.exe.
    /// </summary>
    internal sealed class ControlPlane : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Stdout lines arrive through OutputDataReceived on a thread-pool thread, so every access
        /// locks the list.
        /// </summary>
        readonly List<string> output = new List<string>();

        /// <summary>
        /// Arguments are the script path, a free port, the bootstrap path beside the test binaries,
        /// and the deny names joined by spaces when any are given; new ControlPlane("a", "b")
        /// appends " --deny a b". Waits up to 20 s for the ready line.
        /// </summary>
        internal ControlPlane(params string[] deny)
        {
            string args = "\"" + Path.Combine(Env.Root, "stubs", "control-plane", "control_plane.py") + "\" " + Env.FreePort()
                + " --bootstrap \"" + Path.Combine(Env.BinDir, "bootstrap.json") + "\"" + (deny.Length > 0 ? " --deny " + string.Join(" ", deny) : "");
            process = new Process { StartInfo = new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true } };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            Env.Until(() => Output.Contains("control plane on"), 20000, "the control-plane stand-in");
        }

        /// <summary>
        /// Returns a snapshot of all lines so far, joined by newlines.
        /// </summary>
        internal string Output { get { lock (output) return string.Join("\n", output); } }

        /// <summary>
        /// Opens the confirmation link of the last "mail" to email, as the user would.
        /// </summary>
        internal void OpenMailLink(string email)
        {
            // Waits for the mail line before cutting the text, so the Substring calls below always
            // find it.
            Env.Until(() => Output.Contains("MAIL to " + email), 20000, "the sign-in mail");
            // Starts at the last mail to this address, so a repeated sign-in opens the newest
            // link.
            string line = Output.Substring(Output.LastIndexOf("MAIL to " + email, StringComparison.Ordinal));
            string link = line.Substring(line.IndexOf("http", StringComparison.Ordinal)).Split('\n')[0].Trim();
            using (var web = new WebClient()) web.DownloadString(link);
        }

        public void Dispose()
        {
            // Kill can throw if the process has already exited; that case is ignored.
            try { process.Kill(); } catch { }
            process.WaitForExit(5000);
            process.Dispose();
        }
    }
}
