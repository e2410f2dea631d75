/*
 * Tests for the administrator settings page and for the script and stylesheet that the plugin
 * serves to the web client. The settings test checks that the page has an input for each setting
 * and that bob cannot save. It then has alice save EnableProfiles off and expects the profile API
 * to answer 503, having first seen it answer 200. The file test compares each served body to the
 * matching file in src/web, located from this test's source path.
 */
using System.Net;
using System.Runtime.CompilerServices;
using static JellyProfiles.Tests.StandIn;

namespace JellyProfiles.Tests;

/// <summary>
/// Jobs 3 and 4: the admin settings page and the files that the plugin injects into the web client.
/// </summary>
public class WebJobTests
{
    [Fact]
    public async Task SettingsPage_AdministratorSavesConfiguration()
    {
        await using var host = await StartAsync();
        var page = await (await host.GetRaw("/web/ConfigurationPage?name=JellyProfilesConfig")).Content.ReadAsStringAsync();
        // The page must carry an element with the id of each of these setting names.
        foreach (var setting in new[] { "EnableProfiles", "MaxWallPostsPerUser", "MaxMessagesPerUser", "AllowWatchlistSharing", "AllowFavoritesSharing" })
            Assert.Contains($"id=\"{setting}\"", page);

        var configuration = "/Plugins/" + Plugin.Instance!.Id + "/Configuration";
        // Only EnableProfiles changes here. The other values are sent in full because the whole
        // configuration object is posted.
        var off = new { EnableProfiles = false, MaxWallPostsPerUser = 100, MaxMessagesPerUser = 500, AllowWatchlistSharing = true, AllowFavoritesSharing = true };
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Call("bob", HttpMethod.Post, configuration, off)).Status);
        // The profile route answers 200 before the save, so the 503 at the end comes from the
        // saved setting.
        Assert.Equal(HttpStatusCode.OK, (await host.Call("bob", HttpMethod.Get, "/JellyProfiles/profile/" + Alice)).Status);

        Assert.Equal(HttpStatusCode.NoContent, (await host.Call("alice", HttpMethod.Post, configuration, off)).Status);

        Assert.False((await host.Get("alice", configuration)).GetProperty("EnableProfiles").GetBoolean());
        // With profiles turned off, the plugin route answers 503 even to a signed-in user.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await host.Call("bob", HttpMethod.Get, "/JellyProfiles/profile/" + Alice)).Status);
    }

    [Fact]
    public async Task ScriptAndStylesheet_ServeTheEmbeddedFiles()
    {
        await using var host = await StartAsync();
        foreach (var (file, type) in new[] { ("jellyprofiles.js", "application/javascript"), ("jellyprofiles.css", "text/css") })
        {
            var response = await host.GetRaw("/JellyProfiles/" + file);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(type, response.Content.Headers.ContentType!.MediaType);
            // The served body must equal the file in src/web, so the file the plugin serves must
            // match its source.
            Assert.Equal(File.ReadAllText(Path.Combine(WebFolder(), file)), await response.Content.ReadAsStringAsync());
        }
    }

    /// <summary>
    /// CallerFilePath supplies this file's path at build time, so src/web is found beside the tests
    /// folder only while the source tree is at that path.
    /// </summary>
    private static string WebFolder([CallerFilePath] string testFile = "") =>
        Path.Combine(Path.GetDirectoryName(testFile)!, "..", "src", "web");
}
