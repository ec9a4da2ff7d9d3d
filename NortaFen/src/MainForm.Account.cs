using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        static string SessionPath
        {
            get { return Path.Combine(Path.GetDirectoryName(SettingsPath), "session.dat"); }
        }

        static void ValidateBootstrap(Bootstrap bootstrap)
        {
            if (bootstrap == null) throw new InvalidDataException("bootstrap.json пуст.");
            if (bootstrap.version != 1) throw new InvalidDataException("Неподдерживаемая версия bootstrap: " + bootstrap.version + " (ожидалась 1).");
            Uri url;
            if (!Uri.TryCreate(bootstrap.controlPlaneUrl, UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
                throw new InvalidDataException("В bootstrap.json нет корректного адреса управляющего сервера.");
            if (!IsBase64(bootstrap.rsaModulus) || !IsBase64(bootstrap.rsaExponent))
                throw new InvalidDataException("В bootstrap.json нет корректного ключа подписи профиля.");
        }

        static bool IsBase64(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            try { return Convert.FromBase64String(value).Length > 0; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Checks the envelope's RSA signature over issuedAt, expiresAt and payload with the
        /// bootstrap key and its expiry, then picks the active proxy of the signed profile.
        /// </summary>
        static Profile ValidateEnvelope(byte[] envelopeBytes, Bootstrap bootstrap)
        {
            Envelope envelope = ReadJsonBytes<Envelope>(envelopeBytes);
            if (envelope == null || envelope.version != 1) throw new InvalidDataException("Неподдерживаемая версия конверта профиля.");
            byte[] signature;
            try { signature = Convert.FromBase64String(envelope.signature ?? ""); }
            catch (FormatException) { throw new InvalidDataException("Подпись профиля повреждена."); }
            byte[] signed = Encoding.UTF8.GetBytes(envelope.issuedAt + "\n" + envelope.expiresAt + "\n" + envelope.payload);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(bootstrap.rsaModulus), Exponent = Convert.FromBase64String(bootstrap.rsaExponent) });
                if (!rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("Подпись профиля недействительна.");
            }
            DateTime expiresAt;
            if (!DateTime.TryParse(envelope.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiresAt))
                throw new InvalidDataException("Срок действия профиля не указан.");
            if (expiresAt <= DateTime.UtcNow) throw new InvalidDataException("Срок действия профиля истёк " + envelope.expiresAt + ".");
            RemoteProfile remote = ReadJsonBytes<RemoteProfile>(Encoding.UTF8.GetBytes(envelope.payload ?? ""));
            if (remote == null || remote.version != 1) throw new InvalidDataException("Неподдерживаемая версия профиля.");
            var proxies = remote.proxies ?? new System.Collections.Generic.List<Profile>();
            Profile selected = proxies.FirstOrDefault(x => x != null && string.Equals(x.id, remote.activeProxy, StringComparison.OrdinalIgnoreCase)) ?? proxies.FirstOrDefault();
            ValidateProfile(selected);
            return selected;
        }

        /// <summary>
        /// With a device session the legacy clientId/apiToken of bootstrap.json are no longer used.
        /// </summary>
        void TryMigrateLegacyBootstrapToPublicTrust(Bootstrap bootstrap)
        {
            if (deviceSession == null || (string.IsNullOrWhiteSpace(bootstrap.clientId) && string.IsNullOrWhiteSpace(bootstrap.apiToken))) return;
            activeBootstrap = new Bootstrap { version = bootstrap.version, controlPlaneUrl = bootstrap.controlPlaneUrl, rsaModulus = bootstrap.rsaModulus, rsaExponent = bootstrap.rsaExponent };
            Append("Bootstrap: legacy clientId/apiToken не используются — профиль подтверждается подписью и сессией устройства.");
        }

        /// <summary>
        /// Loads device.json (created with a new id when missing) and the protected session.
        /// </summary>
        void LoadDeviceState()
        {
            string identityPath = Path.Combine(Path.GetDirectoryName(SettingsPath), "device.json");
            DeviceIdentity identity = null;
            try { if (File.Exists(identityPath)) identity = ReadJson<DeviceIdentity>(identityPath); }
            catch (Exception ex) { Append("WARN Не удалось прочитать device.json: " + ex.Message); }
            if (identity == null || string.IsNullOrWhiteSpace(identity.deviceUid))
            {
                identity = new DeviceIdentity { deviceUid = Guid.NewGuid().ToString() };
                File.WriteAllBytes(identityPath, JsonBytes(identity));
            }
            deviceUid = identity.deviceUid;
            deviceSession = null;
            try
            {
                if (File.Exists(SessionPath))
                    deviceSession = ReadJsonBytes<DeviceSession>(ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { Append("WARN Сессия устройства не прочитана: " + ex.Message); }
            UpdateAccountUi();
        }

        static byte[] JsonBytes<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        void UpdateAccountUi()
        {
            if (MarshalToUi(UpdateAccountUi)) return;
            bool signedIn = deviceSession != null;
            AccountSummary account = signedIn ? deviceSession.account ?? new AccountSummary() : null;
            string name = !signedIn ? "" : !string.IsNullOrWhiteSpace(account.displayName) ? account.displayName : !string.IsNullOrWhiteSpace(account.nickname) ? account.nickname : account.email;
            accountStatusLabel.Text = signedIn ? "Вы вошли: " + name + (string.IsNullOrWhiteSpace(account.email) || name == account.email ? "" : " (" + account.email + ")") : "Вход не выполнен";
            accountLogoutButton.Visible = signedIn;
            accountEmailLabel.Visible = !signedIn;
            accountEmailRow.Visible = !signedIn;
        }

        void ShowAccountMessage(string text)
        {
            if (MarshalToUi(() => ShowAccountMessage(text))) return;
            accountStatusLabel.Text = text;
            Append("ACCOUNT • " + text);
        }

        /// <summary>
        /// POSTs body as JSON and returns the reply's bytes; a non-2xx reply throws with its body.
        /// </summary>
        static async Task<byte[]> PostJsonAsync<TRequest>(HttpClient http, string url, TRequest body, CancellationToken token)
        {
            using (ByteArrayContent content = new ByteArrayContent(JsonBytes(body)))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (HttpResponseMessage response = await http.PostAsync(url, content, token))
                {
                    byte[] reply = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("HTTP " + (int)response.StatusCode + " " + Encoding.UTF8.GetString(reply));
                    return reply;
                }
            }
        }

        /// <summary>
        /// Starts the e-mail flow and polls its claim until the link in the mail is opened, the
        /// flow ends or authCts cancels it.
        /// </summary>
        async Task EmailLoginAsync()
        {
            string email = (accountEmailBox.Text ?? "").Trim();
            if (!EmailPattern.IsMatch(email))
            {
                ShowAccountMessage(email.Length == 0 ? "Введите e-mail." : "E-mail указан неверно: " + email);
                return;
            }
            if (activeBootstrap == null)
            {
                ShowAccountMessage("Не найден bootstrap.json. Переустановите приложение.");
                return;
            }
            if (authCts != null) authCts.Cancel();
            CancellationTokenSource cts = new CancellationTokenSource();
            authCts = cts;
            string url = activeBootstrap.controlPlaneUrl.TrimEnd('/');
            accountEmailButton.Enabled = false;
            try
            {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    AuthStartResponse started = ReadJsonBytes<AuthStartResponse>(await PostJsonAsync(http, url + "/v1/auth/email/start", new EmailAuthStartRequest
                    {
                        deviceUid = deviceUid, appVersion = appVersion, deviceName = Environment.MachineName,
                        osVersion = Environment.OSVersion.ToString(), email = email
                    }, cts.Token));
                    ShowAccountMessage("Письмо отправлено на " + email + ". Откройте ссылку из письма — вход завершится автоматически.");
                    accountEmailButton.Enabled = true;
                    DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, started.expiresIn));
                    while (DateTime.UtcNow < deadline)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, started.pollInterval)), cts.Token);
                        AuthClaimResponse claim = ReadJsonBytes<AuthClaimResponse>(await PostJsonAsync(http, url + "/v1/auth/email/claim",
                            new AuthClaimRequest { flowId = started.flowId, claimToken = started.claimToken }, cts.Token));
                        if (claim.status == "pending") continue;
                        if (claim.status != "approved")
                        {
                            ShowAccountMessage(claim.status == "denied" ? "Вход отклонён." : claim.status == "expired" ? "Ссылка из письма истекла. Запросите вход ещё раз." : "Вход не выполнен: " + claim.status);
                            return;
                        }
                        deviceSession = new DeviceSession { deviceUid = claim.deviceUid, deviceToken = claim.deviceToken, account = claim.account ?? new AccountSummary() };
                        File.WriteAllBytes(SessionPath, ProtectedData.Protect(JsonBytes(deviceSession), null, DataProtectionScope.CurrentUser));
                        UpdateAccountUi();
                        Append("ACCOUNT • вход выполнен: " + deviceSession.account.email);
                        await LoadProfileAsync();
                        await TryUploadDeviceInventoryAsync(activeBootstrap);
                        return;
                    }
                    ShowAccountMessage("Ссылка из письма истекла. Запросите вход ещё раз.");
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Append("ACCOUNT • вход по e-mail отменён.");
            }
            catch (Exception ex)
            {
                ShowAccountMessage("Не удалось выполнить вход: " + DescribeException(ex));
            }
            finally
            {
                accountEmailButton.Enabled = true;
            }
        }

        async Task LogoutAsync()
        {
            if (authCts != null) authCts.Cancel();
            if (await CoreIsRunningAsync())
            {
                manualDisconnect = true;
                CancelHealthMonitor();
                await StopCoreAsync("выход из аккаунта");
            }
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
            DeleteCachedProfile();
            deviceSession = null;
            profile = null;
            lastProfileKey = "";
            UpdateAccountUi();
            RefreshMasqOptions();
            status.Text = "●  Требуется вход";
            status.ForeColor = BrandWarning;
            endpoint.Text = "Укажите e-mail на вкладке «Аккаунт».";
            toggle.Enabled = false;
            Append("ACCOUNT • выход выполнен; сессия устройства и защищённый кеш удалены.");
        }

        /// <summary>
        /// Sends the device inventory once per run. Mono has no WMI, so each WMI part has its own
        /// try. MAC addresses are never collected.
        /// </summary>
        async Task TryUploadDeviceInventoryAsync(Bootstrap bootstrap)
        {
            if (inventorySentThisRun || deviceSession == null || bootstrap == null) return;
            try
            {
                DeviceInventory inventory = await Task.Run(() => CollectDeviceInventory());
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", deviceSession.deviceToken);
                    await PostJsonAsync(http, bootstrap.controlPlaneUrl.TrimEnd('/') + "/v1/devices/inventory", inventory, CancellationToken.None);
                }
                inventorySentThisRun = true;
                Append("ACCOUNT • сведения об устройстве отправлены.");
            }
            catch (Exception ex)
            {
                Append("WARN Сведения об устройстве не отправлены: " + DescribeException(ex));
            }
        }

        DeviceInventory CollectDeviceInventory()
        {
            DeviceInventory inventory = new DeviceInventory
            {
                deviceUid = deviceUid,
                collectedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                appVersion = appVersion,
                locale = CultureInfo.CurrentCulture.Name,
                timeZone = TimeZoneInfo.Local.Id,
                dotnetVersion = Environment.Version.ToString(),
                processArchitecture = Environment.Is64BitProcess ? "x64" : "x86"
            };
            inventory.os.caption = Environment.OSVersion.Platform.ToString();
            inventory.os.version = Environment.OSVersion.Version.ToString();
            inventory.os.architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            inventory.computer.machineName = Environment.MachineName;
            try { inventory.coreVersion = persistentCore.Status().coreVersion; } catch { }
            try
            {
                foreach (ManagementObject os in new ManagementObjectSearcher("SELECT Caption,Version,BuildNumber,OSArchitecture FROM Win32_OperatingSystem").Get())
                {
                    inventory.os.caption = Convert.ToString(os["Caption"]);
                    inventory.os.version = Convert.ToString(os["Version"]);
                    inventory.os.build = Convert.ToString(os["BuildNumber"]);
                    inventory.os.architecture = Convert.ToString(os["OSArchitecture"]);
                }
            }
            catch { }
            try
            {
                foreach (ManagementObject computer in new ManagementObjectSearcher("SELECT Manufacturer,Model,TotalPhysicalMemory FROM Win32_ComputerSystem").Get())
                {
                    inventory.computer.manufacturer = Convert.ToString(computer["Manufacturer"]);
                    inventory.computer.model = Convert.ToString(computer["Model"]);
                    inventory.computer.ramBytes = Convert.ToInt64(computer["TotalPhysicalMemory"]);
                }
            }
            catch { }
            try
            {
                foreach (ManagementObject cpu in new ManagementObjectSearcher("SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor").Get())
                    inventory.cpus.Add(new InventoryCpu { name = Convert.ToString(cpu["Name"]), cores = Convert.ToInt32(cpu["NumberOfCores"]), logical = Convert.ToInt32(cpu["NumberOfLogicalProcessors"]) });
            }
            catch { inventory.cpus.Add(new InventoryCpu { logical = Environment.ProcessorCount }); }
            try
            {
                foreach (ManagementObject gpu in new ManagementObjectSearcher("SELECT Name,DriverVersion,AdapterRAM FROM Win32_VideoController").Get())
                    inventory.gpus.Add(new InventoryGpu { name = Convert.ToString(gpu["Name"]), driverVersion = Convert.ToString(gpu["DriverVersion"]), adapterRamBytes = Convert.ToInt64(gpu["AdapterRAM"]) });
            }
            catch { }
            try
            {
                foreach (ManagementObject disk in new ManagementObjectSearcher("SELECT Model,Size,InterfaceType,MediaType FROM Win32_DiskDrive").Get())
                    inventory.disks.Add(new InventoryDisk { model = Convert.ToString(disk["Model"]), sizeBytes = Convert.ToInt64(disk["Size"]), interfaceType = Convert.ToString(disk["InterfaceType"]), mediaType = Convert.ToString(disk["MediaType"]) });
            }
            catch { }
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                    inventory.network.Add(new InventoryNetwork { name = nic.Name, description = nic.Description, type = nic.NetworkInterfaceType.ToString(), status = nic.OperationalStatus.ToString(), speedBps = nic.Speed });
            }
            catch { }
            try
            {
                inventory.display.width = Screen.PrimaryScreen.Bounds.Width;
                inventory.display.height = Screen.PrimaryScreen.Bounds.Height;
            }
            catch { }
            return inventory;
        }
    }
}
