/*
 * Holds one status reply from the persistent core, filled from JSON through DataContract member
 * names. The transport code reads ok, running, pid and message.
 */
using System.Runtime.Serialization;

namespace NortaFen
{
    [DataContract]
    internal sealed class PersistentCoreStatus
    {
        [DataMember(Name = "protocol_version")]
        public int protocolVersion;

        [DataMember(Name = "ok")]
        public bool ok;

        [DataMember(Name = "running")]
        public bool running;

        /// <summary>
        /// The selector check treats a value of zero or less as an unknown PID.
        /// </summary>
        [DataMember(Name = "pid")]
        public int pid;

        [DataMember(Name = "core_version")]
        public string coreVersion = "";

        [DataMember(Name = "config_hash")]
        public string configHash = "";

        [DataMember(Name = "restart_pending")]
        public bool restartPending;

        [DataMember(Name = "srs_port")]
        public int srsPort;

        [DataMember(Name = "message")]
        public string message = "";
    }
}
