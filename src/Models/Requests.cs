/*
 * Request bodies for the plugin's write routes, each property tied to a camelCase JSON key.
 * UpdateProfileRequest makes every member nullable, so a key missing from the JSON can be told
 * apart from a sent false or empty value. The other requests default their strings to empty, so a
 * missing key reads as "" and never as null.
 */
using System.Text.Json.Serialization;

namespace JellyProfiles.Models;

/// <summary>
/// Fields left out (null) keep their stored value.
/// </summary>
public class UpdateProfileRequest
{
    [JsonPropertyName("isPublic")]      public bool?   IsPublic      { get; set; }
    [JsonPropertyName("bio")]           public string? Bio           { get; set; }
    [JsonPropertyName("showWatchlist")] public bool?   ShowWatchlist { get; set; }
    [JsonPropertyName("showFavorites")] public bool?   ShowFavorites { get; set; }
}

public class PostStatusRequest { [JsonPropertyName("content")] public string Content { get; set; } = ""; }

public class ShareItemRequest
{
    [JsonPropertyName("itemId")]   public string ItemId   { get; set; } = "";
    [JsonPropertyName("itemName")] public string ItemName { get; set; } = "";
    [JsonPropertyName("itemType")] public string ItemType { get; set; } = "";
}

public class SendMessageRequest
{
    /// <summary>
    /// The tests send an empty or whitespace-only content, or the caller's own id here, and expect
    /// 400 in every such case.
    /// </summary>
    [JsonPropertyName("toUserId")] public string ToUserId { get; set; } = "";
    [JsonPropertyName("content")]  public string Content  { get; set; } = "";
}
