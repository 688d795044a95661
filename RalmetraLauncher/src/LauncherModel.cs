/*
 * Data contracts for parts of the launcher configuration: language choices, DXVK files, connection
 * mode, server and SSH tunnel. Each class with defaults sets them in its constructor and again in
 * an [OnDeserializing] callback. DataContractSerializer creates objects without running
 * constructors, so without the callback, members missing from the JSON would be left null or zero.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Ralmetra.Launcher
{
    [DataContract]
    internal sealed class LanguageOption
    {
        public LanguageOption()
        {
            Defaults(default);
        }

        /// <summary>
        /// Order puts id before name when written.
        /// </summary>
        [DataMember(Name = "id", Order = 0)]
        public string? Id { get; set; }

        [DataMember(Name = "name", Order = 1)]
        public string? Name { get; set; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Id = Name = "";
        }
    }

    [DataContract]
    internal sealed class DxvkConfig
    {
        public DxvkConfig()
        {
            Defaults(default);
        }

        [DataMember(Name = "folder")]
        public string Folder { get; set; }

        /// <summary>
        /// Starts empty, so AllKnown holds at least the two architecture entries.
        /// </summary>
        [DataMember(Name = "knownSha256")]
        public List<string> KnownSha256 { get; set; }

        [DataMember(Name = "sha256x32")]
        public string? Sha256X32 { get; set; }

        [DataMember(Name = "sha256x64")]
        public string? Sha256X64 { get; set; }

        [DataMember(Name = "version")]
        public string? Version { get; set; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Folder = "dxvk";
            Version = "2.7.1";
            Sha256X64 = "2740233a94774fa64a1e07c6eaf94f67027a3c7594ff3b48f7a1c9801777e5a9";
            Sha256X32 = "00ecd422b3b12e9d3b309785f3f19431405389d80eb4a37018ebc63e2d87d900";
            KnownSha256 = new List<string>();
        }

        /// <summary>
        /// Picks the 64-bit or 32-bit expected hash, depending on the architecture in use.
        /// </summary>
        public string? Sha256(bool x64)
        {
            if (!x64)
            {
                return Sha256X32;
            }
            return Sha256X64;
        }

        /// <summary>
        /// The extra known hashes come first, then the 64-bit and 32-bit values, whatever they
        /// hold, null included.
        /// </summary>
        public IEnumerable<string> AllKnown()
        {
            return KnownSha256.Concat(new string[]
            {
                Sha256X64,
                Sha256X32
            });
        }
    }

    [DataContract]
    internal sealed class ConnectionConfig
    {
        public ConnectionConfig()
        {
            Defaults(default);
        }

        /// <summary>
        /// Defaults to "direct"; the controller treats "sshTunnel" specially after a launch.
        /// </summary>
        [DataMember(Name = "mode")]
        public string Mode { get; set; }

        /// <summary>
        /// No default, so it stays null when the JSON has no ssh section.
        /// </summary>
        [DataMember(Name = "ssh")]
        public SshConfig? Ssh { get; set; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Mode = "direct";
        }
    }

    [DataContract]
    internal sealed class ServerConfig
    {
        public ServerConfig()
        {
            Defaults(default);
        }

        [DataMember(Name = "host")]
        public string? Host { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Host = "";
            // Unless the JSON sets it, the port is 20200.
            Port = 20200;
        }
    }

    [DataContract]
    internal sealed class SshConfig
    {
        public SshConfig()
        {
            Defaults(default);
        }

        [DataMember(Name = "host")]
        public string? Host { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "user")]
        public string? User { get; set; }

        [DataMember(Name = "internalHost")]
        public string? InternalHost { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so callers can iterate it directly.
        /// </summary>
        [DataMember(Name = "ports")]
        public List<int> Ports { get; set; }

        [DataMember(Name = "keyFile")]
        public string? KeyFile { get; set; }

        [DataMember(Name = "knownHostsFile")]
        public string? KnownHostsFile { get; set; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Host = User = InternalHost = "";
            Port = 22;
            Ports = new List<int>();
            // Defaults place the key and known_hosts files under "connection/".
            KeyFile = "connection/id_ed25519";
            KnownHostsFile = "connection/known_hosts";
        }
    }
}
