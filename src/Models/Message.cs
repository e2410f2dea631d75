/*
 * One direct message between two users. Each property is tied to a fixed camelCase JSON key, and
 * the strings default to empty rather than null. The tests read fromUsername and content from the
 * inbox, and they treat CreatedAt as whole seconds.
 */
using System.Text.Json.Serialization;

namespace JellyProfiles.Models;

public class Message
{
    [JsonPropertyName("id")]           public int    Id           { get; set; }
    [JsonPropertyName("fromUserId")]   public string FromUserId   { get; set; } = "";
    [JsonPropertyName("fromUsername")] public string FromUsername { get; set; } = "";
    [JsonPropertyName("toUserId")]     public string ToUserId     { get; set; } = "";
    [JsonPropertyName("toUsername")]   public string ToUsername   { get; set; } = "";
    [JsonPropertyName("content")]      public string Content      { get; set; } = "";
    [JsonPropertyName("createdAt")]    public long   CreatedAt    { get; set; }
    [JsonPropertyName("isRead")]       public bool   IsRead       { get; set; }
}
