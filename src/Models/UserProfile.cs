/*
 * Plain data types that System.Text.Json maps to and from camelCase JSON: a user profile with
 * visibility switches and counts, a request carrying a user id, a summary of shares from one
 * sender, a request to share one item with another user, and single-field error and status
 * replies. String properties default to empty rather than null. The three visibility flags default
 * to true, so a body that omits them deserializes as a public profile that shows both watchlist
 * and favorites.
 */
using System.Text.Json.Serialization;

namespace JellyProfiles.Models;
public class UserProfile
{
    /// <summary>
    /// JsonPropertyName fixes each wire name, so renaming a C# property leaves the JSON contract
    /// unchanged.
    /// </summary>
    [JsonPropertyName("userId")]       public string UserId        { get; set; } = "";
    [JsonPropertyName("username")]     public string Username      { get; set; } = "";
    [JsonPropertyName("isPublic")]     public bool   IsPublic      { get; set; } = true;
    [JsonPropertyName("bio")]          public string Bio           { get; set; } = "";
    [JsonPropertyName("statusText")]   public string StatusText    { get; set; } = "";
    [JsonPropertyName("statusUpdatedAt")] public long StatusUpdatedAt { get; set; }
    [JsonPropertyName("followerCount")]  public int FollowerCount  { get; set; }
    [JsonPropertyName("followingCount")] public int FollowingCount { get; set; }
    [JsonPropertyName("showWatchlist")]  public bool ShowWatchlist { get; set; } = true;
    [JsonPropertyName("showFavorites")]  public bool ShowFavorites { get; set; } = true;
}

public class DeleteMessageRequest { [JsonPropertyName("userId")] public string UserId { get; set; } = ""; }

public class ShareSender
{
    [JsonPropertyName("fromUserId")]  public string FromUserId  { get; set; } = "";
    [JsonPropertyName("fromUsername")] public string FromUsername { get; set; } = "";
    [JsonPropertyName("count")]        public int    Count        { get; set; }
    [JsonPropertyName("hasNew")]       public bool   HasNew       { get; set; }
    [JsonPropertyName("latestAt")]     public long   LatestAt     { get; set; }
}

public class ShareItemToUserRequest
{
    [JsonPropertyName("itemId")]   public string ItemId   { get; set; } = "";
    [JsonPropertyName("itemName")] public string ItemName { get; set; } = "";
    [JsonPropertyName("itemType")] public string ItemType { get; set; } = "";
    [JsonPropertyName("toUserId")] public string ToUserId { get; set; } = "";
}

public class ErrorResponse  { [JsonPropertyName("error")]  public string Error  { get; set; } = ""; }
public class StatusResponse { [JsonPropertyName("status")] public string Status { get; set; } = ""; }
