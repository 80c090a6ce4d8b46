/*
 * Starts the till process. It answers Velopack's hooks, allows one instance through a mutex named
 * after the settings, prepares the data folder and database, wires the host services into the main
 * window and runs the WPF application. A start-over request cancels the updater, marks the data,
 * launches a new process with --restarted and shuts this one down. That new process waits for the
 * mutex instead of giving up.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Braverio.PosHost.Host;
using Velopack;

namespace Braverio.PosHost;

internal static class Program
{
    const string RestartedArg = "--restarted";

    [STAThread]
    static void Main()
    {
        // Velopack first of all: install, update and uninstall hooks are answered
        // here before any POS code runs.
        VelopackApp.Build().Run();

        var restarted = Environment.GetCommandLineArgs().Contains(RestartedArg);
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        var settings = HostSettings.Load(AppContext.BaseDirectory, version);

        using var once = new Mutex(false, settings.Name);
        // An AbandonedMutexException means the previous owner ended without releasing; the wait
        // has still granted ownership, so it counts as owned.
        bool owned;
        try
        {
            // A restarted copy waits up to 30 seconds for the closing instance to let go. A normal
            // start checks once and does not wait.
            owned = once.WaitOne(restarted ? TimeSpan.FromSeconds(30) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException) { owned = true; }

        if (!owned)
        {
            MessageBox.Show("QualeDor is already open.", "QualeDor");
            return;
        }

        var data = settings.DataFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        Directory.CreateDirectory(data);
        // Runs before till.db is opened, so whatever it does to the folder comes before any open
        // handle on the database.
        TillData.SetAsideIfRequested(data, DateTimeOffset.Now);

        using var database = TillDatabase.Open(
            Path.Combine(data, "till.db"), Path.Combine(data, "till.key"));
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var printing = new Printing();
        using var fiscal = new FiscalService();
        var updater = new ReleaseUpdater(AppContext.BaseDirectory, () => DateTimeOffset.UtcNow);
        var api = new HostApi(database, new TillKey(settings.Profile is null
                ? TillKey.DefaultName : $"{TillKey.DefaultName}.{settings.Profile}"),
            new DeviceReport(data), printing, fiscal, updater, version, () =>
            {
                updater.Cancel();
                StartOver(app, data);
            });
        var window = new MainWindow(api, printing,
            new AppFiles(Path.Combine(AppContext.BaseDirectory, "app")), settings, data);
        app.Run(window);
        updater.Closing(); // after the window closes
    }

    // Ask for the till data to be started over, start a fresh copy of the POS and
    // shut this one down.
    static void StartOver(Application app, string data)
    {
        TillData.RequestStartOver(data);
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, RestartedArg) { UseShellExecute = false });
        // BeginInvoke queues the shutdown on the UI dispatcher, so it runs on the UI thread after
        // the current call returns.
        app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
    }
}
