using Braverio.PosHost.Host;

namespace Braverio.PosHost.Tests;

// The jobs whose code was all there: settings, app files, start over and release manifests.
public class SettingsTests
{
    [Fact]
    public void Settings_keep_dev_only_values_only_for_dev_tools()
    {
        var folder = Directory.CreateTempSubdirectory("settings-").FullName;
        var none = HostSettings.Load(folder, "1.2.3");
        Assert.Equal(new HostSettings("http://localhost:5000", false, "1.2.3"), none);
        Assert.Equal(Path.Combine("local", "Braverio", "POS"), none.DataFolder("local"));

        var file = Path.Combine(folder, "pos-host.json");
        File.WriteAllText(file, """{"apiUrl":"https://api.example","devTools":false,"debugPort":9222,"profile":"test-2"}""");
        Assert.Equal(new HostSettings("https://api.example", false, "1.2.3"), HostSettings.Load(folder, "1.2.3"));

        File.WriteAllText(file, """{"devTools":true,"debugPort":9222,"profile":"test-2"}""");
        var dev = HostSettings.Load(folder, "1.2.3");
        Assert.Equal((9222, "QualeDor.test-2"), (dev.DebugPort, dev.Name));
        Assert.Equal(Path.Combine("local", "Braverio", "POS-test-2"), dev.DataFolder("local"));

        File.WriteAllText(file, """{"devTools":true,"profile":"Test 2"}""");
        Assert.Throws<InvalidDataException>(() => HostSettings.Load(folder, "1.2.3"));
    }

    [Fact]
    public void App_files_are_found_only_inside_the_app_folder()
    {
        var root = Directory.CreateTempSubdirectory("files-").FullName;
        var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "app2"));
        foreach (var name in new[] { "app/index.html", "app/a b.png", "app/data.bin", "app2/secret.html", "secret.html" })
            File.WriteAllText(Path.Combine(root, name), "");
        var files = new AppFiles(app);

        Assert.Equal((Path.Combine(app, "index.html"), "text/html; charset=utf-8"), files.Find(""));
        Assert.Equal((Path.Combine(app, "a b.png"), "image/png"), files.Find("a%20b.png?v=2#top"));
        Assert.Equal("application/octet-stream", files.Find("data.bin")?.ContentType);
        Assert.Null(files.Find("../secret.html"));
        Assert.Null(files.Find("../app2/secret.html"));
        Assert.Null(files.Find("missing.js"));
    }

    [Fact]
    public void Start_over_sets_the_old_files_aside_once()
    {
        var folder = Directory.CreateTempSubdirectory("data-").FullName;
        File.WriteAllText(Path.Combine(folder, "till.db"), "db");
        File.WriteAllText(Path.Combine(folder, "till.key"), "key");
        var now = new DateTimeOffset(2026, 12, 13, 10, 15, 0, TimeSpan.Zero);
        Assert.Null(TillData.SetAsideIfRequested(folder, now));
        Assert.True(File.Exists(Path.Combine(folder, "till.db")));

        TillData.RequestStartOver(folder);
        var moved = TillData.SetAsideIfRequested(folder, now);

        Assert.Equal(Path.Combine(folder, "set-aside", "20261213-101500"), moved);
        Assert.Equal(["till.db", "till.key"], Directory.GetFiles(moved!).Select(Path.GetFileName).Order());
        Assert.Equal(["set-aside"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
    }
}
