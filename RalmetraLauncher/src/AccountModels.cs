/*
 * Types that account and character replies are read into. The DataMember names are the keys looked
 * up in the data, so a property can be renamed without changing the mapping, but changing a Name
 * changes which key is read. AccountInfo's Cash and Vip feed the per-account summary that the
 * bridge publishes.
 */
namespace Ralmetra.Launcher;

using System.Runtime.Serialization;

[DataContract]
internal sealed class AccountInfo
{
    [DataMember(Name = "username")] public string Username { get; set; } = "";
    [DataMember(Name = "email")] public string Email { get; set; } = "";
    [DataMember(Name = "cash")] public long Cash { get; set; }
    [DataMember(Name = "vip")] public int Vip { get; set; }
    /// <summary>
    /// Timestamps stay as the strings received; nothing shown here parses them.
    /// </summary>
    [DataMember(Name = "vipExpiresAt")] public string VipExpiresAt { get; set; }
    [DataMember(Name = "founder")] public int Founder { get; set; }
    [DataMember(Name = "createdAt")] public string CreatedAt { get; set; }
    [DataMember(Name = "lastLogin")] public string LastLogin { get; set; }
}

[DataContract]
internal sealed class CharacterInfo
{
    [DataMember(Name = "id")] public long Id { get; set; }
    [DataMember(Name = "name")] public string Name { get; set; } = "";
    [DataMember(Name = "level")] public int Level { get; set; }
    [DataMember(Name = "race")] public int Race { get; set; }
    [DataMember(Name = "raceName")] public string RaceName { get; set; } = "";
    [DataMember(Name = "class")] public int Class { get; set; }
    [DataMember(Name = "className")] public string ClassName { get; set; } = "";
    [DataMember(Name = "gender")] public int Gender { get; set; }
    [DataMember(Name = "guild")] public string Guild { get; set; }
    [DataMember(Name = "zeni")] public long Zeni { get; set; }
    [DataMember(Name = "playSeconds")] public long PlaySeconds { get; set; }
    [DataMember(Name = "deletePending")] public bool DeletePending { get; set; }
}
