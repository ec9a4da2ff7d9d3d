using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using NortaFen;
using Xunit;

namespace Client.Tests
{
    public sealed class SelfTestTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so every test starts from a reset state.
        /// </summary>
        public SelfTestTests() { Env.Reset(); }

        [Fact]
        public void SelfTestWritesEachSectionIntoTheLogAndTheDiagnostics()
        {
            using (var plane = new ControlPlane())
            using (var host = new FormHost())
            {
                AccountTests.SignIn(host, plane, "user@example.org");
                // The click handler is called directly on the UI thread with a null sender, as a
                // button click would run it.
                host.Run(f => { Priv.Call(f, "SelfTestButton_Click", null, EventArgs.Empty); return null; });
                Env.Until(() => host.Log.Contains("===== КОНЕЦ САМOТЕСТА ====="), 90000, "the self-test");
                string log = host.Log;
                Assert.Contains("[SELFTEST] Persistent core: ok=да running=нет", log);
                foreach (string section in new[] { "[DIRECT]", "[NETWORK PATH]", "[RAW SSH]", "[RAW REALITY TRANSPORT MATRIX]" })
                    Assert.Contains("[SELFTEST] " + section, log);
                Assert.Contains("[SELFTEST] SSH 127.0.0.1:18443: OK SSH banner", log);
                foreach (string endpoint in new[] { "Rutube [rutube] 127.0.0.1:18443 SNI rutube.ru: FAIL", "VK [vk] 127.0.0.1:18444 SNI vk.com: FAIL", "Yandex [yandex] 127.0.0.1:18445 SNI yandex.ru: FAIL" })
                    Assert.Contains("[SELFTEST] " + endpoint, log);
                Assert.Matches(@"\[SELFTEST\]   sing-box vk: INFO\[\d{4}\] sing-box stand-in \S+ started, log level info", log);
                Assert.True((bool)host.Run(f => ((Control)Priv.Get(f, "logSelfTestButton")).Enabled));
                Assert.Contains("[RAW REALITY TRANSPORT MATRIX]", (string)host.Run(f => Priv.Call(f, "BuildDiagnostics")));
                // The self-test leaves no temp files with its prefix behind.
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "evlevex-selftest-*"));
            }
        }

        [Fact]
        public void HttpProbeChecksStatusSizeMarkerAndProxy()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string lastRequest = "";
            // Reads the request line, skips the headers up to the blank line, and answers by path
            // suffix. Content-Length and Connection: close make the client read exactly the body.
            Task.Run(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        lastRequest = reader.ReadLine();
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        string path = lastRequest.Split(' ')[1];
                        string status = path.EndsWith("/missing") ? "404 Not Found" : "200 OK";
                        string body = path.EndsWith("/short") ? "ip=1" : path.EndsWith("/nomarker") ? new string('x', 64) : "ip=192.0.2.1\nts=1\n";
                        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            });
            string server = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            // Result wraps a failure in AggregateException, and Priv.Call may throw directly.
            // GetBaseException yields the probe's own exception in either case.
            Func<string, string, string> probe = (url, proxy) => ((Task<string>)Priv.Call(typeof(MainForm), "ProbeHttpAsync", url, 16, proxy, new[] { "ip=" })).Result;
            Func<string, Exception> fails = url => Assert.ThrowsAny<Exception>(() => probe(url, null)).GetBaseException();

            Assert.StartsWith("OK HTTP 200, 18 B, ", probe(server + "/trace", null));
            Assert.Contains("payload слишком мал: 4/16", fails(server + "/short").Message);
            Assert.Contains("без ожидаемого признака", fails(server + "/nomarker").Message);
            Assert.Contains("404", fails(server + "/missing").Message);
            // With the local server as proxy, a request for an unresolvable host still reaches it.
            // The absolute URI in the request line below shows the proxy form.
            Assert.StartsWith("OK HTTP 200", probe("http://probe.invalid/trace", server));
            Assert.Equal("GET http://probe.invalid/trace HTTP/1.1", lastRequest);
            // The safe variant reports the same 404 as a "FAIL" string instead of throwing.
            Assert.StartsWith("FAIL HttpRequestException: HTTP 404", ((Task<string>)Priv.Call(typeof(MainForm), "SafeHttpProbeAsync", server + "/missing", 16, null, new[] { "ip=" })).Result);
            // Stopping the listener makes the pending AcceptTcpClient throw, which ends the server
            // task.
            listener.Stop();
        }
    }
}
