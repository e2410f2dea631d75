/*
 * Meets the host's service-registration hook without registering anything: the two-argument
 * overload forwards to the one-argument one, which leaves the collection unchanged.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace JellyProfiles;

public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        RegisterServices(serviceCollection);
    }

    public void RegisterServices(IServiceCollection serviceCollection)
    {
        // No DI needed — Plugin.cs creates its own database
    }
}
