/*
 * Starts the form only when it holds the named mutex, so a second copy in the same session exits
 * at once. It also sets the process-wide TLS setting to TLS 1.2 only.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace NortaFen
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            bool singleInstance;
            using (Mutex mutex = new Mutex(true, "Local\\weltazo.evleVex", out singleInstance))
            {
                if (!singleInstance) return;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                // KeepAlive keeps the mutex referenced until Run returns, so it is not released
                // while the form is open.
                GC.KeepAlive(mutex);
            }
        }
    }
}
