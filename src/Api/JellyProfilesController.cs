/*
 * Serves a REST API under the JellyProfiles route for social features: profiles, per-user walls,
 * follows, direct messages, blocks and item shares. Each endpoint first reads the caller's id from
 * the request claims and answers 401 when there is none, then reads and writes through the
 * plugin's Database via the static Db accessor. Display names are filled in at response time by
 * calling the same server's /Users API with the caller's own authorization header. Those names go
 * into a process-wide cache that every request shares and that GetUsers also fills. Follows,
 * messages and shares are refused when a block exists in either direction.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using JellyProfiles.Configuration;
using JellyProfiles.Data;
using JellyProfiles.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace JellyProfiles.Api;

/// <summary>
/// Every action route below is relative to this prefix, so "wall/status" is served at
/// JellyProfiles/wall/status.
/// </summary>
[ApiController]
[Route("JellyProfiles")]
public class JellyProfilesController : ControllerBase
{
    /// <summary>
    /// Supplies the client used to call back into the Jellyfin server for a single user's name and
    /// for the full user list.
    /// </summary>
    private readonly IHttpClientFactory _http;
    private readonly ILogger<JellyProfilesController> _logger;
    /// <summary>
    /// Static, so it outlives the per-request controller instances and is shared by concurrent
    /// requests. It maps a user id string to a display name. Shown code only adds entries, so a
    /// renamed user keeps the cached name for the life of the process. Keys are taken exactly as
    /// passed, so a dashed id and an undashed id for the same user are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _usernameCache = new();

    /// <summary>
    /// Read from the plugin on each access instead of being captured. It throws when the plugin
    /// instance or its database is not set up.
    /// </summary>
    private static Database Db =>
        Plugin.Instance?.Db ?? throw new InvalidOperationException("[JellyProfiles] Plugin database not initialised");


    public JellyProfilesController(IHttpClientFactory httpClientFactory, ILogger<JellyProfilesController> logger)
    {
        _http   = httpClientFactory;
        _logger = logger;
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>Returns the caller's Jellyfin user ID as a 32-char hex string.</summary>
    private string? GetCallerId()
    {
        try
        {
            // Claim types are tried in this order and the first one present wins. A principal
            // carrying both "uid" and "sub" yields the "uid" value.
            var raw = User.FindFirst("Jellyfin-UserId")?.Value
                   ?? User.FindFirst("uid")?.Value
                   ?? User.FindFirst("sub")?.Value
                   ?? User.FindFirst("UserId")?.Value
                   ?? User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            // A principal with none of these claims counts as unauthenticated, and every endpoint
            // turns that into 401.
            if (raw == null) return null;
            // Normalise to 32-char hex
            return Guid.TryParse(raw, out var g) ? g.ToString("N") : raw;
        }
        catch { return null; }
    }

    /// <summary>
    /// Falls back to a freshly constructed default configuration when no plugin instance exists, so
    /// flag reads return defaults instead of throwing.
    /// </summary>
    private PluginConfiguration Config => Plugin.Instance?.Configuration
        ?? new PluginConfiguration();

    private string ServerBase => $"{Request.Scheme}://{Request.Host}";

    /// <summary>
    /// The standard Authorization header wins. X-Emby-Authorization is used only when Authorization
    /// is absent, and null means neither header was sent.
    /// </summary>
    private string? ForwardedAuth =>
        Request.Headers["Authorization"].Count > 0
            ? Request.Headers["Authorization"].ToString()
            : Request.Headers["X-Emby-Authorization"].Count > 0
                ? Request.Headers["X-Emby-Authorization"].ToString()
                : null;

    /// <summary>
    /// Builds a request to a server-relative path that carries the caller's credentials, so the
    /// Jellyfin API answers with the caller's own permissions.
    /// </summary>
    private HttpRequestMessage JellyfinRequest(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, ServerBase + path);
        var auth = ForwardedAuth;
        if (!string.IsNullOrEmpty(auth))
            req.Headers.TryAddWithoutValidation("Authorization", auth);
        return req;
    }

    // ── Username resolution ───────────────────────────────────────────────────

    /// <summary>Normalise a Jellyfin user ID to 32-char lowercase hex with no dashes.</summary>
    private static string NormaliseId(string? id)
    {
        // Null and empty both map to the empty string, so callers never receive null.
        if (string.IsNullOrEmpty(id)) return "";
        // A GUID in any accepted form, such as the dashed "xxxxxxxx-xxxx-..." form, becomes 32
        // lowercase hex digits with no dashes. A string that is not a GUID is returned unchanged.
        return Guid.TryParse(id, out var g) ? g.ToString("N") : id;
    }

    /// <summary>
    /// Order is cache, then GET /Users/{id}, then a synthetic fallback name. Only a successful
    /// lookup is cached, so a failed lookup is retried on the next call.
    /// </summary>
    private async Task<string> ResolveUsernameAsync(string userId)
    {
        if (_usernameCache.TryGetValue(userId, out var cached))
            return cached;

        try
        {
            // A new client is taken from the factory for each lookup and disposed when the method
            // returns.
            using var client = _http.CreateClient();
            var req = JellyfinRequest(HttpMethod.Get, $"/Users/{userId}");
            // Any exception here, whether from the network or from JSON parsing, is swallowed and
            // leads to the fallback name.
            using var res = await client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var doc  = JsonDocument.Parse(json);
                // A missing, null or empty Name is not cached and falls through to the fallback.
                if (doc.RootElement.TryGetProperty("Name", out var nameEl))
                {
                    var name = nameEl.GetString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        _usernameCache[userId] = name;
                        return name;
                    }
                }
            }
        }
        catch { /* fall through to fallback */ }

        // Takes at most the first 8 characters of the id. An id starting "0123456789" gives
        // "User_01234567", a 3-character id "abc" gives "User_abc", and an empty id gives "User_".
        return $"User_{userId[..Math.Min(8, userId.Length)]}";
    }

    /// <summary>
    /// Returns true only when the id given is the caller's own and the caller's principal has the
    /// Administrator role. For any other id it answers false without a lookup.
    /// </summary>
    private Task<bool> IsServerAdminAsync(string userId)
    {
        try
        {
            // The administrator role is taken from the authenticated principal Jellyfin attached to this request
            if (!string.IsNullOrEmpty(userId) && userId == GetCallerId())
                return Task.FromResult(User.IsInRole("Administrator"));
        }
        catch { /* treat as non-admin */ }
        // Reached for non-matching ids and for any exception thrown while reading the principal.
        return Task.FromResult(false);
    }

    /// <summary>A private profile's wall and follow lists are seen only by its owner and server admins.</summary>
    private async Task<bool> CanSeeProfileAsync(string callerId, string userId)
    {
        // Loads the target's profile through GetOrCreateProfile with an empty username, only to
        // read its IsPublic flag.
        var owner     = Db.GetOrCreateProfile(userId, "");
        // The owner always passes, whatever the flag, because callerId equals userId.
        var isPrivate = !owner.IsPublic && callerId != userId;
        // The admin check runs only when the profile is private to this caller.
        return !isPrivate || await IsServerAdminAsync(callerId);
    }

    /// <summary>
    /// Overwrites the display fields on the passed object and returns that same object. Username
    /// comes from Jellyfin and the two counts come from the database.
    /// </summary>
    private async Task<UserProfile> EnrichProfileAsync(UserProfile p)
    {
        p.Username        = await ResolveUsernameAsync(p.UserId);
        p.FollowerCount   = Db.GetFollowerCount(p.UserId);
        p.FollowingCount  = Db.GetFollowingCount(p.UserId);
        return p;
    }

    // ── Profile endpoints ─────────────────────────────────────────────────────

    [HttpGet("profile/{userId}")]
    public async Task<IActionResult> GetProfile(string userId)
    {
        // Only this endpoint reads EnableProfiles, and it does so before authentication. The other
        // endpoints run whatever the flag says.
        if (!Config.EnableProfiles)
            return StatusCode(503, new ErrorResponse { Error = "Profiles are disabled" });

        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // The username is resolved before the profile is fetched, and enrichment happens before
        // the privacy check. The Jellyfin lookup and the count queries therefore run even when the
        // answer is 403.
        var profile = await EnrichProfileAsync(Db.GetOrCreateProfile(userId, await ResolveUsernameAsync(userId)));
        // Private if set non-public AND not requested by the owner themselves AND caller is not a server admin
        var isPrivate = !profile.IsPublic && callerId != userId;
        // Admin status is looked up only for a private profile viewed by someone else.
        if (isPrivate && !await IsServerAdminAsync(callerId))
            return StatusCode(403, new ErrorResponse { Error = "This profile is private" });

        return Ok(profile);
    }

    [HttpPut("profile")]
    public IActionResult UpdateProfile([FromBody] UpdateProfileRequest req)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Loads the caller's current values so that fields left null in the request keep them. A
        // body that sets only Bio changes Bio and leaves IsPublic, ShowWatchlist and ShowFavorites
        // as they were.
        var existing = Db.GetOrCreateProfile(callerId, "");
        Db.UpsertProfile(
            callerId,
            req.IsPublic       ?? existing.IsPublic,
            req.Bio            ?? existing.Bio,
            req.ShowWatchlist  ?? existing.ShowWatchlist,
            req.ShowFavorites  ?? existing.ShowFavorites);

        return Ok(new StatusResponse { Status = "profile updated" });
    }

    // ── Wall endpoints ────────────────────────────────────────────────────────

    [HttpGet("profile/{userId}/wall")]
    public async Task<IActionResult> GetWall(string userId,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Private-profile check
        if (!await CanSeeProfileAsync(callerId, userId))
            return StatusCode(403, new ErrorResponse { Error = "This profile is private" });

        // The offset is (page - 1) * pageSize, so page 3 with size 20 skips 40 posts. The page and
        // size values reach the database without range checks, so page 0 gives a negative offset.
        var posts    = Db.GetWallPosts(userId, pageSize, (page - 1) * pageSize);
        var username = await ResolveUsernameAsync(userId);
        // Every returned post gets the wall owner's current name, replacing whatever username was
        // stored with it.
        foreach (var p in posts) p.Username = username;

        return Ok(posts);
    }

    [HttpPost("wall/status")]
    public async Task<IActionResult> PostStatus([FromBody] PostStatusRequest req)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
        // Whitespace-only content counts as missing.
        if (string.IsNullOrWhiteSpace(req.Content))
            return BadRequest(new ErrorResponse { Error = "Missing content" });

        var username = await ResolveUsernameAsync(callerId);
        // The same trimmed text both replaces the caller's status and becomes a new wall post of
        // kind "status".
        Db.UpdateStatus(callerId, req.Content.Trim());
        var post = Db.AddWallPost(callerId, username, "status", req.Content.Trim());
        return Ok(post);
    }

    [HttpPost("wall/share")]
    public async Task<IActionResult> ShareItem([FromBody] ShareItemRequest req)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
        if (string.IsNullOrWhiteSpace(req.ItemId))
            return BadRequest(new ErrorResponse { Error = "Missing itemId" });

        var username = await ResolveUsernameAsync(callerId);
        // Stores the item as a JSON string with the keys itemId, itemName and itemType. A missing
        // name or type is serialized as null.
        var payload  = JsonSerializer.Serialize(new { itemId = req.ItemId, itemName = req.ItemName, itemType = req.ItemType });
        var post     = Db.AddWallPost(callerId, username, "shared_item", payload);
        return Ok(post);
    }

    [HttpDelete("wall/{id:int}")]
    public async Task<IActionResult> DeleteWallPost(int id)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Allow the post author or a server admin to delete
        if (!Db.DeleteWallPost(id, callerId))
        {
            // The author-only delete runs first. The admin lookup happens only when that delete
            // removed nothing.
            if (!await IsServerAdminAsync(callerId))
                return NotFound(new ErrorResponse { Error = "Post not found or not yours" });
            // An admin gets the success response below without DeleteAnyWallPost's result being
            // checked.
            Db.DeleteAnyWallPost(id);
        }
        return Ok(new StatusResponse { Status = "post deleted" });
    }

    // ── Follow endpoints ──────────────────────────────────────────────────────

    [HttpPost("follow/{targetUserId}")]
    public IActionResult Follow(string targetUserId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
        // Compares raw strings, so the target id must be in the same undashed form as the caller
        // id for this to match.
        if (callerId == targetUserId)
            return BadRequest(new ErrorResponse { Error = "Cannot follow yourself" });
        // Blocks count in both directions: either user having blocked the other stops the follow.
        if (Db.IsBlocked(targetUserId, callerId) || Db.IsBlocked(callerId, targetUserId))
            return StatusCode(403, new ErrorResponse { Error = "Cannot follow this user" });

        Db.Follow(callerId, targetUserId);
        return Ok(new StatusResponse { Status = "followed" });
    }

    [HttpDelete("follow/{targetUserId}")]
    public IActionResult Unfollow(string targetUserId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Has no block or self check, so unfollowing is always passed to the database.
        Db.Unfollow(callerId, targetUserId);
        return Ok(new StatusResponse { Status = "unfollowed" });
    }

    [HttpGet("follow/check/{targetUserId}")]
    public IActionResult CheckFollow(string targetUserId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Answers with a bare object carrying only the isFollowing flag.
        return Ok(new { isFollowing = Db.IsFollowing(callerId, targetUserId) });
    }

    [HttpGet("profile/{userId}/followers")]
    public async Task<IActionResult> GetFollowers(string userId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Applies the same private-profile rule as the wall.
        if (!await CanSeeProfileAsync(callerId, userId))
            return StatusCode(403, new ErrorResponse { Error = "This profile is private" });

        var ids = Db.GetFollowerIds(userId);
        // Name lookups run concurrently through the shared cache. Task.WhenAll returns the entries
        // in the same order as the ids.
        var entries = await Task.WhenAll(ids.Select(async id => new FollowEntry
        {
            UserId   = id,
            Username = await ResolveUsernameAsync(id)
        }));
        return Ok(entries);
    }

    [HttpGet("profile/{userId}/following")]
    public async Task<IActionResult> GetFollowing(string userId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        if (!await CanSeeProfileAsync(callerId, userId))
            return StatusCode(403, new ErrorResponse { Error = "This profile is private" });

        var ids = Db.GetFollowingIds(userId);
        // Uses the same concurrent, order-preserving lookup as the followers list.
        var entries = await Task.WhenAll(ids.Select(async id => new FollowEntry
        {
            UserId   = id,
            Username = await ResolveUsernameAsync(id)
        }));
        return Ok(entries);
    }

    // ── Message endpoints ─────────────────────────────────────────────────────

    [HttpGet("messages/inbox")]
    public async Task<IActionResult> GetInbox()
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        var messages = Db.GetInbox(callerId);
        foreach (var m in messages)
        {
            // Lookups are awaited one at a time, two per message. The cache makes repeated senders
            // cheap after the first lookup.
            m.FromUsername = await ResolveUsernameAsync(m.FromUserId);
            m.ToUsername   = await ResolveUsernameAsync(m.ToUserId);
        }
        return Ok(messages);
    }

    [HttpGet("messages/thread/{otherUserId}")]
    public async Task<IActionResult> GetThread(string otherUserId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Fetches the thread before marking it read, so the returned messages are read before the
        // read update is applied.
        var messages = Db.GetThread(callerId, otherUserId);
        foreach (var m in messages)
        {
            m.FromUsername = await ResolveUsernameAsync(m.FromUserId);
            // MarkThreadRead below takes the other user first and the caller second, the same
            // order as the MarkThreadRead endpoint.
            m.ToUsername   = await ResolveUsernameAsync(m.ToUserId);
        }

        // Auto-mark thread read when opened
        Db.MarkThreadRead(otherUserId, callerId);

        return Ok(messages);
    }

    [HttpGet("messages/unread-count")]
    public IActionResult GetUnreadCount()
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Returns only a count object with the caller's unread total.
        return Ok(new { count = Db.GetUnreadCount(callerId) });
    }

    [HttpPost("messages")]
    public async Task<IActionResult> SendMessage([FromBody] SendMessageRequest req)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
        // Whitespace-only recipient or content is rejected before any self or block check.
        if (string.IsNullOrWhiteSpace(req.ToUserId) || string.IsNullOrWhiteSpace(req.Content))
            return BadRequest(new ErrorResponse { Error = "Missing toUserId or content" });
        if (callerId == req.ToUserId)
            return BadRequest(new ErrorResponse { Error = "Cannot message yourself" });
        // The same two-way block rule as Follow applies.
        if (Db.IsBlocked(req.ToUserId, callerId) || Db.IsBlocked(callerId, req.ToUserId))
            return StatusCode(403, new ErrorResponse { Error = "Cannot message this user" });

        var from     = await ResolveUsernameAsync(callerId);
        var to       = await ResolveUsernameAsync(req.ToUserId);
        // The names are passed to the database with the message and also set on the returned
        // object so the response shows them.
        var msg      = Db.SendMessage(callerId, from, req.ToUserId, to, req.Content.Trim());
        msg.FromUsername = from;
        msg.ToUsername   = to;
        return Ok(msg);
    }

    [HttpPut("messages/{id:int}/read")]
    public IActionResult MarkRead(int id)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // The database result is ignored, so the response is the same whether or not the message
        // existed or belonged to the caller.
        Db.MarkRead(id, callerId);
        return Ok(new StatusResponse { Status = "marked read" });
    }

    [HttpPut("messages/thread/{otherUserId}/read")]
    public IActionResult MarkThreadRead(string otherUserId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Marks read the messages from the other user to the caller.
        Db.MarkThreadRead(otherUserId, callerId);
        return Ok(new StatusResponse { Status = "thread marked read" });
    }

    [HttpDelete("messages/{id:int}")]
    public IActionResult DeleteMessage(int id)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // A false result from the database becomes 404. The response does not say whether the
        // message was missing or belonged to someone else.
        if (!Db.DeleteMessageForUser(id, callerId))
            return NotFound(new ErrorResponse { Error = "Message not found or not accessible" });

        return Ok(new StatusResponse { Status = "message deleted" });
    }

    // ── Block endpoints ───────────────────────────────────────────────────────

    [HttpPost("block/{targetUserId}")]
    public IActionResult BlockUser(string targetUserId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
        if (callerId == targetUserId)
            return BadRequest(new ErrorResponse { Error = "Cannot block yourself" });

        // Only self-blocking is refused. After a block, Follow, SendMessage and ShareItemWithUser
        // all refuse in both directions.
        Db.Block(callerId, targetUserId);
        return Ok(new StatusResponse { Status = "blocked" });
    }

    [HttpDelete("block/{targetUserId}")]
    public IActionResult UnblockUser(string targetUserId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Removes only the caller's own block. A block set by the other user stays in force.
        Db.Unblock(callerId, targetUserId);
        return Ok(new StatusResponse { Status = "unblocked" });
    }

    [HttpGet("block/list")]
    public async Task<IActionResult> GetBlockList()
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Lists users the caller has blocked, with names resolved concurrently in the same order
        // as the ids.
        var ids = Db.GetBlockedIds(callerId);
        var entries = await Task.WhenAll(ids.Select(async id => new FollowEntry
        {
            UserId   = id,
            Username = await ResolveUsernameAsync(id)
        }));
        return Ok(entries);
    }

    // ── Share an item with a specific user ───────────────────────────────────

    [HttpPost("share")]
    public async Task<IActionResult> ShareItemWithUser([FromBody] ShareItemToUserRequest req)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
        if (string.IsNullOrWhiteSpace(req.ToUserId) || string.IsNullOrWhiteSpace(req.ItemId))
            return BadRequest(new ErrorResponse { Error = "Missing toUserId or itemId" });
        if (callerId == req.ToUserId)
            return BadRequest(new ErrorResponse { Error = "Cannot share with yourself" });
        if (Db.IsBlocked(req.ToUserId, callerId) || Db.IsBlocked(callerId, req.ToUserId))
            return StatusCode(403, new ErrorResponse { Error = "Cannot share with this user" });

        // The item name is trimmed, and a missing name or type is stored as an empty string.
        var shared = Db.ShareItem(callerId, req.ToUserId, req.ItemId, req.ItemName?.Trim() ?? "", req.ItemType ?? "");
        // Only the sender name is filled in on the response.
        shared.FromUsername = await ResolveUsernameAsync(callerId);
        return Ok(shared);
    }

    [HttpGet("shared/inbox")]
    public async Task<IActionResult> GetSharedInbox()
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // The result is grouped by sender, and each group gets its sender's display name.
        var senders = Db.GetSharedInbox(callerId);
        foreach (var s in senders)
            s.FromUsername = await ResolveUsernameAsync(s.FromUserId);
        return Ok(senders);
    }

    [HttpGet("shared/from/{senderId}")]
    public async Task<IActionResult> GetSharedFrom(string senderId)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Arguments go sender first, recipient second, and the same order is used for
        // MarkSharesSeen.
        var items = Db.GetSharedFrom(senderId, callerId);
        // One lookup serves every item, since all items share the same sender.
        var username = await ResolveUsernameAsync(senderId);
        foreach (var item in items) item.FromUsername = username;

        // Mark as seen when recipient opens the conversation
        Db.MarkSharesSeen(senderId, callerId);

        // Shares are marked seen after they are read, so the returned items are read before that
        // update is applied.
        return Ok(items);
    }

    [HttpDelete("share/{id:int}")]
    public IActionResult DismissShare(int id)
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // A false result becomes 404, covering both an unknown id and a share addressed to someone
        // else.
        if (!Db.DismissShare(id, callerId))
            return NotFound(new ErrorResponse { Error = "Shared item not found or not yours" });
        return Ok(new StatusResponse { Status = "dismissed" });
    }

    [HttpGet("shared/unseen-count")]
    public IActionResult GetUnseenShareCount()
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Returns only a count object with the number of unseen shares.
        return Ok(new { count = Db.GetUnseenShareCount(callerId) });
    }

    // ── Users list ────────────────────────────────────────────────────────────

    [HttpGet("users")]
    public async Task<IActionResult> GetUsers()
    {
        var callerId = GetCallerId();
        if (callerId == null)
            return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

        // Loads the caller's block list before the API call so blocked users can be filtered out
        // of the result.
        var blocked = Db.GetBlockedIds(callerId);

        try
        {
            using var client = _http.CreateClient();
            // Calls Jellyfin with the caller's credentials, so the list holds whatever users the
            // caller may see.
            var req    = JellyfinRequest(HttpMethod.Get, "/Users");
            using var res = await client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json  = await res.Content.ReadAsStringAsync();
                var doc   = JsonDocument.Parse(json);
                // Each user is reduced to an id and a name. The caller and blocked users are
                // dropped, and the rest are sorted by name.
                var users = doc.RootElement.EnumerateArray()
                    .Select(u =>
                    {
                        // Ids are normalised so they compare equal to the caller id and to the
                        // blocked ids. A missing Id becomes the empty string.
                        var uid = NormaliseId(u.TryGetProperty("Id", out var id) ? id.GetString() : null);
                        return new
                        {
                            userId   = uid,
                            username = (u.TryGetProperty("Name", out var n) ? n.GetString() : null) ?? "",
                        };
                    })
                    .Where(u => u.userId != callerId && !blocked.Contains(u.userId))
                    .OrderBy(u => u.username)
                    .ToList();

                // Warm username cache
                foreach (var u in users.Where(u => !string.IsNullOrEmpty(u.username)))
                    _usernameCache[u.userId] = u.username;

                // Before returning, every non-empty name is written into the shared cache, so
                // later name lookups for these users skip the HTTP call.
                return Ok(users);
            }
        }
        catch (Exception ex)
        {
            // Only exceptions are logged here. A non-success status from Jellyfin reaches the 500
            // below without a log entry.
            _logger.LogError(ex, "[JellyProfiles] Failed to fetch user list from Jellyfin API");
        }
        // The same 500 is returned for an HTTP failure and for an exception.
        return StatusCode(500, new ErrorResponse { Error = "Failed to fetch users" });
    }
}
