/*
 * Loads a plugin's client script and stylesheet into the Jellyfin web UI and takes them out again.
 * Inject first hands a small self-loading JavaScript snippet to the JavaScript Injector plugin,
 * which it reaches only by reflecting over loaded assemblies and Newtonsoft.Json's JObject, so
 * there is no compile-time reference to either. If that path yields anything but true, it falls
 * back to writing script and link tags into the web client's index.html. Remove undoes both paths
 * and swallows every failure. The plugin name marks the patched HTML and the loader's data-plugin
 * attribute, and the plugin id is the registration key.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace JellyProfiles;

public static class ScriptInjector
{
    public static void Inject(string pluginName, string pluginId, string scriptSrc, string cssSrc, IApplicationPaths appPaths, ILogger logger)
    {
        var loaderScript = BuildLoaderScript(pluginName, scriptSrc, cssSrc);

        // Only a true result from RegisterScript counts as success; a missing assembly, type or
        // method, or any exception, yields false and sends control to the file patch.
        if (TryRegisterWithJsInjector(pluginName, pluginId, loaderScript, logger))
        {
            logger.LogInformation("[{Plugin}] Registered via JavaScript Injector plugin.", pluginName);
            return;
        }

        // Fallback — patch index.html directly
        TryPatchIndexHtml(pluginName, scriptSrc, cssSrc, appPaths, logger);
    }

    private static bool TryRegisterWithJsInjector(string pluginName, string pluginId, string loaderScript, ILogger logger)
    {
        try
        {
            // Scans the assemblies of all load contexts, not just this one's, and matches the name
            // by a case-insensitive substring.
            var jsInjectorAssembly = AssemblyLoadContext.All
                .SelectMany(ctx => ctx.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains("Jellyfin.Plugin.JavaScriptInjector", StringComparison.OrdinalIgnoreCase) ?? false);

            if (jsInjectorAssembly == null) return false;

            var pluginInterfaceType = jsInjectorAssembly.GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface");
            if (pluginInterfaceType == null) return false;

            // Serialize as standard JSON object
            var jsonPayload = JsonSerializer.Serialize(new
            {
                RegisteringAssemblyFullName = $"{pluginId}-loader",
                Description     = $"{pluginName} loader",
                Script          = loaderScript,
                Enabled         = true,
                RequiresAuth    = false,
                PluginId        = pluginId,
                PluginName      = pluginName,
                PluginVersion   = "1.0.0.0"
            });

            // Parse with Newtonsoft.Json (the JS Injector's native JSON library)
            var newtonsoftAssembly = AssemblyLoadContext.All
                .SelectMany(ctx => ctx.Assemblies)
                .FirstOrDefault(a => a.FullName?.StartsWith("Newtonsoft.Json", StringComparison.OrdinalIgnoreCase) ?? false);

            if (newtonsoftAssembly == null) return false;

            var jObjectType  = newtonsoftAssembly.GetType("Newtonsoft.Json.Linq.JObject");
            var parseMethod  = jObjectType?.GetMethod("Parse", new[] { typeof(string) });
            // Parse(string) is static, so Invoke gets a null target; a missing type or method
            // makes the null-conditional chain leave jObject null, and the method returns false.
            var jObject      = parseMethod?.Invoke(null, new object[] { jsonPayload });
            if (jObject == null) return false;

            // Call PluginInterface.RegisterScript(JObject)
            var registerMethod = pluginInterfaceType.GetMethod("RegisterScript");
            // A static call with the JObject as its only argument; any result that isn't a boxed
            // true, including null when the method is absent, counts as failure.
            var result = registerMethod?.Invoke(null, new[] { jObject });

            return result is bool b && b;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "[{Plugin}] JavaScript Injector registration failed.", pluginName);
            return false;
        }
    }

    private static void TryPatchIndexHtml(string pluginName, string scriptSrc, string cssSrc, IApplicationPaths appPaths, ILogger logger)
    {
        try
        {
            var webPath = appPaths.WebPath;
            if (string.IsNullOrEmpty(webPath))
            {
                logger.LogWarning("[{Plugin}] WebPath empty.", pluginName);
                return;
            }

            var indexPath = Path.Combine(webPath, "index.html");
            if (!File.Exists(indexPath))
            {
                logger.LogWarning("[{Plugin}] index.html not found at {P}.", pluginName, indexPath);
                return;
            }

            var html = File.ReadAllText(indexPath);
            // Any attribute plugin="<name>" already in the file counts as an earlier patch, so
            // repeated starts don't add duplicate tags.
            if (html.Contains($"plugin=\"{pluginName}\""))
            {
                logger.LogInformation("[{Plugin}] Already patched.", pluginName);
                return;
            }

            var scriptTag = $"<script plugin=\"{pluginName}\" src=\"{scriptSrc}\" defer></script>";
            var cssTag    = string.IsNullOrEmpty(cssSrc) ? "" : $"<link plugin=\"{pluginName}\" rel=\"stylesheet\" href=\"{cssSrc}\">";
            // Example: name JellyProfiles with both paths set gives the link tag, a newline, then
            // the script tag, all placed just before </body>.
            var tags      = (cssTag.Length > 0 ? cssTag + "\n" : "") + scriptTag;

            // Replace acts on every </body> regardless of case; if there is none, the file is
            // written back unchanged.
            html = html.Replace("</body>", tags + "\n</body>", StringComparison.OrdinalIgnoreCase);
            File.WriteAllText(indexPath, html);

            // Compressed siblings still hold the unpatched markup, so deleting them removes those
            // stale copies.
            foreach (var ext in new[] { ".gz", ".br" })
            {
                var compressed = indexPath + ext;
                if (File.Exists(compressed))
                {
                    File.Delete(compressed);
                    logger.LogInformation("[{Plugin}] Deleted stale {File}.", pluginName, Path.GetFileName(compressed));
                }
            }

            logger.LogInformation("[{Plugin}] Patched index.html.", pluginName);
        }
        catch (UnauthorizedAccessException)
        {
            // Permission errors are logged without the exception object and other failures with
            // it; neither reaches the caller.
            logger.LogError("[{Plugin}] Permission denied patching index.html.", pluginName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Plugin}] Failed to patch index.html.", pluginName);
        }
    }

    public static void Remove(string pluginName, string pluginId, IApplicationPaths appPaths, ILogger logger)
    {
        // Unregister from JS Injector
        try
        {
            var jsInjectorAssembly = AssemblyLoadContext.All
                .SelectMany(c => c.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains("Jellyfin.Plugin.JavaScriptInjector", StringComparison.OrdinalIgnoreCase) ?? false);

            var pluginInterfaceType = jsInjectorAssembly?.GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface");
            // Unregistering is keyed on the plugin id; if the assembly, type or method is missing,
            // the null-conditional chain skips the call.
            pluginInterfaceType?.GetMethod("UnregisterAllScriptsFromPlugin")?.Invoke(null, new object[] { pluginId });
        }
        catch { }

        // Remove index.html tag
        try
        {
            // A null WebPath turns this into a bare relative "index.html", which usually doesn't
            // exist, so the method returns.
            var indexPath = Path.Combine(appPaths.WebPath ?? "", "index.html");
            if (!File.Exists(indexPath)) return;
            // Drops each marked tag with the newline written after it, leaving the page's own markup
            // on the same line.
            var html = Regex.Replace(File.ReadAllText(indexPath), $"<(script|link) plugin=\"{Regex.Escape(pluginName)}\"[^>]*>(</script>)?\n", "");
            // Both patched tags end in a newline, the link in the joining one and the script in
            // the one before </body>, so the pattern removes both. The name is regex-escaped so
            // that its characters match literally.
            File.WriteAllText(indexPath, html);
        }
        catch { }
    }

    private static string BuildLoaderScript(string pluginName, string scriptSrc, string cssSrc)
    {
        var cssBlock = string.IsNullOrEmpty(cssSrc) ? "" : $@"
        if (!document.querySelector('link[data-plugin=""{pluginName}""]')){{
            var l=document.createElement('link');l.rel='stylesheet';
            l.href='{cssSrc}';l.setAttribute('data-plugin','{pluginName}');
            document.head.appendChild(l);
        }}";

        // The returned function exits early when a script marked data-plugin=<name> already
        // exists, so running it twice adds nothing, and the stylesheet block has its own check. In
        // this verbatim interpolated string, doubled braces and doubled quotes each come out as
        // one character.
        return $@"(function(){{
        if(document.querySelector('script[data-plugin=""{pluginName}""]'))return;
        {cssBlock}
        var s=document.createElement('script');
        s.src='{scriptSrc}';s.defer=true;
        s.setAttribute('data-plugin','{pluginName}');
        document.head.appendChild(s);
    }})();";
    }
}
