using System.Runtime.Serialization;

namespace NortaFen.Core
{
    /// <summary>
    /// One request line sent over the pipe; empty members are the options the command line left
    /// out.
    /// </summary>
    [DataContract]
    internal sealed class CoreRequest
    {
        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "sing_box_path")]
        public string SingBoxPath { get; set; }

        [DataMember(Name = "config_path")]
        public string ConfigPath { get; set; }

        [DataMember(Name = "selector")]
        public string Selector { get; set; }

        [DataMember(Name = "outbound")]
        public string Outbound { get; set; }
    }

    /// <summary>
    /// One reply line; the member names are the keys the client's PersistentCoreStatus reads.
    /// </summary>
    [DataContract]
    internal sealed class CoreResponse
    {
        [DataMember(Name = "protocol_version")]
        public int ProtocolVersion { get; set; } = CoreVersionInfo.ProtocolVersion;

        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "running")]
        public bool Running { get; set; }

        [DataMember(Name = "pid")]
        public int Pid { get; set; }

        [DataMember(Name = "core_version")]
        public string CoreVersion { get; set; } = CoreVersionInfo.Version;

        [DataMember(Name = "config_hash")]
        public string ConfigHash { get; set; } = "";

        [DataMember(Name = "message")]
        public string Message { get; set; } = "";
    }
}
