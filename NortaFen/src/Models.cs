/*
 * Declares the data-contract types that a data contract serializer maps to and from JSON, plus a
 * job-object wrapper and a pair of route lists. The contracts cover connection profiles with their
 * endpoints and optional tunnel profile, bootstrap and device-session credentials, the sign-in
 * request and response pairs, a hardware inventory report, a signed envelope, a remote profile
 * list, and user settings. Members given a Name use snake_case keys on the wire, and the rest use
 * their field names. Field initializers only take effect for objects built in code, because data
 * contract deserialization skips constructors and initializers, so absent members come back as
 * null or zero. CoreJob ties the lifetime of assigned processes to its own handle.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Generic;
using System.Management;

namespace NortaFen
{
    /// <summary>
    /// Describes one endpoint of a Profile. Role starts as "web" when built in code, and
    /// serverNames starts as an empty array so code-built instances can be enumerated without a
    /// null check.
    /// </summary>
    [DataContract]
    sealed class TransportEndpoint
    {
        [DataMember] public int version = 1;
        [DataMember] public string id = "";
        [DataMember] public string name = "";
        [DataMember] public string role = "web";
        [DataMember] public string server = "";
        [DataMember] public int port;
        [DataMember] public string serverName = "";
        [DataMember] public string[] serverNames = new string[0];
        [DataMember] public string publicKey = "";
        [DataMember] public string shortId = "";
    }
    /// <summary>
    /// Holds one tunnel profile. IsUsable is the only logic, and it decides whether the profile has
    /// enough data to use.
    /// </summary>
    [DataContract]
    sealed class WireGuardProfile
    {
        [DataMember] public int version = 1;
        [DataMember] public string server = "";
        [DataMember] public int port;
        [DataMember] public string privateKey = "";
        [DataMember] public string peerPublicKey = "";
        [DataMember] public string address = "";
        [DataMember] public string dns = "";
        [DataMember] public int mtu = 1280;
        [DataMember] public string serverName = "";
        /// <summary>
        /// Returns true only when server, privateKey, peerPublicKey and address are all non-blank
        /// and port is positive. For example, port 0 with every string filled gives false. The dns,
        /// mtu and serverName fields are not checked, so an empty dns still passes.
        /// </summary>
        public bool IsUsable()
        {
            return !string.IsNullOrWhiteSpace(server) && port > 0 && !string.IsNullOrWhiteSpace(privateKey) && !string.IsNullOrWhiteSpace(peerPublicKey) && !string.IsNullOrWhiteSpace(address);
        }
    }
    /// <summary>
    /// Holds one connection profile with a flat set of connection fields, an optional tunnel
    /// profile and a list of extra endpoints.
    /// </summary>
    [DataContract]
    sealed class Profile
    {
        [DataMember] public string id = "";
        [DataMember] public int version = 1;
        [DataMember] public string name = "";
        [DataMember] public string server = "";
        [DataMember] public int port;
        [DataMember] public string uuid = "";
        [DataMember] public string serverName = "";
        [DataMember] public string[] serverNames = new string[0];
        [DataMember] public string publicKey = "";
        [DataMember] public string shortId = "";
        [DataMember] public string sshUser = "";
        [DataMember] public string sshPrivateKey = "";
        /// <summary>
        /// This field has no initializer, so it is null unless it is assigned or present in the
        /// JSON. Callers must check it before calling IsUsable.
        /// </summary>
        [DataMember] public WireGuardProfile wireguard;
        [DataMember] public List<TransportEndpoint> endpoints = new List<TransportEndpoint>();
    }
    /// <summary>
    /// Holds the startup credentials. The RSA modulus and exponent are kept as strings, and their
    /// encoding is left to whatever code reads them.
    /// </summary>
    [DataContract]
    sealed class Bootstrap
    {
        [DataMember] public int version = 1;
        [DataMember] public string controlPlaneUrl = "";
        [DataMember] public string clientId = "";
        [DataMember] public string apiToken = "";
        [DataMember] public string rsaModulus = "";
        [DataMember] public string rsaExponent = "";
    }

    /// <summary>
    /// Carries only the device uid, under the wire key "device_uid".
    /// </summary>
    [DataContract]
    sealed class DeviceIdentity
    {
        [DataMember] public int version = 1;
        [DataMember(Name = "device_uid")] public string deviceUid = "";
    }

    [DataContract]
    sealed class AccountSummary
    {
        [DataMember] public string uid = "";
        [DataMember(Name = "display_name")] public string displayName = "";
        [DataMember] public string nickname = "";
        [DataMember] public string email = "";
        [DataMember] public string provider = "";
    }

    /// <summary>
    /// Has the same shape as AuthClaimResponse without its status field, so a successful claim maps
    /// straight onto a stored session.
    /// </summary>
    [DataContract]
    sealed class DeviceSession
    {
        [DataMember] public int version = 1;
        [DataMember(Name = "device_uid")] public string deviceUid = "";
        [DataMember(Name = "device_token")] public string deviceToken = "";
        [DataMember] public AccountSummary account = new AccountSummary();
    }

    /// <summary>
    /// The constructor is internal, so only code in this assembly can raise this exception.
    /// </summary>
    sealed class VpnServiceDeniedException : Exception
    {
        internal VpnServiceDeniedException(string message) : base(message) { }
    }

    /// <summary>
    /// Shares its four device fields with AdminClaimRequest. The two types differ only in carrying
    /// an email rather than an enrollment token.
    /// </summary>
    [DataContract]
    sealed class EmailAuthStartRequest
    {
        [DataMember(Name = "device_uid")] public string deviceUid = "";
        [DataMember(Name = "app_version")] public string appVersion = "";
        [DataMember(Name = "device_name")] public string deviceName = "";
        [DataMember(Name = "os_version")] public string osVersion = "";
        [DataMember] public string email = "";
    }

    [DataContract]
    sealed class AdminClaimRequest
    {
        [DataMember(Name = "device_uid")] public string deviceUid = "";
        [DataMember(Name = "app_version")] public string appVersion = "";
        [DataMember(Name = "device_name")] public string deviceName = "";
        [DataMember(Name = "os_version")] public string osVersion = "";
        [DataMember(Name = "enrollment_token")] public string enrollmentToken = "";
    }
    [DataContract]
    sealed class InventoryOs
    {
        [DataMember] public string caption = "";
        [DataMember] public string version = "";
        [DataMember] public string build = "";
        [DataMember] public string architecture = "";
    }
    [DataContract]
    sealed class InventoryComputer
    {
        [DataMember(Name = "machine_name")] public string machineName = "";
        [DataMember] public string manufacturer = "";
        [DataMember] public string model = "";
        [DataMember(Name = "ram_bytes")] public long ramBytes;
    }
    [DataContract]
    sealed class InventoryCpu
    {
        [DataMember] public string name = "";
        [DataMember] public int cores;
        [DataMember] public int logical;
    }
    [DataContract]
    sealed class InventoryGpu
    {
        [DataMember] public string name = "";
        [DataMember(Name = "driver_version")] public string driverVersion = "";
        [DataMember(Name = "adapter_ram_bytes")] public long adapterRamBytes;
    }
    [DataContract]
    sealed class InventoryDisk
    {
        [DataMember] public string model = "";
        [DataMember(Name = "size_bytes")] public long sizeBytes;
        [DataMember(Name = "interface_type")] public string interfaceType = "";
        [DataMember(Name = "media_type")] public string mediaType = "";
    }
    [DataContract]
    sealed class InventoryNetwork
    {
        [DataMember] public string name = "";
        [DataMember] public string description = "";
        [DataMember] public string type = "";
        [DataMember] public string status = "";
        [DataMember(Name = "speed_bps")] public long speedBps;
    }
    [DataContract]
    sealed class InventoryDisplay
    {
        [DataMember] public int width;
        [DataMember] public int height;
    }
    /// <summary>
    /// When built in code, every nested object and list is pre-created, so a collector can fill in
    /// fields or append entries without allocating first. The schema version starts at 1.
    /// </summary>
    [DataContract]
    sealed class DeviceInventory
    {
        [DataMember(Name = "schema_version")] public int schemaVersion = 1;
        [DataMember(Name = "device_uid")] public string deviceUid = "";
        /// <summary>
        /// Kept as a string, so the caller decides the timestamp format.
        /// </summary>
        [DataMember(Name = "collected_at")] public string collectedAt = "";
        [DataMember(Name = "app_version")] public string appVersion = "";
        [DataMember(Name = "core_version")] public string coreVersion = "";
        [DataMember] public InventoryOs os = new InventoryOs();
        [DataMember] public InventoryComputer computer = new InventoryComputer();
        [DataMember] public List<InventoryCpu> cpus = new List<InventoryCpu>();
        [DataMember] public List<InventoryGpu> gpus = new List<InventoryGpu>();
        [DataMember] public List<InventoryDisk> disks = new List<InventoryDisk>();
        [DataMember] public List<InventoryNetwork> network = new List<InventoryNetwork>();
        [DataMember] public InventoryDisplay display = new InventoryDisplay();
        [DataMember] public string locale = "";
        [DataMember(Name = "time_zone")] public string timeZone = "";
        [DataMember(Name = "dotnet_version")] public string dotnetVersion = "";
        [DataMember(Name = "process_architecture")] public string processArchitecture = "";
    }

    /// <summary>
    /// The expiresIn and pollInterval defaults apply only to instances built in code. A parsed
    /// response that lacks these keys yields 0 for both.
    /// </summary>
    [DataContract]
    sealed class AuthStartResponse
    {
        [DataMember] public string status = "";
        [DataMember(Name = "flow_id")] public string flowId = "";
        [DataMember(Name = "claim_token")] public string claimToken = "";
        [DataMember(Name = "expires_in")] public int expiresIn = 900;
        [DataMember(Name = "poll_interval")] public int pollInterval = 2;
    }

    [DataContract]
    sealed class AuthClaimRequest
    {
        [DataMember(Name = "flow_id")] public string flowId = "";
        [DataMember(Name = "claim_token")] public string claimToken = "";
    }

    [DataContract]
    sealed class AuthClaimResponse
    {
        [DataMember] public string status = "";
        [DataMember(Name = "device_uid")] public string deviceUid = "";
        [DataMember(Name = "device_token")] public string deviceToken = "";
        [DataMember] public AccountSummary account = new AccountSummary();
    }

    /// <summary>
    /// Version has no initializer, so it defaults to 0. The payload and signature travel as plain
    /// strings, and nothing here checks them against each other.
    /// </summary>
    [DataContract]
    sealed class Envelope
    {
        [DataMember] public int version;
        [DataMember] public string issuedAt = "";
        [DataMember] public string expiresAt = "";
        [DataMember] public string payload = "";
        [DataMember] public string signature = "";
    }
    /// <summary>
    /// Holds a list of proxies and the name of the active one. Revision starts at 1 when built in
    /// code.
    /// </summary>
    [DataContract]
    sealed class RemoteProfile
    {
        [DataMember] public int version;
        [DataMember] public int revision = 1;
        [DataMember] public string activeProxy = "";
        [DataMember] public List<Profile> proxies = new List<Profile>();
    }
    /// <summary>
    /// Holds user preferences. When built in code, the four per-service toggles start true and the
    /// other booleans start false.
    /// </summary>
    [DataContract]
    sealed class Settings
    {
        [DataMember] public bool autoStart;
        [DataMember] public bool autoConnect;
        [DataMember] public bool wireguardEnabled;
        [DataMember] public bool killConflicts;
        [DataMember] public bool youtube = true;
        [DataMember] public bool openai = true;
        [DataMember] public bool claude = true;
        [DataMember] public bool grok = true;
        [DataMember] public List<string> domains = new List<string>();
        [DataMember] public List<string> applications = new List<string>();
        [DataMember] public string logLevel = "info";
        [DataMember] public bool autoReconnect = true;
        [DataMember] public string masqSni = "";
        [DataMember] public string transportMode = "auto";
        [DataMember] public List<string> excludeCidrs = new List<string>();
        [DataMember] public string lastGoodTransport = "";
        [DataMember] public string lastGoodTransportByNetwork = "";
        /// <summary>
        /// This field is nullable, so JSON that omits it deserializes to null, which stays distinct
        /// from an explicit false.
        /// </summary>
        [DataMember] public bool? jumpRelay = true;
        [DataMember] public string jumpRelayServer = "relay.example";
        [DataMember] public int jumpRelayPort = 666;
        [DataMember] public string jumpRelayUser = "relayuser";
        [DataMember] public string jumpRelayKey = "";
    }
    /// <summary>
    /// Wraps a Windows job object configured so that closing its handle terminates every process
    /// assigned to it.
    /// </summary>
    sealed class CoreJob : IDisposable
    {
        /// <summary>
        /// This is the flag value Windows defines for kill-on-job-close.
        /// </summary>
        private const uint JobObjectLimitKillOnJobClose = 0x2000;
        private IntPtr handle;
        internal CoreJob()
        {
            // If creation fails, the handle stays zero and construction still succeeds. Add then
            // returns false and Dispose does nothing.
            handle = NativeMethods.CreateJobObject(IntPtr.Zero, null);
            if (handle == IntPtr.Zero)
            {
                return;
            }
            var info = new NativeMethods.JobObjectExtendedLimitInformation();
            info.BasicLimitInformation.LimitFlags = JobObjectLimitKillOnJobClose;
            // The struct is marshalled into an unmanaged buffer of its exact size, because
            // SetInformationJobObject takes a pointer and a length.
            int length = Marshal.SizeOf(typeof(NativeMethods.JobObjectExtendedLimitInformation));
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                // The buffer is freshly allocated, so there is no old content to release first,
                // hence false.
                Marshal.StructureToPtr(info, buffer, false);
                // Information class 9 selects the extended limit structure. On failure the handle
                // is closed and zeroed, so the object falls back to doing nothing instead of
                // holding a job without the kill flag.
                if (!NativeMethods.SetInformationJobObject(handle, 9, buffer, (uint)length))
                {
                    NativeMethods.CloseHandle(handle);
                    handle = IntPtr.Zero;
                }
            }
            finally
            {
                // Runs on both the success and failure paths, so the buffer is never leaked.
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Returns false when there is no job or no process. Any exception, such as one from
        /// reading the Handle of a process that cannot be accessed, is also turned into false, so
        /// callers only need to check the result.
        /// </summary>
        internal bool Add(Process process)
        {
            if (handle == IntPtr.Zero || process == null)
            {
                return false;
            }
            try
            {
                return NativeMethods.AssignProcessToJobObject(handle, process.Handle);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Zeroing the handle makes a second call return early. Closing the job handle is what
        /// triggers termination of the assigned processes.
        /// </summary>
        public void Dispose()
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }
            NativeMethods.CloseHandle(handle);
            handle = IntPtr.Zero;
        }
    }
    /// <summary>
    /// Both lists are readonly references, but their contents can still be changed by any code in
    /// the assembly.
    /// </summary>
    sealed class RestrictedRouteSet
    {
        internal readonly List<string> Domains = new List<string>();
        internal readonly List<string> Networks = new List<string>();
    }
}
