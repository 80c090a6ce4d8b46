using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braverio.PosHost.Host;

/// <summary>An answer to the web app: the HTTP status and its JSON body.</summary>
public sealed record HostAnswer(int Status, string Json);

// Answers the POS web app's requests to https://pos.braverio.local/host/*. Bodies and answers are
// JSON objects named in camelCase.
public sealed class HostApi(TillDatabase database, TillKey tillKey, DeviceReport deviceReport, Printing printing,
    FiscalService fiscal, ReleaseUpdater updater, string version, Action startOver)
{
    // Program hands the fiscal service over, but no request of the web app drives a fiscal device.
    readonly FiscalService _fiscal = fiscal;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Never throws: MainWindow's handler has no catch, so a failure is answered as
    /// {"error": message} with 404, 400 or 500, and a failed print never looks printed.
    /// </summary>
    public async Task<HostAnswer> HandleAsync(string method, string path, string? body)
    {
        try
        {
            var request = string.IsNullOrEmpty(body) ? new JsonObject()
                : JsonNode.Parse(body) as JsonObject ?? throw new ArgumentException("The body is not a JSON object");
            var work = Route(method, path, request);
            return work is null
                ? Error(404, $"No {method} {path} on this host")
                : new(200, (await work).ToJsonString());
        }
        catch (Exception e) when (e is JsonException or ArgumentException or FormatException)
        {
            return Error(400, e.Message);
        }
        catch (Exception e)
        {
            return Error(500, e.Message);
        }
    }

    // Null for a path or method this host does not answer.
    Task<JsonNode>? Route(string method, string path, JsonObject request) => (method, path) switch
    {
        ("GET", "host/device") => Answer(Device()),
        ("GET", "host/printers") => Answer(JsonSerializer.SerializeToNode(Printing.List(), Json)!),
        ("POST", "host/print/raw") => Done(() => Printing.Raw(Field<string>(request, "printer"),
            Convert.FromBase64String(Field<string>(request, "data")),
            request["document"] is null ? "QualeDor" : Field<string>(request, "document"))),
        ("POST", "host/print/html") => Done(printing.HtmlAsync(Field<string>(request, "printer"), Field<string>(request, "html"),
            request["widthMm"] is null ? null : Field<double>(request, "widthMm"),
            request["heightMm"] is null ? null : Field<double>(request, "heightMm"))),
        ("POST", "host/print/image") => Done(printing.ImageAsync(Field<string>(request, "printer"),
            Field<string>(request, "html"), Field<int>(request, "dots"), Field<bool>(request, "cut"))),
        ("POST", "host/db/all") => Answer(database.AllAsync(Field<string>(request, "sql"), Parameters(request))),
        ("POST", "host/db/transaction") => Done(database.TransactionAsync(Statements(request))),
        ("GET", "host/key") => Answer(new JsonObject
        {
            ["exists"] = tillKey.Exists,
            ["storage"] = tillKey.Storage,
            ["publicKey"] = tillKey.PublicKey(),
        }),
        ("POST", "host/key/create") => Answer(new JsonObject
        {
            ["publicKey"] = tillKey.Create(request["allowTpm"] is null || Field<bool>(request, "allowTpm")),
            ["storage"] = tillKey.Storage,
        }),
        ("POST", "host/key/sign") => Answer(new JsonObject { ["signature"] = tillKey.Sign(Field<string>(request, "message")) }),
        ("POST", "host/key/delete") => Done(tillKey.Delete),
        ("POST", "host/update/prepare") => Answer(updater.PrepareAsync(Field<string>(request, "manifest"))),
        ("POST", "host/update/apply") => Answer(updater.ApplyAsync(Field<string>(request, "manifest"))),
        ("POST", "host/update/install") => Answer(updater.InstallNow()),
        ("POST", "host/update/install-when-closed") => Answer(updater.InstallWhenClosed(Field<bool>(request, "on"))),
        ("POST", "host/start-over") => Done(startOver),
        _ => null,
    };

    JsonObject Device()
    {
        var report = deviceReport.Collect();
        report["version"] = version;
        return report;
    }

    static List<(string Sql, JsonArray? Parameters)> Statements(JsonObject request) =>
        (request["statements"] as JsonArray ?? throw new ArgumentException("statements must be an array"))
        .Select(statement => statement as JsonObject ?? throw new ArgumentException("each statement must be an object"))
        .Select(statement => (Field<string>(statement, "sql"), Parameters(statement)))
        .ToList();

    // Optional: an absent list binds no parameters.
    static JsonArray? Parameters(JsonObject request) => request["parameters"] switch
    {
        null => null,
        JsonArray parameters => parameters,
        _ => throw new ArgumentException("parameters must be an array"),
    };

    static T Field<T>(JsonObject request, string name) =>
        request[name] is JsonValue value && value.TryGetValue<T>(out var field)
            ? field
            : throw new ArgumentException($"{name} is missing or of the wrong type");

    static Task<JsonNode> Answer(JsonNode answer) => Task.FromResult(answer);

    static async Task<JsonNode> Answer<T>(Task<T> work) where T : JsonNode => await work;

    static Task<JsonNode> Done(Action work)
    {
        work();
        return Answer(new JsonObject());
    }

    static async Task<JsonNode> Done(Task work)
    {
        await work;
        return new JsonObject();
    }

    static HostAnswer Error(int status, string message) =>
        new(status, new JsonObject { ["error"] = message }.ToJsonString());
}
