/*
 * Loads, validates and saves the connection profile and the user settings for the main window. It
 * also holds helpers that detect a network-managed gateway. The profile comes from profile.json
 * beside the executable and must pass ValidateProfile. A per-user, DPAPI-protected envelope cache
 * and settings.json live in one folder under local application data. Settings move between that
 * file and the form's checkboxes, lists and combos, and SaveSettings also updates the Run registry
 * value. Gateway detection combines a DNS-server and route-table check with a hand-built DNS A
 * query, whose answers are tested against the gateway's fake-IP range.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NortaFen {
  internal sealed partial class MainForm : Form {
    /// <summary>
    /// Throws InvalidDataException at the first problem and returns normally when valid. Every
    /// profile needs version 1, a non-blank id and a uuid that parses as a Guid. With a non-empty
    /// endpoints list only the endpoints are checked; otherwise the top-level server fields must be
    /// complete.
    /// </summary>
    static void ValidateProfile(Profile candidate) {
      if (candidate == null) throw new InvalidDataException("Активный proxy отсутствует.");
      if (candidate.version != 1) throw new InvalidDataException("Неподдерживаемая версия формата proxy: " + candidate.version + " (ожидалась 1).");
      Guid parsedUuid;
      if (String.IsNullOrWhiteSpace(candidate.id) || String.IsNullOrWhiteSpace(candidate.uuid) || !Guid.TryParse(candidate.uuid, out parsedUuid)) throw new InvalidDataException("Профиль подключения неполный или повреждён.");
      if (candidate.endpoints != null && candidate.endpoints.Count > 0) {
        // IDs are compared case-insensitively, so "A" and "a" count as duplicates; Add returning
        // false is what triggers the throw below.
        HashSet<String> endpointIds = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        foreach (TransportEndpoint endpoint in candidate.endpoints) {
          if (endpoint == null || endpoint.version != 1 || String.IsNullOrWhiteSpace(endpoint.id) || !endpointIds.Add(endpoint.id) || String.IsNullOrWhiteSpace(endpoint.role) || String.IsNullOrWhiteSpace(endpoint.server) || endpoint.port < 1 || endpoint.port > 65535 || String.IsNullOrWhiteSpace(endpoint.serverName) || String.IsNullOrWhiteSpace(endpoint.publicKey) || String.IsNullOrWhiteSpace(endpoint.shortId)) throw new InvalidDataException("Транспортный endpoint неполный, повреждён или имеет повторяющийся ID.");
        }
        // Returning here skips the top-level check, so a profile with endpoints needs no server,
        // port or keys of its own.
        return;
      }
      // Single-server form: port must be in 1..65535 and server, serverName, publicKey and shortId
      // must be non-blank.
      if (candidate.port < 1 || candidate.port > 65535 || String.IsNullOrWhiteSpace(candidate.server) || String.IsNullOrWhiteSpace(candidate.serverName) || String.IsNullOrWhiteSpace(candidate.publicKey) || String.IsNullOrWhiteSpace(candidate.shortId)) throw new InvalidDataException("Профиль подключения неполный или повреждён.");
    }

    /// <summary>
    /// Each read creates the per-user folder if absent, so callers can write at once; SettingsPath
    /// uses the same folder, named with RunValueName.
    /// </summary>
    static String CachePath {
      get {
        String dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "provider.example", RunValueName);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "profile.cache");
      }
    }

    static String SettingsPath {
      get {
        String dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "provider.example", RunValueName);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "settings.json");
      }
    }

    /// <summary>
    /// DPAPI with CurrentUser scope means only the same Windows user can unprotect the cache. The
    /// bytes go to a uniquely named temp file and are then swapped in, so a failed write leaves the
    /// previous cache whole. File.Replace is used when the target exists, because File.Move fails
    /// on an existing destination.
    /// </summary>
    static void SaveCachedEnvelope(byte[] envelopeBytes) {
      byte[] protectedBytes = ProtectedData.Protect(envelopeBytes, null, DataProtectionScope.CurrentUser);
      String final = CachePath;
      String tmp = final + ".tmp-" + Guid.NewGuid().ToString("N");
      try {
        File.WriteAllBytes(tmp, protectedBytes);
        if (File.Exists(final)) File.Replace(tmp, final, null); else File.Move(tmp, final);
      } finally {
        // Removes the temp file only if the swap did not consume it; cleanup errors are swallowed
        // so they cannot hide an exception from the write.
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch {}
      }
    }

    /// <summary>
    /// A missing file, a failed Unprotect or a rejected envelope surface as exceptions to the
    /// caller.
    /// </summary>
    static Profile LoadCachedProfile(Bootstrap bootstrap) {
      byte[] protectedBytes = File.ReadAllBytes(CachePath);
      byte[] envelopeBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
      return ValidateEnvelope(envelopeBytes, bootstrap);
    }

    static void DeleteCachedProfile() {
      try { if (File.Exists(CachePath)) File.Delete(CachePath); } catch {}
    }

    /// <summary>
    /// Errors are not thrown: the message is shown in the status and endpoint labels and the toggle
    /// is disabled. profileSource is set only after validation succeeds.
    /// </summary>
    void LoadProfile() {
      try {
        string profilePath = Path.Combine(baseDir, "profile.json");
        if (!File.Exists(profilePath)) throw new FileNotFoundException("Рядом с приложением нет profile.json.");
        profile = ReadJson<Profile>(profilePath);
        ValidateProfile(profile);
        profileSource = "локальный профиль";
      } catch (Exception ex) {
        status.Text = "Ошибка профиля"; endpoint.Text = ex.Message; toggle.Enabled = false;
      }
    }

    /// <summary>
    /// A missing or unreadable file falls back to a new Settings, and a read error is logged as a
    /// warning. Blank or non-positive fields then get defaults before any control is filled.
    /// </summary>
    void LoadSettings() {
      string path = SettingsPath;
      try { if (File.Exists(path)) settings = ReadJson<Settings>(path); }
      catch (Exception ex) { Append("WARN Не удалось прочитать settings.json: " + ex.Message); }
      if (settings == null) settings = new Settings();
      if (String.IsNullOrWhiteSpace(settings.transportMode)) settings.transportMode = "auto";
      if (String.IsNullOrWhiteSpace(settings.jumpRelayServer)) settings.jumpRelayServer = "provider.example";
      if (settings.jumpRelayPort <= 0) settings.jumpRelayPort = 666;
      if (String.IsNullOrWhiteSpace(settings.jumpRelayUser)) settings.jumpRelayUser = "relayuser";
      // Preset boxes map by position (0 youtube, 1 openai, 2 claude, 3 grok), the same order
      // SaveSettings reads through IsPresetChecked. This is skipped if fewer than four exist.
      if (presetChecks.Count >= 4) {
        presetChecks[0].Checked = settings.youtube;
        presetChecks[1].Checked = settings.openai;
        presetChecks[2].Checked = settings.claude;
        presetChecks[3].Checked = settings.grok;
      }
      // The flag is raised around programmatic text assignment and cleared in finally, so it
      // cannot stay set if the assignment throws. Handlers that check it can tell this load from a
      // user edit.
      buildingSettingsUi = true;
      try { domainList.Lines = (settings.domains ?? new List<String>()).ToArray(); }
      finally { buildingSettingsUi = false; }
      // Entries are appended to whatever appList already holds.
      foreach (string app in settings.applications ?? new List<String>()) appList.Items.Add(app);
      // A null level is treated as "info", and an unknown value falls back to index 1.
      int levelIndex = Array.IndexOf(LogLevelValues, settings.logLevel ?? "info");
      logLevelCombo.SelectedIndex = levelIndex < 0 ? 1 : levelIndex;
      chkAutoStart.Checked = settings.autoStart;
      chkAutoConnect.Checked = settings.autoConnect;
      chkAutoReconnect.Checked = settings.autoReconnect;
      chkKillConflicts.Checked = settings.killConflicts;
      buildingSettingsUi = true;
      try { excludeCidrsBox.Lines = (settings.excludeCidrs ?? new List<String>()).ToArray(); }
      finally { buildingSettingsUi = false; }
    }

    /// <summary>
    /// Copies every control back into settings, writes the whole object to settings.json, then
    /// applies autostart. Unlike PersistSettingsQuiet, a write failure propagates to the caller.
    /// Log level and transport mode change only when their combo has an in-range selection;
    /// otherwise the stored value is kept.
    /// </summary>
    void SaveSettings() {
      settings.youtube = IsPresetChecked(0);
      settings.openai = IsPresetChecked(1);
      settings.claude = IsPresetChecked(2);
      settings.grok = IsPresetChecked(3);
      settings.domains = CleanLines(domainList.Lines);
      // Removes duplicate paths case-insensitively, keeping the first occurrence and its order.
      settings.applications = appList.Items.Cast<String>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      if (logLevelCombo.SelectedIndex >= 0 && logLevelCombo.SelectedIndex < LogLevelValues.Length) {
        settings.logLevel = LogLevelValues[logLevelCombo.SelectedIndex];
      }
      settings.autoStart = chkAutoStart.Checked;
      settings.autoConnect = chkAutoConnect.Checked;
      settings.autoReconnect = chkAutoReconnect.Checked;
      settings.killConflicts = chkKillConflicts.Checked;
      settings.excludeCidrs = CleanLines(excludeCidrsBox.Lines);
      if (masqCombo.SelectedIndex >= 0 && masqCombo.SelectedIndex < transportOptionIds.Count) {
        settings.transportMode = transportOptionIds[masqCombo.SelectedIndex];
      }
      // Shares settingsWriteLock with PersistSettingsQuiet so two writers never truncate and write
      // the file at the same time.
      lock (settingsWriteLock) {
        FileStream stream = File.Create(SettingsPath);
        try { new DataContractJsonSerializer(typeof(Settings)).WriteObject(stream, settings); }
        finally { if (stream != null) stream.Dispose(); }
      }
      // Runs only after a successful write; its own errors are logged, not thrown.
      ApplyAutoStart();
    }

    /// <summary>
    /// Writes settings as they are, without reading the controls, and turns failures into a warning
    /// so callers that must not throw can use it.
    /// </summary>
    void PersistSettingsQuiet() {
      try {
        lock (settingsWriteLock) {
          FileStream stream = File.Create(SettingsPath);
          try { new DataContractJsonSerializer(typeof(Settings)).WriteObject(stream, settings); }
          finally { if (stream != null) stream.Dispose(); }
        }
      } catch (Exception ex) {
        Append("WARN Не удалось сохранить settings.json: " + ex.Message);
      }
    }

    /// <summary>
    /// A missing Run key makes this do nothing. When enabled, the executable path is quoted so
    /// paths with spaces stay one argument; when disabled, the value is deleted only if present.
    /// </summary>
    void ApplyAutoStart() {
      try {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)) {
          if (key == null) return;
          if (settings.autoStart) key.SetValue(RunValueName, "\"" + Application.ExecutablePath + "\"");
          else if (key.GetValue(RunValueName) != null) key.DeleteValue(RunValueName, false);
        }
      } catch (Exception ex) { Append("WARN Не удалось изменить автозапуск: " + ex.Message); }
    }

    static T ReadJson<T>(string path) {
      return ReadJsonBytes<T>(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Skips a UTF-8 byte order mark (EF BB BF) before deserializing. For example, a 10-byte file
    /// starting with the BOM is read as 7 bytes from offset 3.
    /// </summary>
    static T ReadJsonBytes<T>(byte[] value) {
      if (value == null) throw new ArgumentNullException("value");
      int offset = 0;
      int count = value.Length;
      if (count >= 3 && value[0] == 0xef && value[1] == 0xbb && value[2] == 0xbf) {
        offset = 3;
        count -= 3;
      }
      using (MemoryStream stream = new MemoryStream(value, offset, count, false)) {
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
      }
    }

    /// <summary>
    /// Allows several .exe files at once; each path is added only if not already listed, ignoring
    /// case.
    /// </summary>
    void AddApplication() {
      using (OpenFileDialog dlg = new OpenFileDialog() { Filter = "Приложения (*.exe)|*.exe", Multiselect = true, Title = "Выберите приложения для приватного канала" }) {
        if (dlg.ShowDialog(this) == DialogResult.OK) {
          foreach (string file in dlg.FileNames) {
            if (!appList.Items.Cast<String>().Contains(file, StringComparer.OrdinalIgnoreCase)) appList.Items.Add(file);
          }
        }
      }
    }

    /// <summary>
    /// Adds the chosen process path unless the dialog was cancelled, the path is blank or it is
    /// already listed.
    /// </summary>
    void SelectRunningProcess() {
      using (ProcessPickerDialog dlg = new ProcessPickerDialog(appIcon)) {
        if (dlg.ShowDialog(this) != DialogResult.OK || String.IsNullOrWhiteSpace(dlg.SelectedPath)) return;
        if (!appList.Items.Cast<String>().Contains(dlg.SelectedPath, StringComparer.OrdinalIgnoreCase)) appList.Items.Add(dlg.SelectedPath);
      }
    }

    /// <summary>
    /// Returns true only while connectInProgress is false, and sets it. This method never clears
    /// it.
    /// </summary>
    bool TryBeginConnect() {
      if (connectInProgress) return false;
      connectInProgress = true;
      return true;
    }

    /// <summary>
    /// The factory runs at once on the calling thread. The continuation fires only on a fault and
    /// logs the base exception's message, and any error while logging is swallowed. The task is not
    /// returned, so callers never observe its failure.
    /// </summary>
    void RunInBackground(Func<Task> taskFactory) {
      Task task = taskFactory();
      task.ContinueWith(t => {
        try {
          if (t.Exception != null) Append("WARN Фоновая задача завершилась с ошибкой: " + t.Exception.GetBaseException().Message);
        } catch {}
      }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Returns the first known gateway that appears as a DNS server on an up, non-loopback,
    /// non-tunnel adapter and has an IPv4 route for its fake-IP network and mask whose next hop is
    /// its address. Otherwise it returns null. An exception for one gateway, such as a bad address
    /// or a WMI failure, only skips that gateway.
    /// </summary>
    static ManagedGatewayDescriptor FindConfiguredManagedGateway() {
      foreach (ManagedGatewayDescriptor gateway in KnownManagedGateways) {
        try {
          IPAddress address = IPAddress.Parse(gateway.Address);
          // The local "evlevex" adapter is excluded so the client's own tunnel DNS cannot be
          // mistaken for the gateway.
          bool presentOnNetwork = NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.OperationalStatus == OperationalStatus.Up
            && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
            && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
            && !String.Equals(nic.Name, "evlevex", StringComparison.OrdinalIgnoreCase)
            && nic.GetIPProperties().DnsAddresses.Any(address.Equals));
          if (!presentOnNetwork) continue;
          // The WMI filter is built from the descriptor's network and mask strings, and NextHop is
          // compared to the address as text.
          using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT Destination,Mask,NextHop FROM Win32_IP4RouteTable WHERE Destination='" + gateway.FakeIpNetwork + "' AND Mask='" + gateway.FakeIpMask + "'"))
          using (ManagementObjectCollection routes = search.Get()) {
            foreach (ManagementObject route in routes) {
              string nextHop = System.Convert.ToString(route["NextHop"], CultureInfo.InvariantCulture);
              if (String.Equals(nextHop, gateway.Address, StringComparison.OrdinalIgnoreCase)) return gateway;
            }
          }
        } catch {}
      }
      return null;
    }

    /// <summary>
    /// Builds a DNS query: a 12-byte header with the given ID and the recursion bit, then the name
    /// as length-prefixed ASCII labels, a zero terminator, type A and class IN, all big-endian. For
    /// example, "a.bc" encodes as 01 61 02 62 63 00.
    /// </summary>
    static byte[] BuildDnsQuery(ushort queryId, string host) {
      byte[] labels;
      using (MemoryStream stream = new MemoryStream())
      using (BinaryWriter writer = new BinaryWriter(stream)) {
        WriteDnsUInt16(writer, queryId);
        WriteDnsUInt16(writer, 0x0100); // Recursion Desired.
        // QDCOUNT is 1; ANCOUNT, NSCOUNT and ARCOUNT follow as zero.
        WriteDnsUInt16(writer, 1);
        WriteDnsUInt16(writer, 0);
        WriteDnsUInt16(writer, 0);
        WriteDnsUInt16(writer, 0);
        foreach (string label in host.Split('.')) {
          labels = Encoding.ASCII.GetBytes(label);
          writer.Write((byte)labels.Length);
          writer.Write(labels);
        }
        writer.Write((byte)0);
        WriteDnsUInt16(writer, 1); // A
        WriteDnsUInt16(writer, 1); // IN
        return stream.ToArray();
      }
    }

    /// <summary>
    /// Network byte order: 0x0100 is written as 01 00.
    /// </summary>
    static void WriteDnsUInt16(BinaryWriter writer, int value) {
      writer.Write((byte)((value >> 8) & 0xff));
      writer.Write((byte)(value & 0xff));
    }

    /// <summary>
    /// Returns -1 when fewer than two bytes remain; callers treat that as malformed. For example,
    /// bytes 12 34 read as 0x1234 = 4660.
    /// </summary>
    static int ReadDnsUInt16(byte[] bytes, int offset) {
      if (bytes == null || offset < 0 || offset + 1 >= bytes.Length) return -1;
      return (bytes[offset] << 8) | bytes[offset + 1];
    }

    /// <summary>
    /// Moves offset past one encoded name. A zero byte ends it. A length byte with both top bits
    /// set starts a two-byte compression pointer, which ends the name without being followed. Other
    /// set top bits, or a label running past the end, return false, as does data ending before a
    /// terminator.
    /// </summary>
    static bool SkipDnsName(byte[] bytes, ref int offset) {
      while (bytes != null && offset < bytes.Length) {
        byte length = bytes[offset++];
        if (length == 0) return true;
        if ((length & 0xc0) == 0xc0) {
          if (offset >= bytes.Length) return false;
          offset++;
          return true;
        }
        if ((length & 0xc0) != 0 || offset + length > bytes.Length) return false;
        offset += length;
      }
      return false;
    }

    static bool DnsResponseContainsGatewayFakeIp(byte[] response, ushort queryId, ManagedGatewayDescriptor gateway) {
      if (gateway == null || response == null || response.Length < 12 || ReadDnsUInt16(response, 0) != queryId) return false;
      IPAddress network;
      IPAddress mask;
      if (!IPAddress.TryParse(gateway.FakeIpNetwork, out network) || !IPAddress.TryParse(gateway.FakeIpMask, out mask)) return false;
      byte[] expected = network.GetAddressBytes();
      byte[] maskBytes = mask.GetAddressBytes();
      if (expected.Length != 4 || maskBytes.Length != 4) return false;
      int flags = ReadDnsUInt16(response, 2);
      // Mask 0x800f keeps only the QR bit and the RCODE nibble, so QR must be 1 and RCODE 0.
      if ((flags & 0x800f) != 0x8000) return false; // response and RCODE=0, nothing else.
      int questions = ReadDnsUInt16(response, 4);
      int answers = ReadDnsUInt16(response, 6);
      int offset = 12;
      // Each question is a name followed by 4 bytes of type and class.
      for (int i = 0; i < questions; i++) {
        if (!SkipDnsName(response, ref offset) || offset + 4 > response.Length) return false;
        offset += 4;
      }
      // Each answer is a name, then 10 fixed bytes: type, class, TTL and the data length at
      // offset+8. Class is not checked, and non-A records are skipped using their data length.
      for (int i = 0; i < answers; i++) {
        if (!SkipDnsName(response, ref offset) || offset + 10 > response.Length) return false;
        int type = ReadDnsUInt16(response, offset);
        int dataLength = ReadDnsUInt16(response, offset + 8);
        offset += 10;
        if (dataLength < 0 || offset + dataLength > response.Length) return false;
        if (type == 1 && dataLength == 4) {
          bool inRange = true;
          for (int octet = 0; octet < 4; octet++) {
            if ((response[offset + octet] & maskBytes[octet]) != (expected[octet] & maskBytes[octet])) { inRange = false; break; }
          }
          if (inRange) return true;
        }
        offset += dataLength;
      }
      return false;
    }

    /// <summary>
    /// Increments connectionGeneration and clears probe failures before showing the gateway state.
    /// Both toggles are disabled so no local connection can be started while the gateway carries
    /// the traffic.
    /// </summary>
    void SetCorporateGatewayConnected() {
      connectionGeneration++;
      lastProbeFailures.Clear();
      ManagedGatewayDescriptor gateway = activeManagedGateway;
      string gatewayName = gateway == null ? "Корпоративный Gateway" : gateway.DisplayName;
      uiToolTip.SetToolTip(status, gatewayName + " обнаружен и обслуживает выбранный трафик. Локальный TUN отключён во избежание конфликта.");
      ApplyPrimaryConnectionState("Корпоративный Gateway", BrandAccent, true, "evleVex — корпоративный Gateway");
      if (gateway != null) endpoint.Text = gateway.DisplayName + "  •  " + gateway.Address + "  •  персональный канал приостановлен";
      toggle.Text = "Управляется сетью";
      trayToggle.Text = "Корпоративный Gateway";
      toggle.Enabled = false;
      trayToggle.Enabled = false;
    }

    /// <summary>
    /// Writes a framed notice to the log and raises a notification; it does nothing when no gateway
    /// is active.
    /// </summary>
    void AppendManagedGatewayHandoffNotice() {
      ManagedGatewayDescriptor gateway = activeManagedGateway;
      if (gateway == null) return;
      Append("");
      Append("==================================================");
      Append("GATEWAY • УПРАВЛЕНИЕ ПЕРЕДАНО СЕТИ");
      Append("Вы подключились к " + gateway.NetworkName + ", где работает система evleVex Gateway.");
      Append("Обнаружен и проверен " + gateway.DisplayName + " по адресу " + gateway.Address + ".");
      Append("Управление выбранным трафиком передано Gateway. Локальные evleVexCore, TUN, FakeIP и DNS остановлены, чтобы два контура не конфликтовали.");
      Append("Это штатный защищённый режим. После выхода из этой сети персональное подключение снова станет доступно автоматически.");
      Append("==================================================");
      Append("");
      Notify("Управление передано " + gateway.DisplayName, BrandAccent);
    }

    /// <summary>
    /// Cancels the current monitor before creating a new token source. The lambda reads healthCts
    /// when RunInBackground invokes it, which happens immediately, so it gets the new token.
    /// </summary>
    void StartCorporateGatewayMonitor() {
      CancelHealthMonitor();
      healthCts = new CancellationTokenSource();
      RunInBackground(() => CorporateGatewayMonitorAsync(healthCts.Token));
    }

    /// <summary>
    /// True when no listed application path exists on disk, an empty list included; one existing
    /// file makes it false.
    /// </summary>
    bool SelectiveFakeIpMode() {
      return !appList.Items.Cast<String>().Any(File.Exists);
    }

    /// <summary>
    /// Matches the adapter by name or by description containing that name, and it must be Up; any
    /// query error reads as false.
    /// </summary>
    static bool TunInterfaceIsUp() {
      try {
        return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
          (String.Equals(n.Name, "evlevex", StringComparison.OrdinalIgnoreCase) ||
           (!String.IsNullOrWhiteSpace(n.Description) && n.Description.IndexOf("evlevex", StringComparison.OrdinalIgnoreCase) >= 0))
          && n.OperationalStatus == OperationalStatus.Up);
      } catch { return false; }
    }

    /// <summary>
    /// Reports separately whether anything listens on port 53 at a loopback address over UDP and
    /// over TCP; both stay false on error.
    /// </summary>
    static void ReadLoopbackDnsListeners(out bool udp, out bool tcp) {
      udp = false;
      tcp = false;
      try {
        IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
        udp = props.GetActiveUdpListeners().Any(x => x.Port == 53 && IPAddress.IsLoopback(x.Address));
        tcp = props.GetActiveTcpListeners().Any(x => x.Port == 53 && IPAddress.IsLoopback(x.Address));
      } catch {}
    }

    /// <summary>
    /// Cleans, normalizes, drops invalid entries, then removes duplicates case-insensitively,
    /// keeping the first.
    /// </summary>
    static List<string> NormalizeDomainList(IEnumerable<string> lines) {
      return CleanLines(lines).Select(NormalizeDomain).Where(IsValidDomain).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// From a non-UI thread, calls itself again on the control's thread through Invoke and returns
    /// that result.
    /// </summary>
    List<string> SnapshotDomainList() {
      if (domainList.InvokeRequired) return (List<string>)domainList.Invoke((Func<List<string>>)SnapshotDomainList);
      return NormalizeDomainList(CleanLines(domainList.Lines));
    }

    /// <summary>
    /// Accepts an optional leading v and needs at least three integer parts; extra parts are
    /// ignored. For example, "v1.10.2" against (1,9,5) has equal majors and minor 10 &gt; 9, so it
    /// is true. "1.2" and "1.2.3-beta" are false.
    /// </summary>
    static bool VersionAtLeast(string version, int major, int minor, int build) {
      if (String.IsNullOrWhiteSpace(version)) return false;
      string value = version.Trim().TrimStart('v', 'V');
      string[] parts = value.Split(new []{'.'});
      if (parts.Length < 3) return false;
      int parsedMajor;
      if (!int.TryParse(parts[0], out parsedMajor)) return false;
      int parsedMinor;
      if (!int.TryParse(parts[1], out parsedMinor)) return false;
      int parsedBuild;
      if (!int.TryParse(parts[2], out parsedBuild)) return false;
      if (parsedMajor != major) return parsedMajor > major;
      if (parsedMinor != minor) return parsedMinor > minor;
      return parsedBuild >= build;
    }

    /// <summary>
    /// Keeps a sorted copy, with null treated as empty. The newline-joined key is the same for
    /// equal sets in any order.
    /// </summary>
    void RememberPushedDomains(List<string> domains) {
      List<string> ordered = new List<string>(domains ?? new List<string>());
      ordered.Sort(StringComparer.OrdinalIgnoreCase);
      lastPushedDomains = new List<string>(ordered);
      lastPushedDomainsKey = String.Join("\n", ordered.ToArray());
    }

    /// <summary>
    /// Stopping and then starting restarts the interval, so a burst of edits leads to one apply
    /// after the last one.
    /// </summary>
    void ScheduleLiveDomainApply() {
      domainApplyTimer.Stop();
      domainApplyTimer.Start();
    }
  }
}
