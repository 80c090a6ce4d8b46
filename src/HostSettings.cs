using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Braverio.PosHost;

/// <summary>
/// pos-host.json — optional host settings read at startup.
/// </summary>
/// <param name="Profile">1–20 lower-case letters, digits or '-'. Null is the ordinary shop.</param>
internal sealed record HostSettings(
    string ApiUrl,
    bool DevTools,
    string Version,
    int? DebugPort = null,
    string? Profile = null)
{
    /// <summary>Install name; carries the profile as a suffix when one is set.</summary>
    public string Name => Profile is null ? "QualeDor" : "QualeDor." + Profile;

    public string DataFolder(string localAppData)
        => Path.Combine(localAppData, "Braverio", Profile is null ? "POS" : "POS-" + Profile);

    /// <summary>
    /// Reads pos-host.json from the given folder. Profile and DebugPort are only
    /// honoured when DevTools is true.
    /// </summary>
    public static HostSettings Load(string folder, string version)
    {
        var file = Path.Combine(folder, "pos-host.json");
        // File.Exists and ReadAllText are qualified because the nested File record hides
        // System.IO.File here. A missing file leaves raw null, so every setting falls back to its
        // default.
        var raw = System.IO.File.Exists(file) ? JsonSerializer.Deserialize<File>(System.IO.File.ReadAllText(file), Json) : null;
        var profile = raw?.DevTools == true ? raw.Profile : null;   // only a dev build keeps its own profile
        // The pattern keeps the profile safe to use as a name suffix and folder suffix, e.g.
        // "test-2" gives "QualeDor.test-2" and "POS-test-2".
        if (profile is not null && !Regex.IsMatch(profile, "^[a-z0-9-]{1,20}$"))
            throw new InvalidDataException("pos-host.json: profile is 1–20 lower-case letters, digits or '-'");
        return new(raw?.ApiUrl ?? "http://localhost:5000",
                   DevTools: raw?.DevTools == true,
                   version,
                   DebugPort: raw?.DevTools == true ? raw.DebugPort : null,
                   profile);
    }

    private sealed record File(string? ApiUrl, bool? DevTools, int? DebugPort, string? Profile);
    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, so "apiUrl" fills
    /// ApiUrl.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
