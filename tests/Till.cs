using System.Text.Json.Nodes;
using Braverio.PosHost.Host;
using Velopack;

namespace Braverio.PosHost.Tests;

// A till joined as Program.Main joins it, over a temp folder that serves as both its app and data
// folder, with a till key under a name of its own.
sealed class Till : IDisposable
{
    public readonly string Folder;
    public readonly TillDatabase Database;
    public readonly HostApi Api;
    public readonly TillKey Key = new($"PosHost.Tests.{Guid.NewGuid():N}");
    public int StartOvers;

    public Till(string? folder = null)
    {
        VelopackApp.Build().Run();
        Folder = folder ?? Directory.CreateTempSubdirectory("till-").FullName;
        Database = TillDatabase.Open(Path.Combine(Folder, "till.db"), Path.Combine(Folder, "till.key"));
        Api = new HostApi(Database, Key, new DeviceReport(Folder), new Printing(), new FiscalService(),
            new ReleaseUpdater(Folder, () => DateTimeOffset.UtcNow), "1.2.3", () => StartOvers++);
    }

    public Task<HostAnswer> Send(string method, string path, JsonObject? body = null) =>
        Api.HandleAsync(method, path, body?.ToJsonString());

    /// <summary>The answer's JSON, once it is seen to be a 200.</summary>
    public async Task<JsonNode> Ok(string method, string path, JsonObject? body = null)
    {
        var answer = await Send(method, path, body);
        Assert.True(answer.Status == 200, answer.Json);
        return JsonNode.Parse(answer.Json)!;
    }

    public void Dispose()
    {
        Key.Delete();
        Database.Dispose();
    }
}
