/*
 * SharedItem is one library item that a user sent to another user. It carries the item's id, name
 * and type as plain strings, the sender's username beside the two user ids, and a per-recipient
 * flag that the share inbox turns into hasNew. FollowEntry pairs a user id with a username for
 * list replies, and the tests compare those lists by username alone.
 */
using System.Text.Json.Serialization;

namespace JellyProfiles.Models;

public class SharedItem
{
    [JsonPropertyName("id")]           public int    Id           { get; set; }
    [JsonPropertyName("fromUserId")]   public string FromUserId   { get; set; } = "";
    [JsonPropertyName("fromUsername")] public string FromUsername { get; set; } = "";
    [JsonPropertyName("toUserId")]     public string ToUserId     { get; set; } = "";
    [JsonPropertyName("itemId")]       public string ItemId       { get; set; } = "";
    [JsonPropertyName("itemName")]     public string ItemName     { get; set; } = "";
    [JsonPropertyName("itemType")]     public string ItemType     { get; set; } = "";
    /// <summary>
    /// The tests treat this as whole seconds, so two shares made within the same second can tie on
    /// it.
    /// </summary>
    [JsonPropertyName("createdAt")]    public long   CreatedAt    { get; set; }
    /// <summary>
    /// True until the recipient opens this sender's shares.
    /// </summary>
    [JsonPropertyName("isNew")]        public bool   IsNew        { get; set; }
}

/// <summary>
/// One user in a followers, following or block list.
/// </summary>
public class FollowEntry
{
    [JsonPropertyName("userId")]   public string UserId   { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
}
