/*
 * Gathers a snapshot of the machine as one JSON object: identity, OS, CPU, uptime, folders, data
 * size, WebView2 version, drives, network adapters, and WMI rows for the computer, printers and
 * selected Plug and Play devices. Collect fills the object in a fixed order. The data size,
 * WebView2, disk and network reads go through Section, and the three WMI queries go through Wmi.
 * Both turn their listed exception types into an error entry instead of throwing.
 */
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Braverio.PosHost.Host;

// What the till reports about the machine it runs on. Windows 11 kept Windows 10's
// product name in HKLM\...\Windows NT\CurrentVersion, so the build number decides:
// 22000 and up is Windows 11.
public sealed partial class DeviceReport(string dataFolder)
{
    /// <summary>
    /// Drive, adapter and WMI lists are each cut to their first 40 entries.
    /// </summary>
    const int MaxItems = 40;

    // Any probe that fails (a drive caught mid-unmount, WMI disabled, an interface
    // that vanished between the list and the read) answers an error entry instead of
    // failing the whole report: a report that is missing one section is still useful.
    public JsonObject Collect()
    {
        var report = new JsonObject
        {
            ["machineName"] = Environment.MachineName,
            ["windowsUser"] = Environment.UserName,
            ["os"] = OsName(),
        };
        report["architecture"] = RuntimeInformation.OSArchitecture.ToString();
        // A missing key or value leaves cpu null.
        report["cpu"] = (Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString", null) as string)?.Trim();
        report["cpuCores"] = Environment.ProcessorCount;
        // TickCount64 counts milliseconds since boot, so 90,000,000 ms becomes 25.0 hours.
        report["uptimeHours"] = Math.Round(Environment.TickCount64 / 3_600_000.0, 1);
        report["timeZone"] = TimeZoneInfo.Local.Id;
        report["installFolder"] = AppContext.BaseDirectory;
        report["dataFolder"] = dataFolder;
        // Sums every file under the data folder, subfolders included; 5,242,880 bytes gives 5.0. A
        // missing folder throws DirectoryNotFoundException, which is an IOException, so the result
        // is an error entry.
        report["dataSizeMb"] = Section(() => Math.Round(
            new DirectoryInfo(dataFolder).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.Length) / 1_048_576.0, 1));
        report["webView2"] = Section(() => Microsoft.Web.WebView2.Core.CoreWebView2Environment
            .GetAvailableBrowserVersionString());
        report["disks"] = Section(Disks);
        report["network"] = Section(Network);

        // With single set, computer holds the first row as an object, or null when the query
        // returns no row.
        Wmi(report, "computer",
            "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem",
            o => new JsonObject
            {
                ["manufacturer"] = Text(o["Manufacturer"]),
                ["model"] = Text(o["Model"]),
                ["ramMb"] = o["TotalPhysicalMemory"] is ulong ram ? (long)(ram / 1_048_576) : null,
            }, single: true);
        Wmi(report, "printers",
            "SELECT Name, DriverName, PortName, Default, WorkOffline, PrinterStatus FROM Win32_Printer",
            o => new JsonObject
            {
                ["name"] = Text(o["Name"]),
                ["driver"] = Text(o["DriverName"]),
                ["port"] = Text(o["PortName"]),
                ["default"] = o["Default"] as bool? ?? false,
                ["offline"] = o["WorkOffline"] as bool? ?? false,
                ["status"] = o["PrinterStatus"] is ushort status ? PrinterStatus(status) : null,
            });
        Wmi(report, "devices",
            "SELECT Name, PNPClass, Manufacturer, Status, DeviceID FROM Win32_PnPEntity WHERE " +
            "PNPClass = 'Keyboard' OR PNPClass = 'Ports' OR PNPClass = 'POSDevice' OR PNPClass = 'Image'",
            o => new JsonObject
            {
                ["name"] = Text(o["Name"]),
                ["class"] = Text(o["PNPClass"]),
                ["manufacturer"] = Text(o["Manufacturer"]),
                ["status"] = Text(o["Status"]),
                ["usbId"] = Text(o["DeviceID"]) is { } id ? UsbId().Match(id) is { Success: true } m ? m.Value : null : null,
            });
        return report;
    }

