/*
 * Stores the plugin's settings; by default profiles, watchlist sharing and favorites sharing are
 * enabled, with per-user maximums of 100 wall posts and 500 messages.
 */
using MediaBrowser.Model.Plugins;

namespace JellyProfiles.Configuration;

public class PluginConfiguration : BasePluginConfiguration
{
    public bool EnableProfiles { get; set; } = true;
    public int MaxWallPostsPerUser { get; set; } = 100;
    public int MaxMessagesPerUser { get; set; } = 500;
    public bool AllowWatchlistSharing { get; set; } = true;
    public bool AllowFavoritesSharing { get; set; } = true;
}
