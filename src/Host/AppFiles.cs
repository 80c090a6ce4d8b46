/*
 * Maps a request path to a file under one root folder, with a content type chosen by its
 * extension. An empty path means index.html, and a path that is missing or resolves outside the
 * root answers null.
 */
namespace Braverio.PosHost.Host;

// Reads the POS app's own files for pos.braverio.local from the given folder.
public sealed class AppFiles(string root)
{
    /// <summary>
    /// The trailing separator lets the prefix test in Find reject a sibling folder such as C:\app2
    /// when the root is C:\app.
    /// </summary>
    readonly string _root = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
    public bool Exists => File.Exists(Path.Combine(_root, "index.html"));

    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8", [".json"] = "application/json",
        [".wasm"] = "application/wasm", [".svg"] = "image/svg+xml", [".png"] = "image/png",
        [".ico"] = "image/x-icon", [".woff2"] = "font/woff2", [".map"] = "application/json",
    };

    public (string File, string ContentType)? Find(string requestPath)
    {
        // Query and fragment are cut off before unescaping, so an escaped ? stays part of the file
        // name. GetFullPath then resolves any .. segments before the prefix test.
        var trimmed = Uri.UnescapeDataString(requestPath.Split(['?', '#'])[0]).TrimStart('/');
        var candidate = Path.GetFullPath(Path.Combine(_root, trimmed.Length == 0 ? "index.html" : trimmed));
        if (!candidate.StartsWith(_root, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate))
            return null;
        return (candidate, Types.GetValueOrDefault(Path.GetExtension(candidate), "application/octet-stream"));
    }
}
