/*
 * End-to-end tests of the plugin's HTTP API over loopback. Every test starts at least one host of
 * its own through StartAsync, on a fresh temporary data folder unless it passes one in. Calls go
 * out as alice, bob or carol, or anonymously, and each test checks the status codes and JSON
 * bodies that come back. Get fails the test unless the status is 200, so a plain Get also asserts
 * success. Where the order by time matters, a test waits just over a second between writes,
 * because the stored times have one-second resolution.
 */
using System.Net;
using System.Text.Json;
using static JellyProfiles.Tests.StandIn;

namespace JellyProfiles.Tests;

/// <summary>
/// Jobs 1 and 5–12, over loopback HTTP through the stand-in Jellyfin, as the users' clients call them.
/// </summary>
public class ApiJobTests
{
    /// <summary>
    /// This is the prefix of every plugin route, and the tests append relative paths to it, such as
    /// "profile/" + Bob.
    /// </summary>
    private const string P = "/JellyProfiles/";

    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;

    /// <summary>
    /// This reads one string property from each element of a JSON array, in array order, so a reply
    /// list can be compared to an expected string array. It throws if the element is not an array
    /// or an entry lacks the property.
    /// </summary>
    private static string[] Names(JsonElement list, string property = "username") =>
        list.EnumerateArray().Select(e => e.GetProperty(property).GetString()!).ToArray();

    // ── Jobs ──

