/*
 * Tests sign-in against a control plane (ControlPlane) and a hosted form (FormHost) whose Run
 * calls a delegate on the form. Private members are reached through Priv. Every test starts from
 * Env.Reset. They cover email sign-in with a corrected address, and keeping the session and
 * profile across form restarts, including a restart after the plane is gone. They also cover
 * refused accounts losing the cache, logout, and the checks on signed profile envelopes and
 * bootstrap data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using NortaFen;
using Xunit;

namespace Client.Tests
{
    public sealed class AccountTests
    {
        /// <summary>
        /// Files in Env.AppData that hold the signed-in session and the cached profile.
        /// </summary>
        static string SessionFile { get { return Path.Combine(Env.AppData, "session.dat"); } }
        static string CacheFile { get { return Path.Combine(Env.AppData, "profile.cache"); } }

        public AccountTests() { Env.Reset(); }

        /// <summary>
        /// The login is started before the plane opens the mail link for that address; the returned
        /// task is then given up to 60 s to finish.
        /// </summary>
        internal static void SignIn(FormHost host, ControlPlane plane, string email)
        {
            host.Run(f => ((TextBox)Priv.Get(f, "accountEmailBox")).Text = email);
            var login = (System.Threading.Tasks.Task)host.Run(f => Priv.Call(f, "EmailLoginAsync"));
            plane.OpenMailLink(email);
            Assert.True(login.Wait(60000), "the sign-in did not finish");
        }

        [Fact]
        public void EmailSignInLoadsTheSignedProfileAndKeepsTheSession()
        {
            using (var plane = new ControlPlane())
            {
                using (var host = new FormHost())
                {
                    Assert.Contains("Требуется вход", host.Status);
                    Assert.Equal("Аккаунт", (string)host.Run(f => ((TabControl)f.Controls[0]).SelectedTab.Text));
                    // The text has no @, so it must fail without contacting the plane: the status
                    // label shows the error and the plane never sees the start request.
                    host.Run(f => ((TextBox)Priv.Get(f, "accountEmailBox")).Text = "not-an-email");
                    host.Await("EmailLoginAsync");
                    Assert.Equal("E-mail указан неверно: not-an-email", host.Run(f => ((Label)Priv.Get(f, "accountStatusLabel")).Text));
                    Assert.DoesNotContain("/v1/auth/email/start", plane.Output);

                    // A mistyped address can be corrected while the first link is awaited.
                    host.Run(f => ((TextBox)Priv.Get(f, "accountEmailBox")).Text = "typo@example.org");
                    // This first login stays pending. Once the button is enabled again, a second
                    // login for a different address is run, and the first task must then finish
                    // within 20 s.
                    var first = (System.Threading.Tasks.Task)host.Run(f => Priv.Call(f, "EmailLoginAsync"));
                    Env.Until(() => (bool)host.Run(f => ((Control)Priv.Get(f, "accountEmailButton")).Enabled), 20000, "the sign-in button");
                    SignIn(host, plane, "user@example.org");
                    Assert.True(first.Wait(20000), "the first sign-in was not cancelled");
                    Assert.True(File.Exists(SessionFile));
                    Assert.Equal("Вы вошли: user (user@example.org)", host.Run(f => ((Label)Priv.Get(f, "accountStatusLabel")).Text));
                    // The endpoint label begins with the profile name and its transport count.
                    Assert.StartsWith("Stand-in VPS  •  3 транспорта", (string)host.Run(f => ((Label)Priv.Get(f, "endpoint")).Text));
                    Env.Until(() => plane.Output.Contains("INVENTORY from user@example.org"), 20000, "the device inventory");
                }
                // A fresh form with the plane still running restores the session and fetches the
                // profile again. The third form, created after the plane is disposed, must fall
                // back to the cache.
                using (var host = new FormHost())
                {
                    Assert.Contains("Готово к подключению", host.Status);
                    Assert.Contains("Профиль получен: Stand-in VPS (3 транспортов)", host.Log);
                }
            }
            // With the control plane gone the protected cache serves the same profile.
            using (var host = new FormHost())
            {
                Assert.Contains("Профиль из кеша: Stand-in VPS", host.Log);
                Assert.Contains("Готово к подключению", host.Status);
            }
        }

        [Fact]
        public void RefusedAccountLosesTheCacheAndLogOutForgetsTheSession()
        {
            using (var plane = new ControlPlane("denied@example.org"))
            using (var host = new FormHost())
            {
                // A cache file is seeded with arbitrary content; after the refusal it must be
                // deleted.
                File.WriteAllBytes(CacheFile, new byte[] { 1, 2, 3 });
                SignIn(host, plane, "denied@example.org");
                Assert.Contains("ACCESS DENIED: VPN-сервис не разрешён: account denied@example.org is not allowed", host.Log);
                Assert.False(File.Exists(CacheFile));
                Assert.Contains("Конфигурация недоступна", host.Status);

                // Logout must delete the session file, reset the label, hide the logout button and
                // return the status to "Требуется вход".
                host.Await("LogoutAsync");
                Assert.False(File.Exists(SessionFile));
                Assert.Equal("Вход не выполнен", host.Run(f => ((Label)Priv.Get(f, "accountStatusLabel")).Text));
                Assert.False((bool)host.Run(f => ((Control)Priv.Get(f, "accountLogoutButton")).Visible));
                Assert.Contains("Требуется вход", host.Status);
            }
        }

        [Fact]
        public void EnvelopeIsCheckedForSignatureExpiryAndActiveProxy()
        {
            // key signs the bootstrap and the valid envelopes; otherKey signs one envelope that
            // must then fail the signature check.
            using (var key = new RSACryptoServiceProvider(2048))
            using (var otherKey = new RSACryptoServiceProvider(2048))
            {
                Bootstrap bootstrap = TestData.Bootstrap(key);
                string profile = File.ReadAllText(Path.Combine(Env.Root, "stubs", "control-plane", "profile.json"));
                Func<string, DateTime, RSA, byte[]> envelope = (payload, expires, signer) => TestData.Envelope(payload, expires, signer);
                Func<byte[], Profile> validate = bytes => (Profile)Priv.Call(typeof(MainForm), "ValidateEnvelope", bytes, bootstrap);

                Assert.Equal("standin", validate(envelope(profile, DateTime.UtcNow.AddHours(1), key)).id);
                byte[] good = envelope(profile, DateTime.UtcNow.AddHours(1), key);
                // Changing one character of the signed bytes must invalidate the signature.
                string tampered = Encoding.UTF8.GetString(good).Replace("Stand-in VPS", "Stand-in VPX");
                Assert.Contains("Подпись", Assert.Throws<InvalidDataException>(() => validate(Encoding.UTF8.GetBytes(tampered))).Message);
                Assert.Contains("Подпись", Assert.Throws<InvalidDataException>(() => validate(envelope(profile, DateTime.UtcNow.AddHours(1), otherKey))).Message);
                // An envelope that expired one minute ago must be rejected with a message
                // containing "истёк".
                Assert.Contains("истёк", Assert.Throws<InvalidDataException>(() => validate(envelope(profile, DateTime.UtcNow.AddMinutes(-1), key))).Message);
                // A validly signed profile whose activeProxy names nothing in an empty proxies
                // list must fail with exactly this message.
                string noProxy = "{\"version\":1,\"activeProxy\":\"none\",\"proxies\":[]}";
                Assert.Equal("Активный proxy отсутствует.", Assert.Throws<InvalidDataException>(() => validate(envelope(noProxy, DateTime.UtcNow.AddHours(1), key))).Message);
            }
        }

        [Fact]
        public void BootstrapNeedsVersionUrlAndKey()
        {
            using (var key = new RSACryptoServiceProvider(1024))
            {
                Action<Bootstrap> validate = b => Priv.Call(typeof(MainForm), "ValidateBootstrap", b);
                // The unchanged bootstrap must pass; each copy below alters one field.
                validate(TestData.Bootstrap(key));
                Bootstrap wrongVersion = TestData.Bootstrap(key);
                wrongVersion.version = 2;
                Bootstrap relativeUrl = TestData.Bootstrap(key);
                relativeUrl.controlPlaneUrl = "/v1";
                Bootstrap ftp = TestData.Bootstrap(key);
                ftp.controlPlaneUrl = "ftp://127.0.0.1/";
                Bootstrap badKey = TestData.Bootstrap(key);
                badKey.rsaModulus = "not base64!";
                // The four copies differ by version 2, a relative URL, an ftp scheme and a modulus
                // that is not Base64; each must throw InvalidDataException.
                foreach (Bootstrap bad in new[] { wrongVersion, relativeUrl, ftp, badKey })
                    Assert.Throws<InvalidDataException>(() => validate(bad));
            }
        }
    }
}
