using System.Text.Json.Serialization;

namespace JellyProfiles.Models;

/// <summary>
/// Type is "status" (Content is the text) or "shared_item" (Content is the item as JSON).
/// </summary>
public class WallPost
{
    [JsonPropertyName("id")]        public int    Id        { get; set; }
    [JsonPropertyName("userId")]    public string UserId    { get; set; } = "";
    [JsonPropertyName("username")]  public string Username  { get; set; } = "";
    [JsonPropertyName("type")]      public string Type      { get; set; } = "";
    [JsonPropertyName("content")]   public string Content   { get; set; } = "";
    [JsonPropertyName("createdAt")] public long   CreatedAt { get; set; }
}