    [Fact]
    public async Task PluginStart_CreatesDatabaseAndPatchesIndexOnce()
    {
        var data = Directory.CreateTempSubdirectory("jellyprofiles-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "web"));
        // A stale compressed copy of the page is planted before the first start, so the test can
        // later prove that the plugin deletes it.
        File.WriteAllText(Path.Combine(data, "web", "index.html.gz"), "stale");

        // The first host is started and disposed at once, and a second host then starts on the
        // same folder. The checks below therefore see the page after two starts, and requiring
        // each tag exactly once shows that the second start does not inject it again. Because web
        // holds no index.html, the host first copies in its own copy.
        await (await StartAsync(data)).DisposeAsync();
        await using var host = await StartAsync(data);

        // The host puts its DataPath at data under the root, so the database sits under
        // data/data/jellyprofiles.
        Assert.True(File.Exists(Path.Combine(data, "data", "jellyprofiles", "jellyprofiles.db")));
        var html = File.ReadAllText(Path.Combine(data, "web", "index.html"));
        // Splitting on a tag gives one more piece than the number of times it occurs, so Length -
        // 1 counts it. One tag yields two pieces, which counts as 1.
        Assert.Equal(1, html.Split("<script plugin=\"JellyProfiles\" src=\"/JellyProfiles/jellyprofiles.js\"").Length - 1);
        Assert.Equal(1, html.Split("<link plugin=\"JellyProfiles\" rel=\"stylesheet\" href=\"/JellyProfiles/jellyprofiles.css\">").Length - 1);
        Assert.False(File.Exists(Path.Combine(data, "web", "index.html.gz")));
    }

    [Fact]
    public async Task PluginUninstall_RemovesInjectedTags()
    {
        var data  = Directory.CreateTempSubdirectory("jellyprofiles-").FullName;
        var index = Path.Combine(data, "web", "index.html");
        var page  = "<!DOCTYPE html><html><body><div id=\"main\"></div></body></html>";
        Directory.CreateDirectory(Path.GetDirectoryName(index)!);
        // Writing index.html before the start stops the host from copying in its own page, so the
        // final equality check compares against exactly this text.
        File.WriteAllText(index, page);
        await using var host = await StartAsync(data);
        Assert.Contains("plugin=\"JellyProfiles\"", File.ReadAllText(index));

        // The delete route needs the Administrator role. The test expects bob to be refused with
        // 403 and alice to succeed, so it relies on alice being the administrator among the loaded
        // users.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Call("bob", Delete, "/Plugins/" + Plugin.Instance!.Id)).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await host.Call("alice", Delete, "/Plugins/" + Plugin.Instance!.Id)).Status);

        // Uninstalling must remove the injected tags so completely that the file matches the
        // original text character for character.
        Assert.Equal(page, File.ReadAllText(index));
    }

    [Fact]
    public async Task ViewProfile_HasUsernameAndFollowCounts()
    {
        await using var host = await StartAsync();
        // Carol follows bob, so bob's profile as alice sees it must show one follower and nobody
        // followed.
        await host.Call("carol", Post, P + "follow/" + Bob);

        var profile = await host.Get("alice", P + "profile/" + Bob);

        Assert.Equal("bob", profile.GetProperty("username").GetString());
        Assert.Equal(1, profile.GetProperty("followerCount").GetInt32());
        Assert.Equal(0, profile.GetProperty("followingCount").GetInt32());
        // An anonymous call must get 401 with a JSON error body. Call parses the body only when it
        // starts with { or [, so a non-JSON reply would make GetProperty throw.
        var (status, body) = await host.Call(null, Get, P + "profile/" + Bob);
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("Not authenticated", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task EditProfile_KeepsLeftOutFieldsAndStatus()
    {
        await using var host = await StartAsync();
        await host.Call("bob", Post, P + "wall/status", new { content = "watching films" });
        // Both PUTs send only some fields. The second one leaves out bio and showWatchlist, which
        // must survive it, and showFavorites is never sent but must read true.
        await host.Call("bob", Put, P + "profile", new { bio = "hello", showWatchlist = false });
        await host.Call("bob", Put, P + "profile", new { isPublic = false });

        var profile = await host.Get("bob", P + "profile/" + Bob);

        Assert.Equal("hello", profile.GetProperty("bio").GetString());
        Assert.False(profile.GetProperty("showWatchlist").GetBoolean());
        Assert.True(profile.GetProperty("showFavorites").GetBoolean());
        Assert.False(profile.GetProperty("isPublic").GetBoolean());
        // The latest status post still shows as statusText after the later profile edits.
        Assert.Equal("watching films", profile.GetProperty("statusText").GetString());
    }

    [Fact]
    public async Task Wall_PostsStatusAndShare_NewestFirstPagedAndDeletable()
    {
        await using var host = await StartAsync();
        // The content is sent with surrounding spaces, and the wall and statusText must both give
        // back the trimmed text "first".
        var status = (await host.Call("bob", Post, P + "wall/status", new { content = " first " })).Body;
        // Without the wait, both posts could carry the same second, and the newest-first order
        // checked below would be undecided.
        await Task.Delay(1100); // createdAt counts seconds
        await host.Call("bob", Post, P + "wall/share", new { itemId = "item1", itemName = "The Night Train", itemType = "Movie" });

        // With pageSize 1, page 1 must hold the later share and page 2 the earlier status, so
        // pages count from 1 and run newest first.
        var page1 = await host.Get("alice", P + $"profile/{Bob}/wall?page=1&pageSize=1");
        var page2 = await host.Get("alice", P + $"profile/{Bob}/wall?page=2&pageSize=1");

        Assert.Equal("shared_item", page1[0].GetProperty("type").GetString());
        // The content of a shared_item post is itself JSON text, so it is parsed a second time to
        // reach itemName.
        Assert.Equal("The Night Train", JsonDocument.Parse(page1[0].GetProperty("content").GetString()!).RootElement.GetProperty("itemName").GetString());
        Assert.Equal("bob", page1[0].GetProperty("username").GetString());
        Assert.Equal("first", page2[0].GetProperty("content").GetString());
        Assert.Equal("first", (await host.Get("alice", P + "profile/" + Bob)).GetProperty("statusText").GetString());

        // The post is deleted by the id from its creation reply, which leaves only the share on
        // the wall.
        Assert.Equal(HttpStatusCode.OK, (await host.Call("bob", Delete, P + "wall/" + status.GetProperty("id").GetInt32())).Status);
        Assert.Single((await host.Get("bob", P + $"profile/{Bob}/wall")).EnumerateArray());
    }

    [Fact]
    public async Task Follows_CheckAndListWithUsernames()
    {
        await using var host = await StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await host.Call("alice", Post, P + "follow/" + Bob)).Status);

        Assert.True((await host.Get("alice", P + "follow/check/" + Bob)).GetProperty("isFollowing").GetBoolean());
        // Both lists carry usernames. Alice following bob must show up both in bob's followers and
        // in alice's following.
        Assert.Equal(["alice"], Names(await host.Get("bob", P + $"profile/{Bob}/followers")));
        Assert.Equal(["bob"], Names(await host.Get("bob", P + $"profile/{Alice}/following")));

        // Unfollowing is a DELETE on the same path that created the follow.
        await host.Call("alice", Delete, P + "follow/" + Bob);
        Assert.False((await host.Get("alice", P + "follow/check/" + Bob)).GetProperty("isFollowing").GetBoolean());
    }

    [Fact]
    public async Task Messages_SendInboxThreadReadAndUnread()
    {
        await using var host = await StartAsync();
        var first = (await host.Call("alice", Post, P + "messages", new { toUserId = Bob, content = "hi bob" })).Body;
        await host.Call("alice", Post, P + "messages", new { toUserId = Bob, content = "are you there?" });
        // Both messages from alice count as unread for bob until something marks them read.
        Assert.Equal(2, (await host.Get("bob", P + "messages/unread-count")).GetProperty("count").GetInt32());

        // Marking a single message read by its id lowers the count by one, from 2 to 1.
        await host.Call("bob", Put, P + $"messages/{first.GetProperty("id").GetInt32()}/read");
        Assert.Equal(1, (await host.Get("bob", P + "messages/unread-count")).GetProperty("count").GetInt32());

        // Two messages from the same sender give a single inbox row for that partner.
        var inbox = await host.Get("bob", P + "messages/inbox");
        Assert.Equal("alice", Assert.Single(inbox.EnumerateArray()).GetProperty("fromUsername").GetString());

        // Opening the thread returns both messages and also marks them read, so the unread count
        // falls to 0 without any read call.
        var thread = await host.Get("bob", P + "messages/thread/" + Alice);
        Assert.Equal(2, thread.GetArrayLength());
        Assert.Equal(0, (await host.Get("bob", P + "messages/unread-count")).GetProperty("count").GetInt32());

        await host.Call("alice", Post, P + "messages", new { toUserId = Bob, content = "third" });
        // The thread-wide read route clears every unread message from alice in one call, taking
        // the new third message back to 0.
        await host.Call("bob", Put, P + $"messages/thread/{Alice}/read");
        Assert.Equal(0, (await host.Get("bob", P + "messages/unread-count")).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Blocks_ListUnblockAndDropFollowsBothWays()
    {
        await using var host = await StartAsync();
        // Alice and bob follow each other before the block, so the checks below show that blocking
        // removes both follows.
        await host.Call("alice", Post, P + "follow/" + Bob);
        await host.Call("bob", Post, P + "follow/" + Alice);

        Assert.Equal(HttpStatusCode.OK, (await host.Call("alice", Post, P + "block/" + Bob)).Status);

        Assert.Equal(["bob"], Names(await host.Get("alice", P + "block/list")));
        // After the block, alice's following and followers lists are both empty, not only the one
        // in bob's direction.
        Assert.Empty((await host.Get("alice", P + $"profile/{Alice}/following")).EnumerateArray());
        Assert.Empty((await host.Get("alice", P + $"profile/{Alice}/followers")).EnumerateArray());

        // Unblocking is a DELETE on the block path and empties the block list.
        await host.Call("alice", Delete, P + "block/" + Bob);
        Assert.Empty((await host.Get("alice", P + "block/list")).EnumerateArray());
    }

    [Fact]
    public async Task Shares_InboxBySenderUnseenCountAndDismiss()
    {
        await using var host = await StartAsync();
        var share = (await host.Call("alice", Post, P + "share", new { toUserId = Bob, itemId = "item1", itemName = "The Night Train", itemType = "Movie" })).Body;
        await host.Call("alice", Post, P + "share", new { toUserId = Bob, itemId = "item2", itemName = "Harbour Lights", itemType = "Series" });
        // Each of the two shares counts as unseen for bob.
        Assert.Equal(2, (await host.Get("bob", P + "shared/unseen-count")).GetProperty("count").GetInt32());

        // The share inbox groups by sender, so alice's two shares make one entry with count 2 and
        // hasNew true.
        var sender = Assert.Single((await host.Get("bob", P + "shared/inbox")).EnumerateArray());
        Assert.Equal("alice", sender.GetProperty("fromUsername").GetString());
        Assert.Equal(2, sender.GetProperty("count").GetInt32());
        Assert.True(sender.GetProperty("hasNew").GetBoolean());

        // Opening the shares from alice returns both and marks them seen, which takes the unseen
        // count to 0.
        Assert.Equal(2, (await host.Get("bob", P + "shared/from/" + Alice)).GetArrayLength());
        Assert.Equal(0, (await host.Get("bob", P + "shared/unseen-count")).GetProperty("count").GetInt32());

        // The sender's delete of a share is answered 404 while the recipient's succeeds, so only
        // the recipient can remove it.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Call("alice", Delete, P + "share/" + share.GetProperty("id").GetInt32())).Status);
        Assert.Equal(HttpStatusCode.OK, (await host.Call("bob", Delete, P + "share/" + share.GetProperty("id").GetInt32())).Status);
        // Only the second share is left after the delete.
        Assert.Equal(["Harbour Lights"], Names(await host.Get("bob", P + "shared/from/" + Alice), "itemName"));
    }

    [Fact]
    public async Task Users_LeaveOutCallerAndBlockedSortedByName()
    {
        await using var host = await StartAsync();
        // The user list leaves out the caller and is sorted by name.
        Assert.Equal(["bob", "carol"], Names(await host.Get("alice", P + "users")));

        await host.Call("alice", Post, P + "block/" + Bob);
        // A user that the caller has blocked is also left out of the list.
        Assert.Equal(["carol"], Names(await host.Get("alice", P + "users")));
    }

    // ── Rules the jobs rest on ──

    [Fact]
    public async Task PrivateProfileWallAndFollows_OnlyOwnerAndAdministratorSee()
    {
        await using var host = await StartAsync();
        // Bob makes his profile private. The loop then checks his profile, wall and both follow
        // lists for each kind of caller.
        await host.Call("bob", Put, P + "profile", new { isPublic = false });

        foreach (var path in new[] { P + "profile/" + Bob, P + $"profile/{Bob}/wall", P + $"profile/{Bob}/followers", P + $"profile/{Bob}/following" })
        {
            // For each of the four paths, anonymous gets 401, another plain user gets 403, and the
            // owner and alice, the administrator, both get 200.
            Assert.Equal(HttpStatusCode.Unauthorized, (await host.Call(null, Get, path)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Call("carol", Get, path)).Status);
            Assert.Equal(HttpStatusCode.OK, (await host.Call("bob", Get, path)).Status);
            Assert.Equal(HttpStatusCode.OK, (await host.Call("alice", Get, path)).Status);
        }
    }

    [Fact]
    public async Task WallDelete_ByAuthorOrAdministratorOnly()
    {
        await using var host = await StartAsync();
        var bobs   = (await host.Call("bob",   Post, P + "wall/status", new { content = "bob's" })).Body.GetProperty("id").GetInt32();
        var alices = (await host.Call("alice", Post, P + "wall/status", new { content = "alice's" })).Body.GetProperty("id").GetInt32();

        // A non-author's delete of a post is answered 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Call("bob", Delete, P + "wall/" + alices)).Status);
        // Alice is not the author of bob's post, but as administrator she may delete it.
        Assert.Equal(HttpStatusCode.OK, (await host.Call("alice", Delete, P + "wall/" + bobs)).Status);

        Assert.Empty((await host.Get("bob", P + $"profile/{Bob}/wall")).EnumerateArray());
        Assert.Single((await host.Get("bob", P + $"profile/{Alice}/wall")).EnumerateArray());
    }

    [Fact]
    public async Task Blocks_StopFollowMessageAndShareEitherWay()
    {
        await using var host = await StartAsync();
        // Bob blocks carol. The loop then tries each action in both directions, so a block also
        // binds the user who made it.
        await host.Call("bob", Post, P + "block/" + Carol);

        foreach (var (from, to) in new[] { ("carol", Bob), ("bob", Carol) })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Call(from, Post, P + "follow/" + to)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Call(from, Post, P + "messages", new { toUserId = to, content = "hi" })).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Call(from, Post, P + "share", new { toUserId = to, itemId = "item1" })).Status);
        }
        // None of the refused follows may have counted toward bob's followers.
        Assert.Equal(0, (await host.Get("bob", P + $"profile/{Bob}")).GetProperty("followerCount").GetInt32());
    }

    [Fact]
    public async Task Messages_DeleteHidesForCallerOnlyAndInboxHasOneRowPerPartner()
    {
        await using var host = await StartAsync();
        // Bob's message to alice and carol's to bob give bob two partners, with messages in both
        // directions.
        await host.Call("bob", Post, P + "messages", new { toUserId = Alice, content = "hey" });
        await host.Call("carol", Post, P + "messages", new { toUserId = Bob, content = "hello" });
        await Task.Delay(1100); // times are in whole seconds
        // The wait above makes "hi" strictly newer than "hey". The alice row showing "hey" after
        // the delete then proves that the deleted message is skipped, not merely older.
        var hi = (await host.Call("alice", Post, P + "messages", new { toUserId = Bob, content = "hi" })).Body.GetProperty("id").GetInt32();

        // There is one row per partner whatever the direction: alice, through "hey" sent and "hi"
        // received, and carol.
        Assert.Equal(2, (await host.Get("bob", P + "messages/inbox")).GetArrayLength());

        // Carol is neither sender nor recipient of "hi", and her delete is answered 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Call("carol", Delete, P + "messages/" + hi)).Status);
        Assert.Equal(HttpStatusCode.OK, (await host.Call("bob", Delete, P + "messages/" + hi)).Status);
        // Order sorts the contents before comparing, so only which message each row shows is
        // checked, not the row order.
        Assert.Equal(["hello", "hey"], Names(await host.Get("bob", P + "messages/inbox"), "content").Order());
        Assert.Equal(["hey"], Names(await host.Get("bob", P + "messages/thread/" + Alice), "content"));
        // Bob's delete hides "hi" for bob alone, and alice's thread still holds both messages.
        Assert.Equal(["hey", "hi"], Names(await host.Get("alice", P + "messages/thread/" + Bob), "content").Order());
    }

    [Fact]
    public async Task Shares_ReshareTurnsNewAgainAfterSeen()
    {
        await using var host = await StartAsync();
        var share = new { toUserId = Bob, itemId = "item1", itemName = "The Night Train", itemType = "Movie" };
        await host.Call("alice", Post, P + "share", share);
        await host.Get("bob", P + "shared/from/" + Alice);
        // Once bob has opened alice's shares, her inbox entry has no new items.
        Assert.False((await host.Get("bob", P + "shared/inbox"))[0].GetProperty("hasNew").GetBoolean());

        // Alice sends the same item again to bob.
        await host.Call("alice", Post, P + "share", share);

        var sender = (await host.Get("bob", P + "shared/inbox"))[0];
        Assert.True(sender.GetProperty("hasNew").GetBoolean());
        // The repeated share leaves the count at 1 and marks the item new again, so sending an
        // item twice gives one entry, not a duplicate.
        Assert.Equal(1, sender.GetProperty("count").GetInt32());
        Assert.Equal(1, (await host.Get("bob", P + "shared/unseen-count")).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task EmptyFieldsAndSelfTargets_Answer400()
    {
        await using var host = await StartAsync();
        // Each call is invalid: a whitespace-only or empty field, or alice aiming a follow, block,
        // message or share at herself. Alice sends every call.
        var calls = new (HttpMethod, string, object?)[]
        {
            (Post, "wall/status", new { content = "  " }),
            (Post, "wall/share",  new { itemId = "", itemName = "x" }),
            (Post, "messages",    new { toUserId = Bob, content = "" }),
            (Post, "share",       new { toUserId = Bob, itemId = "" }),
            (Post, "follow/" + Alice, null),
            (Post, "block/" + Alice,  null),
            (Post, "messages",    new { toUserId = Alice, content = "note to self" }),
            (Post, "share",       new { toUserId = Alice, itemId = "item1" }),
        };
        foreach (var (method, path, body) in calls)
            Assert.Equal(HttpStatusCode.BadRequest, (await host.Call("alice", method, P + path, body)).Status);
    }
}