    static string OsName()
    {
        const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // Without the registry value the product name falls back to Windows, and the build falls
        // back to the runtime's OS version.
        var productName = Microsoft.Win32.Registry.GetValue(key, "ProductName", null) as string ?? "Windows";
        var build = Microsoft.Win32.Registry.GetValue(key, "CurrentBuildNumber", null) as string
            ?? Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture);
        // Build 22631 parses to 22631 ≥ 22000, so Windows 10 Pro becomes Windows 11 Pro. An
        // unparsable build leaves the name unchanged.
        if (int.TryParse(build, out var number) && number >= 22000)
            productName = productName.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        var version = Microsoft.Win32.Registry.GetValue(key, "DisplayVersion", null) as string;
        // UBR is read as a DWORD, giving for example Windows 11 Pro 23H2 (build 22631.3155).
        // Without it the revision part is omitted.
        var revision = Microsoft.Win32.Registry.GetValue(key, "UBR", null) is int ubr ? $".{ubr}" : string.Empty;
        return $"{productName}{(version is null ? string.Empty : " " + version)} (build {build}{revision})";
    }

    // The drive that holds the program is often a different one from the drive that
    // holds the data; a support call for a full or slow disk needs both facts at
    // once. Fixed and removable drives that are ready are listed.
    static JsonArray Disks()
    {
        var disks = new JsonArray();
        // IsReady is tested first, so drives with no media are skipped before their label, format
        // or size are read.
        foreach (var drive in DriveInfo.GetDrives()
                     .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable).Take(MaxItems))
            disks.Add(new JsonObject
            {
                ["drive"] = drive.Name,
                ["label"] = drive.VolumeLabel,
                ["type"] = drive.DriveType.ToString(),
                ["format"] = drive.DriveFormat,
                ["totalGb"] = Math.Round((double)drive.TotalSize / 1_073_741_824, 1),
                ["freeGb"] = Math.Round((double)drive.AvailableFreeSpace / 1_073_741_824, 1),
                ["holdsApp"] = AppContext.BaseDirectory.StartsWith(drive.Name, StringComparison.OrdinalIgnoreCase),
            });
        return disks;
    }

    static JsonArray Network()
    {
        var interfaces = new JsonArray();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                     .Take(MaxItems))
            interfaces.Add(new JsonObject
            {
                ["name"] = adapter.Name,
                ["type"] = adapter.NetworkInterfaceType.ToString(),
                ["speedMbps"] = adapter.Speed > 0 ? adapter.Speed / 1_000_000 : null,
                ["ipv4"] = new JsonArray([.. adapter.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => (JsonNode)a.Address.ToString())]),
                ["gateway"] = adapter.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address.ToString()).FirstOrDefault(),
            });
        return interfaces;
    }

    // A query that fails leaves its message under "<name>Error" instead.
    static void Wmi(JsonObject report, string name, string query,
        Func<ManagementBaseObject, JsonObject> map, bool single = false)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var found = searcher.Get();
            // Take runs before Select, so map sees at most 40 rows. ToList reads them while the
            // collection is still undisposed.
            var rows = found.Cast<ManagementBaseObject>().Take(MaxItems).Select(map).ToList();
            report[name] = single ? rows.FirstOrDefault() : new JsonArray([.. rows]);
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            // The error goes under a separate key such as printersError, and the section's own key
            // is not set.
            report[name + "Error"] = e.Message;
        }
    }

    /// <summary>
    /// Exception types other than the four listed still propagate and fail the whole Collect call.
    /// </summary>
    static JsonNode? Section(Func<JsonNode?> read)
    {
        try { return read(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or NetworkInformationException
            or Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { return new JsonObject { ["error"] = e.Message }; }
    }

    /// <summary>
    /// Empty or whitespace-only values become null instead of an empty string.
    /// </summary>
    static string? Text(object? value) =>
        value?.ToString()?.Trim() is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Codes outside the mapped ones are shown as their number, so 9 gives "9".
    /// </summary>
    static string PrinterStatus(ushort status) => status switch
    {
        3 => "idle", 4 => "printing", 5 => "warming up", 6 => "stopped", 7 => "offline",
        1 or 2 => "unknown", _ => status.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// IgnoreCase matches lowercase IDs such as vid_04b8&amp;pid_0202 too.
    /// </summary>
    [GeneratedRegex(@"VID_[0-9A-F]{4}&PID_[0-9A-F]{4}", RegexOptions.IgnoreCase)]
    private static partial Regex UsbId();
}
