/*
 * Serves the plugin's script and stylesheet, embedded in this assembly, at anonymous GET endpoints
 * under the JellyProfiles route, returning 404 when a resource is missing.
 */
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace JellyProfiles.Api;

[ApiController]
[Route("JellyProfiles")]
public class JellyProfilesAssetController : ControllerBase
{
    private static Stream? GetResource(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The name is prefixed, so jellyprofiles.js is looked up as
        // JellyProfiles.web.jellyprofiles.js; a resource that isn't embedded yields null.
        return assembly.GetManifestResourceStream($"JellyProfiles.web.{name}");
    }

    [HttpGet("jellyprofiles.js")]
    [AllowAnonymous]
    public IActionResult GetScript()
    {
        var stream = GetResource("jellyprofiles.js");
        if (stream == null) return NotFound();
        return File(stream, "application/javascript");
    }

    [HttpGet("jellyprofiles.css")]
    [AllowAnonymous]
    public IActionResult GetCss()
    {
        var stream = GetResource("jellyprofiles.css");
        if (stream == null) return NotFound();
        return File(stream, "text/css");
    }
}
