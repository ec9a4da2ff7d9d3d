/*
 * Runs the core executable once per command as a child process with XDG_DATA_HOME set to a
 * temporary folder for each test, then parses its stdout as one JSON document and checks the exit
 * code and fields. The constructor shuts down any server that is still running and puts the
 * sing-box stub next to the executable. Dispose shuts the server down and deletes the folder. Each
 * configuration points its Clash API controller at a port chosen for that test instance, and the
 * select test reads the selector state back through that port. The expected exit codes are 0 for
 * success, 2 for a refused or unknown command and 3 for a missing configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Drives the built evleVexCore executable as the client does: one command per process, one
    /// JSON line on stdout, the server started by the first start.
    /// </summary>
    public sealed class CoreCommandTests : IDisposable
    {
        /// <summary>
        /// This is the nearest ancestor of the test output folder that contains run.sh. The stubs
        /// are taken from it, and it is the working directory used by Run.
        /// </summary>
        private static readonly string Root = FindRoot();
        /// <summary>
        /// Swaps the test project segment of the assembly folder for the core project folder, so
        /// the build configuration and target subfolders carry over; if the segment is absent the
        /// path is left unchanged.
        /// </summary>
        private static readonly string CoreDirectory = Path.GetDirectoryName(typeof(CoreCommandTests).Assembly.Location)
            .Replace(Path.Combine("tests", "Core.Tests"), "NortaFen.Core");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own data home and its
        /// own configuration files.
        /// </summary>
        private readonly string dataHome = Directory.CreateTempSubdirectory("evlevex-core-").FullName;
        /// <summary>
        /// This port is written into every configuration as the Clash API controller address, and
        /// the select test sends its HTTP request to it.
        /// </summary>
        private readonly int clashPort = FreePort();

        public CoreCommandTests()
        {
            // A server left by another run would receive this test's requests.
            if (Run("status").Item2.GetProperty("message").GetString() != "Persistent core не запущен.")
                Run("shutdown");
            // Copies the stub script under the name sing-box.exe into the executable's folder,
            // overwriting any file already there.
            string singBox = Path.Combine(CoreDirectory, "sing-box.exe");
            File.Copy(Path.Combine(Root, "stubs", "sing-box", "sing-box.py"), singBox, true);
            // Marks the copied script as executable on Unix; File.SetUnixFileMode throws on
            // Windows.
            File.SetUnixFileMode(singBox, (UnixFileMode)0x1ED);
        }

        public void Dispose()
        {
            // Shuts the server down before the folder it uses as its data home is deleted.
            Run("shutdown");
            Directory.Delete(dataHome, true);
        }

        [Fact]
        public void StartReportsTheConfigurationHashAndKeepsTheSameConfiguration()
        {
            string config = WriteConfig("a.json", "raw-a");
            var (code, first) = Run("start", "--config", config);
            Assert.Equal(0, code);
            Assert.True(first.GetProperty("running").GetBoolean());
            Assert.True(first.GetProperty("pid").GetInt32() > 0);
            Assert.Equal(Sha256(config), first.GetProperty("config_hash").GetString());
            // The core keeps a copy of the configuration under the data home, and its text must
            // match the given file exactly.
            Assert.Equal(File.ReadAllText(config), File.ReadAllText(Path.Combine(dataHome, "weltazo.ru", "evleVex", "core", "active.json")));

            // Starting again with the same file must keep the same process; an equal pid shows
            // that no restart happened.
            var (_, again) = Run("start", "--config", config);
            Assert.Equal(first.GetProperty("pid").GetInt32(), again.GetProperty("pid").GetInt32());

            // A different default outbound changes the file bytes and so the hash, which makes
            // start replace the running configuration; status then reports the new hash.
            string changed = WriteConfig("b.json", "raw-b");
            var (_, restarted) = Run("start", "--config", changed);
            Assert.True(restarted.GetProperty("running").GetBoolean());
            Assert.Equal(Sha256(changed), restarted.GetProperty("config_hash").GetString());
            Assert.Equal(Sha256(changed), Run("status").Item2.GetProperty("config_hash").GetString());
        }

        [Fact]
        public void StartTakesAConfigurationPathRelativeToTheCallersFolder()
        {
            string config = WriteConfig("a.json", "raw-a");
            // The relative name is resolved against dataHome, which is where WriteConfig put
            // a.json, so the hash equals the one computed from the absolute path.
            var (code, first) = RunIn(dataHome, "start", "--config", "a.json");
            Assert.Equal(0, code);
            Assert.True(first.GetProperty("running").GetBoolean());
            Assert.Equal(Sha256(config), first.GetProperty("config_hash").GetString());

            var (_, again) = RunIn(dataHome, "start", "--config", "a.json");
            Assert.Contains("уже работает с этой конфигурацией", again.GetProperty("message").GetString());
            Assert.Equal(first.GetProperty("pid").GetInt32(), again.GetProperty("pid").GetInt32());
        }

        [Fact]
        public async Task SelectSwitchesTheSelectorAndRefusesANonMember()
        {
            Run("start", "--config", WriteConfig("a.json", "raw-a"));
            // raw-b is listed among proxy-web's outbounds, so the switch must be accepted.
            var (code, selected) = Run("select", "--selector", "proxy-web", "--outbound", "raw-b");
            Assert.Equal(0, code);
            Assert.True(selected.GetProperty("ok").GetBoolean());
            using (var http = new HttpClient())
            {
                // The selector's current member is read back through the Clash API so the check
                // does not rely on the command's own reply.
                string now = await http.GetStringAsync("http://127.0.0.1:" + clashPort + "/proxies/proxy-web");
                Assert.Equal("raw-b", JsonDocument.Parse(now).RootElement.GetProperty("now").GetString());
            }

            // "nowhere" is not a member of proxy-web, so the command must fail with exit code 2.
            var (refusedCode, refused) = Run("select", "--selector", "proxy-web", "--outbound", "nowhere");
            Assert.Equal(2, refusedCode);
            Assert.False(refused.GetProperty("ok").GetBoolean());
        }

        [Fact]
        public void StopEndsSingBoxAndShutdownEndsTheServer()
        {
            var (_, started) = Run("start", "--config", WriteConfig("a.json", "raw-a"));
            int pid = started.GetProperty("pid").GetInt32();
            var (code, stopped) = Run("stop");
            Assert.Equal(0, code);
            Assert.False(stopped.GetProperty("running").GetBoolean());
            // GetProcessById throws ArgumentException when no process has that id, which confirms
            // the sing-box process has ended.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));

            Assert.True(Run("shutdown").Item2.GetProperty("ok").GetBoolean());
            // Gives the server time to exit before status checks that no server is running.
            System.Threading.Thread.Sleep(500);
            var (_, status) = Run("status");
            Assert.Equal("Persistent core не запущен.", status.GetProperty("message").GetString());
        }

        [Fact]
        public void MissingConfigurationAndUnknownCommandFail()
        {
            var (code, missing) = Run("start", "--config", Path.Combine(dataHome, "absent.json"));
            Assert.Equal(3, code);
            Assert.Contains("Конфигурация не найдена", missing.GetProperty("message").GetString());

            // A server is started first, so the unknown command is tested while a server is
            // running.
            Run("start", "--config", WriteConfig("a.json", "raw-a"));
            var (unknownCode, unknown) = Run("bogus");
            Assert.Equal(2, unknownCode);
            Assert.False(unknown.GetProperty("ok").GetBoolean());
        }

        private (int, JsonElement) Run(params string[] args)
        {
            return RunIn(Root, args);
        }

        private (int, JsonElement) RunIn(string workingDirectory, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(CoreDirectory, "evleVexCore"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory
            };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // Every path the core writes to falls under this folder, including the active.json
            // checked by the first test.
            start.Environment["XDG_DATA_HOME"] = dataHome;
            using (var process = Process.Start(start))
            {
                // The output is read to its end, as a caller may: a server the command starts holds none of it.
                var output = process.StandardOutput.ReadToEndAsync();
                // The 20-second limits turn a hang into a failed assertion. Clone detaches the
                // root element so it stays usable after this method returns.
                Assert.True(output.Wait(20000), "the command's output stayed open");
                Assert.True(process.WaitForExit(20000));
                return (process.ExitCode, JsonDocument.Parse(output.Result).RootElement.Clone());
            }
        }

        private string WriteConfig(string name, string defaultOutbound)
        {
            string path = Path.Combine(dataHome, name);
            // Builds outbounds direct, raw-a and raw-b, plus selector proxy-web over raw-a and
            // raw-b whose default is the given tag. Passing "raw-a" or "raw-b" gives two files
            // with different bytes.
            File.WriteAllText(path, "{\"log\":{\"level\":\"info\"},\"inbounds\":[],\"outbounds\":["
                + "{\"type\":\"direct\",\"tag\":\"direct\"},{\"type\":\"vless\",\"tag\":\"raw-a\"},{\"type\":\"vless\",\"tag\":\"raw-b\"},"
                + "{\"type\":\"selector\",\"tag\":\"proxy-web\",\"outbounds\":[\"raw-a\",\"raw-b\"],\"default\":\"" + defaultOutbound + "\"}],"
                + "\"experimental\":{\"clash_api\":{\"external_controller\":\"127.0.0.1:" + clashPort + "\"}}}");
            return path;
        }

        private static string Sha256(string path)
        {
            // Lower-case hex of the file's SHA-256 digest, 64 characters, in the same form as
            // config_hash.
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS assign a free loopback port. The listener is stopped so the port
            // can be written into the configuration for the core to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            // Climbs one folder at a time; if run.sh is never found, GetDirectoryName eventually
            // returns null and Path.Combine throws ArgumentNullException.
            while (!File.Exists(Path.Combine(dir, "run.sh")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
