using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Ralmetra.Launcher
{
    /// <summary>
    /// One inbound shape carries every request from the page. Fields that a given type does not use
    /// stay null or false.
    /// </summary>
    [DataContract]
    internal sealed class BridgeMessage
    {
        [DataMember(Name = "key")]      public string Key { get; set; }
        /// <summary>
        /// DataContract deserialization skips initializers, so a message without "type" leaves this
        /// null rather than empty.
        /// </summary>
        [DataMember(Name = "type")]     public string Type { get; set; } = "";
        [DataMember(Name = "id")]       public string Id { get; set; }
        [DataMember(Name = "username")] public string Username { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
        [DataMember(Name = "current")]  public string Current { get; set; }
        [DataMember(Name = "email")]    public string Email { get; set; }
        [DataMember(Name = "login")]    public string Login { get; set; }
        [DataMember(Name = "remember")] public bool Remember { get; set; }
        [DataMember(Name = "graphics")]     public string Graphics { get; set; }
        [DataMember(Name = "language")]     public string Language { get; set; }
        [DataMember(Name = "architecture")] public string Architecture { get; set; }
        [DataMember(Name = "dxvkHud")]      public bool DxvkHud { get; set; }
        [DataMember(Name = "options")]      public Core.ClientOptions Options { get; set; }
    }

    [DataContract]
    internal sealed class AccountEntry
    {
        [DataMember(Name = "username", Order = 0)] public string Username { get; set; } = "";
        [DataMember(Name = "cash", Order = 1)]     public long Cash { get; set; }
        [DataMember(Name = "vip", Order = 2)]      public int Vip { get; set; }
        [DataMember(Name = "playing", Order = 3)]  public bool Playing { get; set; }
    }

    /// <summary>
    /// Order fixes the key order in the serialized JSON. Members with EmitDefaultValue false are
    /// left out while null instead of being sent as null.
    /// </summary>
    [DataContract]
    internal sealed class AccountMessage
    {
        /// <summary>
        /// Preset per class so the page can tell message kinds apart by "type".
        /// </summary>
        [DataMember(Name = "type", Order = 0)]      public string Type { get; set; } = "account";
        [DataMember(Name = "enabled", Order = 1)]   public bool Enabled { get; set; }
        [DataMember(Name = "signedIn", Order = 2)]  public bool SignedIn { get; set; }
        [DataMember(Name = "active", Order = 3, EmitDefaultValue = false)] public string Active { get; set; }
        [DataMember(Name = "accounts", Order = 4)]  public List<AccountEntry> Accounts { get; set; } = new List<AccountEntry>();
        [DataMember(Name = "account", Order = 5, EmitDefaultValue = false)]    public AccountInfo Account { get; set; }
        [DataMember(Name = "characters", Order = 6, EmitDefaultValue = false)] public List<CharacterInfo> Characters { get; set; }
        [DataMember(Name = "error", Order = 7, EmitDefaultValue = false)]      public string Error { get; set; }
        [DataMember(Name = "rewards", Order = 8, EmitDefaultValue = false)]    public RewardStateInfo Rewards { get; set; }
    }

    [DataContract]
    internal sealed class PrizeMessage
    {
        [DataMember(Name = "type", Order = 0)]   public string Type { get; set; } = "prize";
        [DataMember(Name = "source", Order = 1)] public string Source { get; set; } = "";
        [DataMember(Name = "label", Order = 2)]  public string Label { get; set; } = "";
        [DataMember(Name = "cash", Order = 3)]   public long Cash { get; set; }
        [DataMember(Name = "item", Order = 4)]   public long Item { get; set; }
        [DataMember(Name = "icon", Order = 5, EmitDefaultValue = false)] public string Icon { get; set; }
    }

    [DataContract]
    internal sealed class ReplyMessage
    {
        [DataMember(Name = "type", Order = 0)]         public string Type { get; set; } = "reply";
        [DataMember(Name = "id", Order = 1)]           public string Id { get; set; } = "";
        [DataMember(Name = "ok", Order = 2)]           public bool Ok { get; set; }
        [DataMember(Name = "message", Order = 3)]      public string Message { get; set; } = "";
        [DataMember(Name = "code", Order = 4, EmitDefaultValue = false)] public string Code { get; set; }
    }

    [DataContract]
    internal sealed class ServerMessage
    {
        [DataMember(Name = "type", Order = 0)]   public string Type { get; set; } = "server";
        [DataMember(Name = "online", Order = 1)] public bool Online { get; set; }
        /// <summary>
        /// Null omits "players" entirely, while 0 is still sent, because the default for int? is
        /// null and not 0.
        /// </summary>
        [DataMember(Name = "players", Order = 2, EmitDefaultValue = false)] public int? Players { get; set; }
        /// <summary>
        /// Reported separately from Online, so "offline" and "could not be reached" can be told
        /// apart.
        /// </summary>
        [DataMember(Name = "unreachable", Order = 3)] public bool Unreachable { get; set; }
    }

    /// <summary>
    /// Launcher-side record per signed-in account. It is never serialized itself.
    /// </summary>
    internal sealed class SignedInAccount
    {
        public SignedInAccount(string username, string token, bool remember)
        {
            Username = username;
            Token = token;
            Remember = remember;
        }

        /// <summary>
        /// Get-only: the username is fixed at construction, while the token and the other state can
        /// be replaced.
        /// </summary>
        public string Username { get; }
        public string Token { get; set; }
        public bool Remember { get; set; }
        public AccountInfo Info { get; set; }
        /// <summary>
        /// Starts empty rather than null. Info and Rewards stay null until assigned.
        /// </summary>
        public List<CharacterInfo> Characters { get; set; } = new List<CharacterInfo>();
        public RewardStateInfo Rewards { get; set; }
        public bool Playing { get; set; }
    }
}
