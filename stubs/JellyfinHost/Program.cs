// A stand-in for the Jellyfin server, not Jellyfin. Jellyfin itself can't be had here, so this small
// host does the server's part for the plugin and no more: its paths, XML serializer, users and token
// sign-in, the plugin's creation and controllers, plugin configuration and the web folder.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using JellyProfiles;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

JellyfinHost.Build(args).Run();

public static class JellyfinHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var paths   = new HostPaths(Path.GetFullPath(builder.Configuration["data"] ?? "jellyfin-data"));
        var users   = JsonSerializer.Deserialize<List<HostUser>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
        var items   = JsonSerializer.Deserialize<List<HostItem>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "items.json")))!;

        foreach (var dir in new[] { paths.DataPath, paths.PluginConfigurationsPath, paths.WebPath })
            Directory.CreateDirectory(dir);
        var indexPath = Path.Combine(paths.WebPath, "index.html");
        if (!File.Exists(indexPath))
            File.Copy(Path.Combine(AppContext.BaseDirectory, "web", "index.html"), indexPath);

        // ── Services, as Jellyfin offers them to plugins ──
        builder.Services.AddSingleton<IApplicationPaths>(paths);
        builder.Services.AddSingleton<IXmlSerializer, HostXmlSerializer>();
        builder.Services.AddSingleton(users);
        builder.Services.AddHttpClient();
        builder.Services.AddAuthentication("Token").AddScheme<AuthenticationSchemeOptions, TokenAuthentication>("Token", null);
        builder.Services.AddAuthorization();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        builder.Services.AddControllers()
            .AddApplicationPart(typeof(Plugin).Assembly)
            .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
        // This stand-in has no application host to hand on; the plugin's registrator does not read it.
        new PluginServiceRegistrator().RegisterServices(builder.Services, null!);

        var app    = builder.Build();
        var plugin = ActivatorUtilities.CreateInstance<Plugin>(app.Services);

        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(paths.WebPath), RequestPath = "/web" });
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();

        // ── Users ──
        object Public(HostUser u) => new { u.Id, u.Name };
        app.MapGet("/Users", () => users.Select(Public)).RequireAuthorization();
        app.MapGet("/Users/Me", (ClaimsPrincipal me) => Public(users.First(u => u.Id == me.FindFirstValue("Jellyfin-UserId")))).RequireAuthorization();
        app.MapGet("/Users/{id}", (string id) =>
            users.FirstOrDefault(u => u.Id == id.Replace("-", "").ToLowerInvariant()) is { } u ? Results.Ok(Public(u)) : Results.NotFound())
            .RequireAuthorization();
        app.MapGet("/Users/{userId}/Items/{itemId}", (string itemId) =>
            items.FirstOrDefault(i => i.Id == itemId) is { } i ? Results.Ok(i) : Results.NotFound())
            .RequireAuthorization();

        // ── Plugins ──
        app.MapGet("/Plugins/{id}/Configuration", () => plugin.Configuration)
            .RequireAuthorization(p => p.RequireRole("Administrator"));
        // Any id reaches the one loaded plugin here, while Jellyfin answers 404 for an id it has
        // no plugin for.
        app.MapPost("/Plugins/{id}/Configuration", async (HttpRequest request) =>
        {
            plugin.UpdateConfiguration((BasePluginConfiguration)(await request.ReadFromJsonAsync(plugin.ConfigurationType))!);
            return Results.NoContent();
        }).RequireAuthorization(p => p.RequireRole("Administrator"));
        // Here any id only calls OnUninstalling on the loaded plugin, which stays loaded, while
        // Jellyfin answers 404 for an unknown id and also removes the plugin itself.
        app.MapDelete("/Plugins/{id}", () =>
        {
            plugin.OnUninstalling();
            return Results.NoContent();
        }).RequireAuthorization(p => p.RequireRole("Administrator"));

        // ── Web client ──
        app.MapGet("/web/ConfigurationPage", (string name) =>
            plugin.GetPages().FirstOrDefault(p => p.Name == name) is { } page
                && typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath) is { } stream
                ? Results.Stream(stream, "text/html")
                : Results.NotFound());
        app.MapGet("/web/jellyfin-apiclient.js", () =>
            Results.File(Path.Combine(AppContext.BaseDirectory, "web", "jellyfin-apiclient.js"), "application/javascript"));

        return app;
    }
}

public record HostUser(string Id, string Name, string Token, bool IsAdministrator);

public record HostItem(string Id, string Name, string Type);

/// <summary>
/// Signs a request in by the token of the Authorization or X-Emby-Authorization header, as Jellyfin does.
/// </summary>
public class TokenAuthentication(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, List<HostUser> users)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = $"{Request.Headers.Authorization} {Request.Headers["X-Emby-Authorization"]}";
        var token  = Regex.Match(header, "Token=\"([^\"]+)\"").Groups[1].Value;
        if (users.FirstOrDefault(u => u.Token == token) is not { } user)
            return Task.FromResult(AuthenticateResult.NoResult());

        var identity = new ClaimsIdentity(new[]
        {
            new Claim("Jellyfin-UserId", user.Id),
            new Claim(ClaimTypes.Name, user.Name),
            new Claim(ClaimTypes.Role, user.IsAdministrator ? "Administrator" : "User")
        }, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}

public class HostPaths(string root) : IApplicationPaths
{
    public string ProgramDataPath             => root;
    public string WebPath                     => Path.Combine(root, "web");
    public string ProgramSystemPath           => root;
    public string DataPath                    => Path.Combine(root, "data");
    public string ImageCachePath              => Path.Combine(root, "cache", "images");
    public string PluginsPath                 => Path.Combine(root, "plugins");
    public string PluginConfigurationsPath    => Path.Combine(PluginsPath, "configurations");
    public string LogDirectoryPath            => Path.Combine(root, "log");
    public string ConfigurationDirectoryPath  => Path.Combine(root, "config");
    public string SystemConfigurationFilePath => Path.Combine(ConfigurationDirectoryPath, "system.xml");
    public string CachePath                   => Path.Combine(root, "cache");
    public string TempDirectory               => Path.GetTempPath();
    public string VirtualDataPath             => DataPath;
    public string TrickplayPath               => Path.Combine(DataPath, "trickplay");
    public string BackupPath                  => Path.Combine(root, "backup");

    /// <summary>
    /// This does nothing here, while Jellyfin's version checks its config, log, plugin, data and
    /// cache folders and throws when one cannot be used.
    /// </summary>
    public void MakeSanityCheckOrThrow() { }

    /// <summary>
    /// Only the folder is created here: markerName and recursive are ignored, while Jellyfin's
    /// version also checks for a marker file of that name in the folder and writes it.
    /// </summary>
    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) => Directory.CreateDirectory(path);
}

public class HostXmlSerializer : IXmlSerializer
{
    public object? DeserializeFromStream(Type type, Stream stream) => new XmlSerializer(type).Deserialize(stream);

    public void SerializeToStream(object obj, Stream stream) => new XmlSerializer(obj.GetType()).Serialize(stream, obj);

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    public object? DeserializeFromBytes(Type type, byte[] buffer) => DeserializeFromStream(type, new MemoryStream(buffer));
}
