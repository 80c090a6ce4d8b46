using System.IO;
using System.Text.Json.Nodes;
using Velopack;
using Velopack.Sources;

namespace Braverio.PosHost.Host;

/// <summary>Updates by Velopack. Its feed is only used once the signed release manifest has been
/// verified against this build's release keys.</summary>
public sealed class ReleaseUpdater(string appFolder, Func<DateTimeOffset> clock)
{
    private UpdateManager? manager;
    private VelopackAsset? ready;

    /// <summary>True once a verified package is ready and no immediate restart has been asked for.</summary>
    public bool InstallWhenClosedOn { get; private set; }

    /// <summary>Downloads the release signed by <paramref name="manifestJws"/> and stages it.
    /// Nothing is downloaded unless the signature verifies against this build's keys and the package is the one signed.</summary>
    public async Task<JsonObject> PrepareAsync(string manifestJws, CancellationToken ct = default)
    {
        // The keys file sits beside the running build, so the keys that verify a release are the
        // ones that shipped with the build doing the updating.
        var keysFile = Path.Combine(appFolder, "release-keys.json");
        if (!File.Exists(keysFile))
        {
            return Answer("refused", "This till was built without Braverio's release keys; it cannot update itself");
        }

        // Verification runs before the feed URL is read, so an unsigned or badly signed manifest
        // never leads to any network call. A keys file that parses to something other than an
        // object is treated as an empty key set.
        var manifest = ManifestVerifier.Verify(manifestJws, JsonNode.Parse(await File.ReadAllTextAsync(keysFile, ct)) as JsonObject
            ?? [], clock());

        var updates = new UpdateManager(new SimpleWebSource(manifest.FeedUrl));
        // Velopack can only apply updates to a copy its own installer laid down; checking before
        // the feed is queried keeps a portable copy from downloading anything.
        if (!updates.IsInstalled)
        {
            return Answer("refused", "This copy was not installed with the Braverio installer");
        }

        // The package Velopack will install is the one whose bytes were signed — same version,
        // same size, same sha256 — or nothing is downloaded.
        var found = await updates.CheckForUpdatesAsync();
        if (found is null)
        {
            return Answer("up_to_date", null);
        }

        var target = found.TargetFullRelease;
        // All three must match. Version is compared as text, so a manifest giving "1.2" does not
        // match a package versioned "1.2.0".
        if (target.Version.ToString() != manifest.Version
            || !string.Equals(target.SHA256, manifest.Sha256, StringComparison.OrdinalIgnoreCase)
            || target.Size != manifest.Size)
        {
            return Answer("refused", $"The package offered ({target.Version}) is not the one Braverio signed ({manifest.Version}) — not installed");
        }

        await updates.DownloadUpdatesAsync(found, cancelToken: ct);
        // The manager and asset are kept only after a finished download, so InstallNow and Closing
        // never act on a half-fetched package.
        manager = updates;
        ready = target;

        var answer = Answer("ready", null, manifest.Version);
        answer["required"] = manifest.Required;
        return answer;
    }

    /// <summary>Applies what is staged and restarts.</summary>
    public JsonObject InstallNow()
    {
        if (manager is null || ready is null)
        {
            return Answer("nothing_ready", "No update has been downloaded");
        }
        manager.ApplyUpdatesAndRestart(ready);
        return Answer("applying", null, ready.Version.ToString());
    }

    /// <summary>Keeps a staged update to be applied when the till or host next closes.</summary>
    public JsonObject InstallWhenClosed(bool on)
    {
        // Asking for install-on-close with nothing staged leaves the flag off and answers with a
        // reason.
        InstallWhenClosedOn = on && ready is not null;
        return Answer(InstallWhenClosedOn ? "on_close" : "off", on && ready is null ? "No update has been downloaded" : null);
    }

    /// <summary>Called as the till or host closes: hands a staged update its chance to install.</summary>
    public void Closing()
    {
        if (InstallWhenClosedOn && manager is not null && ready is not null)
        {
            // No restart: the user is already closing. Velopack waits for the host's exit
            // before copying the new files in.
            manager.WaitExitThenApplyUpdates(ready, silent: true, restart: false, restartArgs: null);
        }
    }

    public void Cancel() => InstallWhenClosedOn = false;

    /// <summary>Stages and, once ready, applies and restarts: <see cref="PrepareAsync"/> followed by
    /// <see cref="InstallNow"/>.</summary>
    public async Task<JsonObject> ApplyAsync(string manifestJws, CancellationToken ct = default)
    {
        var prepared = await PrepareAsync(manifestJws, ct);
        // Anything other than "ready", including "up_to_date", is passed back unchanged and
        // nothing restarts.
        return prepared["status"]?.GetValue<string>() == "ready" ? InstallNow() : prepared;
    }

    private static JsonObject Answer(string status, string? reason, string? version = null) =>
        new()
        {
            ["status"] = status,
            ["reason"] = reason,
            ["version"] = version,
        };
}
