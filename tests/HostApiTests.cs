using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Braverio.PosHost.Tests;

public class HostApiTests
{
    [Fact]
    public async Task Database_keeps_each_value_type_encrypted_and_across_a_restart()
    {
        var folder = Directory.CreateTempSubdirectory("till-").FullName;
        using (var till = new Till(folder))
        {
            await till.Ok("POST", "host/db/transaction", new JsonObject
            {
                ["statements"] = new JsonArray(
                    new JsonObject { ["sql"] = "CREATE TABLE sale (id INTEGER, total REAL, note TEXT, photo BLOB, gone TEXT)" },
                    new JsonObject
                    {
                        ["sql"] = "INSERT INTO sale VALUES (?, ?, ?, X'00FF', ?)",
                        ["parameters"] = new JsonArray(7, 12.5, "espresso doppio", null),
                    }),
            });
        }
        using (var reopened = new Till(folder))
        {
            var rows = await reopened.Ok("POST", "host/db/all", new JsonObject
            {
                ["sql"] = "SELECT * FROM sale WHERE note = ?", ["parameters"] = new JsonArray("espresso doppio"),
            });
            Assert.Equal("""[{"id":7,"total":12.5,"note":"espresso doppio","photo":"AP8=","gone":null}]""", rows.ToJsonString());
        }
        foreach (var file in Directory.GetFiles(folder, "till.db*"))
            Assert.DoesNotContain("espresso doppio", Encoding.Latin1.GetString(File.ReadAllBytes(file)));
    }

    [Fact]
    public async Task Transaction_that_fails_leaves_nothing()
    {
        using var till = new Till();
        await till.Ok("POST", "host/db/transaction", new JsonObject
        {
            ["statements"] = new JsonArray(new JsonObject { ["sql"] = "CREATE TABLE receipt (number INTEGER UNIQUE)" }),
        });
        var failed = await till.Send("POST", "host/db/transaction", new JsonObject
        {
            ["statements"] = new JsonArray(
                new JsonObject { ["sql"] = "INSERT INTO receipt VALUES (1)" },
                new JsonObject { ["sql"] = "INSERT INTO receipt VALUES (1)" }),
        });
        Assert.Equal(500, failed.Status);
        Assert.Equal("[]", (await till.Ok("POST", "host/db/all", new JsonObject { ["sql"] = "SELECT * FROM receipt" })).ToJsonString());
    }

    [Fact]
    public async Task Till_key_is_created_signs_and_is_deleted()
    {
        using var till = new Till();
        var created = await till.Ok("POST", "host/key/create", new JsonObject());
        Assert.Equal("software", created["storage"]!.GetValue<string>());

        var signature = await till.Ok("POST", "host/key/sign", new JsonObject { ["message"] = "receipt 42" });
        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(created["publicKey"]!.GetValue<string>()), out _);
        Assert.True(publicKey.VerifyData("receipt 42"u8, Convert.FromBase64String(signature["signature"]!.GetValue<string>()),
            HashAlgorithmName.SHA256));

        await till.Ok("POST", "host/key/delete");
        Assert.Equal("""{"exists":false,"storage":null,"publicKey":null}""", (await till.Ok("GET", "host/key")).ToJsonString());
    }

    [Fact]
    public async Task Raw_print_reaches_a_network_printer_byte_for_byte()
    {
        using var till = new Till();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        });
        var data = RandomNumberGenerator.GetBytes(200_000);

        await till.Ok("POST", "host/print/raw", new JsonObject
        {
            ["printer"] = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", ["data"] = Convert.ToBase64String(data),
        });

        Assert.Equal(data, await received);
        listener.Stop();
    }

    [Fact]
    public async Task Raw_print_to_a_printer_that_is_not_there_answers_an_error()
    {
        using var till = new Till();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var printer = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var answer = await till.Send("POST", "host/print/raw", new JsonObject { ["printer"] = printer, ["data"] = "G0A=" });

        Assert.Equal(500, answer.Status);
        Assert.Contains(printer, JsonNode.Parse(answer.Json)!["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task Update_is_refused_without_release_keys_and_on_a_copy_not_installed()
    {
        using var till = new Till();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = new JsonObject { ["manifest"] = Manifests.Sign(key, Manifests.Claims(DateTimeOffset.UtcNow.AddHours(1))) };

        var noKeys = await till.Ok("POST", "host/update/prepare", manifest.DeepClone().AsObject());
        Assert.Equal("refused", noKeys["status"]!.GetValue<string>());
        Assert.Contains("release keys", noKeys["reason"]!.GetValue<string>());

        File.WriteAllText(Path.Combine(till.Folder, "release-keys.json"), Manifests.Keys(key).ToJsonString());
        var notInstalled = await till.Ok("POST", "host/update/apply", manifest);
        Assert.Equal("refused", notInstalled["status"]!.GetValue<string>());
        Assert.Contains("not installed", notInstalled["reason"]!.GetValue<string>());
        Assert.Equal("nothing_ready", (await till.Ok("POST", "host/update/install"))["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task Start_over_calls_its_action()
    {
        using var till = new Till();
        await till.Ok("POST", "host/start-over");
        Assert.Equal(1, till.StartOvers);
    }

    [Fact]
    public async Task Failures_are_answered_as_errors()
    {
        using var till = new Till();
        Assert.Equal(404, (await till.Send("GET", "host/start-over")).Status);
        Assert.Equal(400, (await till.Api.HandleAsync("POST", "host/key/sign", "{not json")).Status);
        Assert.Equal(400, (await till.Send("POST", "host/key/sign", new JsonObject())).Status);
        Assert.Equal(400, (await till.Send("POST", "host/print/raw", new JsonObject { ["printer"] = "127.0.0.1", ["data"] = "" })).Status);
        var noKey = await till.Send("POST", "host/key/sign", new JsonObject { ["message"] = "receipt 42" });
        Assert.Equal(500, noKey.Status);
        Assert.Contains("no key", JsonNode.Parse(noKey.Json)!["error"]!.GetValue<string>());
    }
}
