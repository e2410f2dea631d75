using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

// Each test starts its own host; the plugin's instance is process-wide, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellyProfiles.Tests;

/// <summary>
/// The stand-in Jellyfin with the plugin loaded, on a free loopback port and a data folder of its own.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public const string Alice = "4a1f0c2e9b7d4e6f8a3b5c7d9e1f2a3b";
    public const string Bob   = "5b2e1d3f0a8c4f7e9b4c6d8e0f2a3b4c";
    public const string Carol = "6c3f2e4a1b9d4a8f0c5d7e9f1a3b4c5d";

    private readonly WebApplication _app;
    private readonly HttpClient     _http = new();
    public string Data { get; }

    private StandIn(WebApplication app, string data) { _app = app; Data = data; }

    public static async Task<StandIn> StartAsync(string? data = null)
    {
        data ??= Directory.CreateTempSubdirectory("jellyprofiles-").FullName;
        var app = JellyfinHost.Build(["--urls", "http://127.0.0.1:0", "--data", data, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        var host = new StandIn(app, data);
        host._http.BaseAddress = new Uri(app.Urls.First());
        return host;
    }

    /// <summary>Calls the host as <paramref name="user"/> (alice, bob, carol), or anonymously with null.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> Call(string? user, HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (user != null)
            request.Headers.TryAddWithoutValidation("Authorization", $"MediaBrowser Client=\"tests\", Token=\"{user}-token\"");
        if (body != null)
            request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length > 0 && text[0] is '{' or '[' ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    public async Task<JsonElement> Get(string? user, string path)
    {
        var (status, body) = await Call(user, HttpMethod.Get, path);
        Assert.Equal(HttpStatusCode.OK, status);
        return body;
    }

    public Task<HttpResponseMessage> GetRaw(string path) => _http.GetAsync(path);

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
