/*
 * Plugin entry point that the Jellyfin host constructs. It publishes itself through a static
 * Instance, opens the Database, and asks ScriptInjector to load the client script and stylesheet
 * into the web UI. A database failure is only logged and leaves Db null, so construction and
 * injection still go ahead, and any reader of Db must handle null. On uninstall the injection is
 * reversed before the base class runs, and GetPages exposes one embedded HTML page.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.Logging;
using JellyProfiles.Configuration;
using JellyProfiles.Data;
using System.Collections.Generic;

namespace JellyProfiles;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public static Plugin? Instance { get; private set; }
    internal Database? Db { get; private set; }
    private readonly ILogger<Plugin> _logger;

    public override string Name => "JellyProfiles";
    /// <summary>
    /// Passed to ScriptInjector as the registration key on both inject and remove, so the two calls
    /// match only while this value stays the same.
    /// </summary>
    public override Guid Id => Guid.Parse("d5e6f7a8-b9c0-1234-ef01-234567890abc");
    public override string Description => "User profiles, wall posts, follows, DMs, and notifications for Jellyfin.";

    public Plugin(
        IApplicationPaths appPaths,
        IXmlSerializer xmlSerializer,
        ILogger<Plugin> logger,
        ILoggerFactory loggerFactory)
        : base(appPaths, xmlSerializer)
    {
        // Set before the Database is created, so Instance is available even when that creation
        // throws.
        Instance = this;
        _logger  = logger;
        try
        {
            Db = new Database(appPaths, loggerFactory.CreateLogger<Database>());
        }
        catch (Exception err)
        {
            logger.LogError(err, "[JellyProfiles] Database init failed");
        }

        // Inject /JellyProfiles/jellyprofiles.js and .css
        ScriptInjector.Inject(Name, Id.ToString(), "/JellyProfiles/jellyprofiles.js", "/JellyProfiles/jellyprofiles.css", ApplicationPaths, logger);
    }

    /// <summary>
    /// Jellyfin calls this when the plugin is uninstalled: it takes back what the constructor injected.
    /// </summary>
    public override void OnUninstalling()
    {
        ScriptInjector.Remove(Name, Id.ToString(), ApplicationPaths, _logger);
        base.OnUninstalling();
    }

    public IEnumerable<PluginPageInfo> GetPages() => new[]
    {
        new PluginPageInfo
        {
            // The resource path resolves to "JellyProfiles.web.jellyprofiles-config.html", so the
            // HTML must be embedded under exactly that name.
            Name = "JellyProfilesConfig",
            EmbeddedResourcePath = GetType().Namespace + ".web.jellyprofiles-config.html"
        }
    };
}
