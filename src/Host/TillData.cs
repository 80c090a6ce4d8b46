using System.Globalization;
using System.IO;

namespace Braverio.PosHost.Host;

/// <summary>Clearing the till's data so a new database is made on the next launch. The database
/// and its key are not deleted but set aside, so nothing is simply lost to a mis-tap.</summary>
public static class TillData
{
    private const string Marker = "start-over";
    private static readonly string[] Files = ["till.db", "till.db-wal", "till.db-shm", "till.key"];

    /// <summary>Asks for a start over on the next launch. The marker is all it does: the new
    /// database and its key are made when the host next starts.</summary>
    public static void RequestStartOver(string folder) =>
        File.WriteAllText(Path.Combine(folder, Marker), DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));

    /// <summary>Moves the old files aside if a start over was asked for, before the database is
    /// opened. Returns the folder they were moved to, or null when nothing happened.</summary>
    public static string? SetAsideIfRequested(string folder, DateTimeOffset now)
    {
        var marker = Path.Combine(folder, Marker);
        if (!File.Exists(marker))
        {
            return null;
        }

        // Seconds-level stamp: two start overs inside one second would share a folder, and moving
        // a file already there would throw.
        var moved = Path.Combine(folder, "set-aside", now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(moved);
        // Missing files are skipped, so a till that never made a WAL or key still completes the
        // move.
        foreach (var name in Files.Where(name => File.Exists(Path.Combine(folder, name))))
        {
            File.Move(Path.Combine(folder, name), Path.Combine(moved, name));
        }
        // The marker goes last; if a move throws, it stays and the set-aside is tried again on the
        // next launch.
        File.Delete(marker);
        return moved;
    }
}
