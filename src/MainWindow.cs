using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Braverio.PosHost.Host;

namespace Braverio.PosHost;

// The cashier window. The screen is served from the app folder next to the exe;
// the app and the C# host talk only through https://pos.braverio.local/host/*.
internal sealed class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Every request under this origin is answered by AnswerAsync; navigation outside it is
    /// cancelled, so the app never loads a page from the network.
    /// </summary>
    const string Origin = "https://pos.braverio.local";
    readonly HostApi _api;
    readonly Printing _printing;
    readonly AppFiles _files;
    readonly HostSettings _settings;
    readonly string _dataFolder;
    readonly WebView2 _view = new();

    public MainWindow(HostApi api, Printing printing, AppFiles files,
        HostSettings settings, string dataFolder)
    {
        _api = api; _printing = printing; _files = files; _settings = settings; _dataFolder = dataFolder;
        Title = "QualeDor";
        WindowState = WindowState.Maximized;
        Content = _view;
        // WebView2 needs a window handle for Printing.Attach, so startup waits for Loaded rather
        // than running in the constructor.
        Loaded += async (_, _) => await StartAsync();
        Closed += (_, _) => Dispose();
    }

    public void Dispose() => _view.Dispose();

    async Task StartAsync()
    {
        // The debug port is added only when the settings give one; without it no remote debugging
        // endpoint is opened.
        var options = new CoreWebView2EnvironmentOptions(
            "--disable-quic"
            + (_settings.DebugPort is { } port ? $" --remote-debugging-port={port}" : ""));
        // Browser state lives under the till's data folder, so starting over with fresh till data
        // also clears it.
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(_dataFolder, "WebView2"), options: options);
        await _view.EnsureCoreWebView2Async(environment);
        _printing.Attach(environment, new WindowInteropHelper(this).Handle);

        var core = _view.CoreWebView2;
        // Menus, dev tools and browser shortcuts follow one switch, so a normal till offers no
        // reload, inspect or back keys.
        core.Settings.AreDefaultContextMenusEnabled = _settings.DevTools;
        core.Settings.AreDevToolsEnabled = _settings.DevTools;
        core.Settings.AreBrowserAcceleratorKeysEnabled = _settings.DevTools;
        core.Settings.IsStatusBarEnabled = false;
        core.NewWindowRequested += (_, e) => e.Handled = true;    // no links that open anywhere
        // The trailing slash keeps a host such as pos.braverio.local.other from passing the prefix
        // test. Without the app, the missing-app message below arrives as a data: URI and must pass.
        core.NavigationStarting += (_, e) =>             // the app never leaves its own origin
            e.Cancel = _files.Exists && !e.Uri.StartsWith($"{Origin}/", StringComparison.OrdinalIgnoreCase);

        // The app's own origin answers from the host. window.open cannot escape it:
        // NewWindowRequested is refused above.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.__BRAVERIO_HOST__ = " + new JsonObject
            {
                ["apiUrl"] = _settings.ApiUrl,
                ["version"] = _settings.Version,
            }.ToJsonString() + ";");

        core.AddWebResourceRequestedFilter($"{Origin}/*",
            CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += async (_, e) =>
        {
            // The handler awaits before it answers; without the deferral WebView2 would take the
            // response as set when the handler first returns.
            var deferral = e.GetDeferral();
            try { e.Response = await AnswerAsync(core.Environment, e.Request); }
            finally { deferral.Dispose(); }
        };

        // Without index.html a plain message is shown and no navigation is made, so the till never
        // opens an empty page.
        if (!_files.Exists) { core.NavigateToString(
            "<h2 style='font-family:sans-serif'>The POS app is missing (app\\index.html). Reinstall QualeDor.</h2>"); return; }
        _view.Source = new Uri($"{Origin}/index.html");
    }

    // /host/<name> is spoken by the C# host; any other path is a file from the app
    // folder.
    async Task<CoreWebView2WebResourceResponse> AnswerAsync(
        CoreWebView2Environment environment, CoreWebView2WebResourceRequest request)
    {
        // Only the path is used; the query string never reaches the host API.
        var path = new Uri(request.Uri).AbsolutePath.TrimStart('/');
        if (path.StartsWith("host/", StringComparison.Ordinal))
        {
            string? body = null;
            // GET requests have no content, so body stays null for them.
            if (request.Content is { } content)
                using (var reader = new StreamReader(content, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
            var answer = await _api.HandleAsync(request.Method, path, body);
            return environment.CreateWebResourceResponse(
                new MemoryStream(Encoding.UTF8.GetBytes(answer.Json)), answer.Status,
                answer.Status == 200 ? "OK" : "Error",
                "Content-Type: application/json\r\nCache-Control: no-store");
        }
        // Find returns null for files missing or outside the app folder, and both get the same
        // 404.
        var file = _files.Find(path);
        return file is null
            ? environment.CreateWebResourceResponse(null, 404, "Not Found", "")
            : environment.CreateWebResourceResponse(File.OpenRead(file.Value.File), 200, "OK",
                $"Content-Type: {file.Value.ContentType}");
    }
}
