/*
 * Tests connection handling through the hosted form and the persistent core helper. They cover a
 * full connect, a live selector switch and a disconnect, and the guard that stops an
 * auto-reconnect from overlapping another connect. They also cover draining a noisy helper's
 * output, building config for wireguard, choosing transports, deriving endpoints from both profile
 * shapes, and remembering the last good transport per network. Finally, they confirm a managed
 * gateway by its DNS answer. The test that starts the core shuts it down in finally, so a failed
 * assertion never leaves it running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NortaFen;
using Xunit;

namespace Client.Tests
{
    public sealed class ConnectionTests
    {
        public ConnectionTests() { Env.Reset(); }

        [Fact]
        public void ConnectRunsTheCoreSwitchesSelectorsLiveAndDisconnects()
        {
            try
            {
                using (var plane = new ControlPlane())
                using (var host = new FormHost())
                {
                    AccountTests.SignIn(host, plane, "user@example.org");
                    host.Await("ToggleAsync", "кнопка");
                    Assert.StartsWith("●  Подключено", host.Status);
                    string status = Env.Core("status");
                    Assert.Contains("\"running\":true", status);
                    string active = Path.Combine(Env.CoreData, "active.json");
                    string hash;
                    // Hashes active.json as lowercase hex. The core's status must report the same
                    // hash, which ties the running core to the file on disk.
                    using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(active))).Replace("-", "").ToLowerInvariant();
                    Assert.Contains("\"config_hash\":\"" + hash + "\"", status);
                    string config = File.ReadAllText(active);
                    // Each of the three selectors must list direct SSH first, followed by the
                    // three raw transports.
                    foreach (string selector in new[] { "proxy-video", "proxy-ai", "proxy-web" })
                        Assert.Contains("{\"type\":\"selector\",\"tag\":\"" + selector + "\",\"outbounds\":[\"ssh-direct\",\"raw-rutube\",\"raw-vk\",\"raw-yandex\"]", config);
                    Assert.Contains("\"server\":\"127.0.0.1\",\"server_port\":18444", config);
                    Assert.Contains("\"youtube.com\"", config);

                    // The switch is confirmed through the core's HTTP API on port 19090, not only
                    // through the client.
                    host.Await("SelectRuntimeOutboundAsync", "proxy-web", "raw-vk", "test");
                    using (var web = new WebClient())
                        Assert.Contains("\"now\": \"raw-vk\"", web.DownloadString("http://127.0.0.1:19090/proxies/proxy-web"));

                    // The background verification is still probing; its transport switch must not undo the disconnect.
                    Assert.DoesNotContain("video path check failed", host.Log);
                    host.Await("ToggleAsync", "кнопка");
                    Assert.Contains("Отключено", host.Status);
                    // The background check may take up to 120 s. After it reports failure, the
                    // client must still show disconnected and the core must still be stopped.
                    Env.Until(() => host.Log.Contains("video path check failed"), 120000, "the background verification");
                    Assert.Contains("Отключено", host.Status);
                    Assert.Contains("\"running\":false", Env.Core("status"));
                }
            }
            finally
            {
                Env.Core("shutdown");
            }
        }

        [Fact]
        public void AutoReconnectGivesWayToAnotherConnectAndLeavesItsGuardSet()
        {
            using (var plane = new ControlPlane())
            using (var host = new FormHost(false))
            {
                // connectInProgress is set to true to mimic another connect already running.
                // AutoReconnectAsync must return false, log the message and leave the flag true
                // for the connect that set it.
                host.Run(f => { Priv.Set(f, "profile", TestData.Profile()); Priv.Set(f, "connectInProgress", true); return null; });
                var reconnect = (Task<bool>)host.Run(f => Priv.Call(f, "AutoReconnectAsync", CancellationToken.None));
                Assert.False(reconnect.Result);
                Assert.Contains("Соединение уже устанавливается", host.Log);
                Assert.True((bool)host.Run(f => Priv.Get(f, "connectInProgress")));
            }
        }

        [Fact]
        public void HelperOutputBeyondAPipeBufferIsDrainedWhileItRuns()
        {
            // The script writes 200000 bytes to stderr, more than a pipe buffer holds, and then
            // one JSON line to stdout. If stderr were not read while the helper runs, the helper
            // would block and Status would never return.
            string helper = Path.Combine(Path.GetTempPath(), "evlevex-noisy-helper.sh");
            File.WriteAllText(helper, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\necho '{\"ok\":true,\"running\":false,\"message\":\"noisy\"}'\n");
            Process.Start("chmod", "+x " + helper).WaitForExit();
            // EVLEVEX_CORE_HELPER points PersistentCoreClient at the script; the finally block
            // points it back at Env.CoreExe for the other tests.
            Environment.SetEnvironmentVariable("EVLEVEX_CORE_HELPER", helper);
            try
            {
                PersistentCoreStatus status = new PersistentCoreClient(Env.BinDir).Status();
                Assert.True(status.ok);
                Assert.Equal("noisy", status.message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVLEVEX_CORE_HELPER", Env.CoreExe);
            }
        }

        [Fact]
        public void WireGuardConfigDefinesTheResolverItsSelectiveRoutesName()
        {
            using (var host = new FormHost(false))
            {
                string config = (string)host.Run(f =>
                {
                    Profile profile = TestData.Profile();
                    // Both the profile's wireguard section and the wireguardEnabled setting are
                    // set. The built config must then contain a resolve action aimed at
                    // selected-resolver, a server with that tag and a wg-dns server.
                    profile.wireguard = new WireGuardProfile { server = "127.0.0.1", port = 51820, privateKey = "wg-key", peerPublicKey = "wg-peer", address = "10.7.0.2/32" };
                    Priv.Set(f, "profile", profile);
                    ((Settings)Priv.Get(f, "settings")).wireguardEnabled = true;
                    return Priv.Call(f, "BuildConfig");
                });
                Assert.Contains("\"action\":\"resolve\",\"server\":\"selected-resolver\"", config);
                Assert.Contains("\"tag\":\"selected-resolver\"", config);
                Assert.Contains("\"tag\":\"wg-dns\"", config);
            }
        }

        [Fact]
        public void TransportFollowsCredentialsRealityAndTheRelay()
        {
            using (var host = new FormHost(false))
                host.Run(f =>
                {
                    Priv.Set(f, "profile", TestData.Profile());
                    var settings = (Settings)Priv.Get(f, "settings");
                    Func<string> leaf = () => (string)Priv.Call(f, "TransportLeafForEndpoint", "vk");
                    // Trace for the "vk" endpoint: the default is ssh-direct, and forcing reality
                    // gives raw-vk. A requested relay with no key stays raw-vk, and adding the key
                    // gives raw-vk-jump. Dropping reality gives ssh-jump, and turning the
                    // jumpRelay setting off returns to ssh-direct.
                    Assert.Equal("ssh-direct", leaf());
                    Priv.Set(f, "sessionForceRealityTransport", true);
                    Assert.Equal("raw-vk", leaf());

                    // The built-in relay key is a placeholder, so the relay needs settings' key.
                    Priv.Set(f, "sessionUseJumpRelay", true);
                    Assert.False((bool)Priv.Call(f, "JumpRelayConfigured"));
                    Assert.Equal("raw-vk", leaf());
                    settings.jumpRelayKey = "relay-key";
                    Assert.Equal("raw-vk-jump", leaf());
                    Priv.Set(f, "sessionForceRealityTransport", false);
                    Assert.Equal("ssh-jump", leaf());
                    settings.jumpRelay = false;
                    Assert.Equal("ssh-direct", leaf());
                    return null;
                });
        }

        [Fact]
        public void EffectiveEndpointsCoverBothProfileShapes()
        {
            using (var host = new FormHost(false))
                host.Run(f =>
                {
                    Func<List<TransportEndpoint>> endpoints = () => (List<TransportEndpoint>)Priv.Call(f, "EffectiveEndpoints");
                    // With no profile loaded, the list is empty.
                    Assert.Empty(endpoints());
                    Profile profile = TestData.Profile();
                    Priv.Set(f, "profile", profile);
                    Assert.Equal(new[] { "rutube", "vk", "yandex" }, endpoints().Select(x => x.id));
                    // Clearing the returned list must leave profile.endpoints at 3 entries, so the
                    // method hands back a separate list rather than the profile's own.
                    endpoints().Clear();
                    Assert.Equal(3, profile.endpoints.Count);

                    // A profile with only top-level server fields must yield one endpoint with id
                    // "main" and role "web", filled from those fields.
                    var single = new Profile { name = "Single", server = "192.0.2.7", port = 443, serverName = "sni.example", publicKey = "pk", shortId = "ab" };
                    Priv.Set(f, "profile", single);
                    TransportEndpoint main = endpoints().Single();
                    Assert.Equal(new[] { "main", "web", "192.0.2.7", "sni.example", "pk", "ab" }, new[] { main.id, main.role, main.server, main.serverName, main.publicKey, main.shortId });
                    Assert.Equal(443, main.port);
                    return null;
                });
        }

        [Fact]
        public void LastGoodTransportIsKeptPerNetwork()
        {
            using (var host = new FormHost(false))
                host.Run(f =>
                {
                    Priv.Set(f, "profile", TestData.Profile());
                    var settings = (Settings)Priv.Get(f, "settings");
                    // Stored as "networkKey=transport" entries separated by ';'. The only entry
                    // belongs to another network, so the current key has none and returns "".
                    settings.lastGoodTransportByNetwork = "wifi-home|192.0.2.1=jump-ssh";
                    string key = (string)Priv.Call(f, "CurrentNetworkKey");
                    Assert.Equal("", Priv.Call(f, "LastGoodTransportForNetwork", key));
                    // Without forced reality the current network is recorded as "ssh". With
                    // reality forced it becomes "reality", which replaces that entry and also sets
                    // lastGoodTransport. The other network's "jump-ssh" entry is kept, leaving
                    // exactly two entries.
                    Priv.Call(f, "MarkCurrentTransportGood");
                    Assert.Equal("ssh", Priv.Call(f, "LastGoodTransportForNetwork", key));
                    Priv.Set(f, "sessionForceRealityTransport", true);
                    Priv.Call(f, "MarkCurrentTransportGood");
                    Assert.Equal("reality", Priv.Call(f, "LastGoodTransportForNetwork", key));
                    Assert.Equal("reality", settings.lastGoodTransport);
                    Assert.Equal("jump-ssh", Priv.Call(f, "LastGoodTransportForNetwork", "wifi-home|192.0.2.1"));
                    Assert.Equal(2, settings.lastGoodTransportByNetwork.Split(';').Length);
                    return null;
                });
        }

        [Fact]
        public void ManagedGatewayIsConfirmedOnlyByItsFakeIpAnswer()
        {
            var gateway = new ManagedGatewayDescriptor { DisplayName = "Test", Address = "127.0.0.77", FakeIpNetwork = "198.18.0.0", FakeIpMask = "255.254.0.0" };
            using (var host = new FormHost(false))
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.77"), 53)))
            {
                Func<bool> probe = () => ((Task<bool>)host.Run(f => Priv.Call(f, "ProbeManagedGatewayDnsAsync", gateway))).Result;
                foreach (var answer in new[] { new { Ip = new byte[] { 198, 19, 4, 5 }, Expected = true }, new { Ip = new byte[] { 93, 184, 216, 34 }, Expected = false } })
                {
                    Task<bool> result = Task.Run(probe);
                    IPEndPoint client = null;
                    byte[] query = responder.Receive(ref client);
                    // The reply copies the query's bytes and appends a fixed answer record ending
                    // in the tested address. Three header bytes are then overwritten before it is
                    // sent back to the probe's own endpoint.
                    byte[] reply = query.Concat(new byte[] { 0xc0, 0x0c, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }).Concat(answer.Ip).ToArray();
                    reply[2] = 0x81; reply[3] = 0x80; reply[7] = 1;
                    responder.Send(reply, reply.Length, client);
                    Assert.Equal(answer.Expected, result.Result);
                }
                // With nothing answering the query, the probe must return false.
                Assert.False(probe());
            }
        }
    }
}
