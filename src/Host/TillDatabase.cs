using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Braverio.PosHost.Host;

/// <summary>The till's SQLite database, which is encrypted at rest: its key is 256 random bits
/// stored under the current user's DPAPI key, so copying the .db file to another machine reads as
/// noise. DPAPI lets the database open unattended.</summary>
public sealed class TillDatabase : IDisposable
{
    private readonly SqliteConnection _connection;

    /// <summary>
    /// Sets up the native SQLite provider once, before any connection in this class is opened.
    /// </summary>
    static TillDatabase() => Batteries_V2.Init();
    /// <summary>
    /// Changing these bytes makes every existing key file fail to unprotect, and with it the
    /// database.
    /// </summary>
    private static readonly byte[] Entropy = "qualedor-database-v1"u8.ToArray();
    private readonly SemaphoreSlim _gate = new(1, 1);

    private TillDatabase(SqliteConnection connection) => _connection = connection;

    /// <summary>Opens (and if need be creates) the encrypted database, with WAL switched on.</summary>
    public static TillDatabase Open(string path, string keyPath)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = Convert.ToHexString(LoadOrCreateKey(keyPath)),
            Pooling = false,
        }.ToString());
        try
        {
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA journal_mode = WAL; SELECT count(*) FROM sqlite_master;";
                // A wrong key fails here, when the schema is first read, not later on the first real
                // query.
                command.ExecuteScalar(); // proves the key reads this file
            }
        }
        catch
        {
            // Releases the file, so it can be set aside or opened again.
            connection.Dispose();
            throw;
        }
        return new TillDatabase(connection);
    }

    /// <summary>Runs one query, mapping each row to a JSON object.</summary>
    public async Task<JsonArray> AllAsync(string sql, JsonArray? parameters)
    {
        // One SqliteConnection is shared; the gate keeps two callers from using it at once.
        await _gate.WaitAsync();
        try
        {
            using var command = Command(sql, parameters);
            using var reader = command.ExecuteReader();
            var rows = new JsonArray();
            while (reader.Read())
            {
                var row = new JsonObject();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // Integers and reals map to JSON numbers, text stays text, and blobs become
                    // base64 strings.
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i) switch
                    {
                        long whole => JsonValue.Create(whole),
                        double real => JsonValue.Create(real),
                        string text => JsonValue.Create(text),
                        byte[] blob => JsonValue.Create(Convert.ToBase64String(blob)),
                        var other => JsonValue.Create(other.ToString()),
                    };
                }
                rows.Add(row);
            }
            return rows;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Runs a list of statements atomically: a sale and its receipt number are one or nothing.</summary>
    public async Task TransactionAsync(IReadOnlyList<(string Sql, JsonArray? Parameters)> statements)
    {
        await _gate.WaitAsync();
        try
        {
            // If any statement throws, the transaction is disposed without Commit and every
            // statement rolls back.
            using var transaction = _connection.BeginTransaction();
            foreach (var (sql, parameters) in statements)
            {
                using var command = Command(sql, parameters, transaction);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _connection.Dispose();
        _gate.Dispose();
    }

    private SqliteCommand Command(string sql, JsonArray? parameters, SqliteTransaction? transaction = null)
    {
        var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = NumberPlaceholders(sql);
        foreach (var (node, index) in (parameters ?? [])
            .Select((node, index) => (node, index)))
        {
            // Names "?1", "?2" … match the numbers NumberPlaceholders writes, so the first array
            // element binds to the first ?.
            command.Parameters.AddWithValue($"?{index + 1}", node switch
            {
                null => DBNull.Value,
                JsonValue value when value.GetValueKind() == System.Text.Json.JsonValueKind.String => value.GetValue<string>(),
                JsonValue value when value.TryGetValue<long>(out var whole) => whole,
                JsonValue value => value.GetValue<double>(),
                var other => throw new ArgumentException($"Unsupported SQL parameter: {other.ToJsonString()}"),
            });
        }
        return command;
    }

    /// <summary>SQLite's positional placeholder: ? with no number, numbered by where it stands.
    /// A ? inside a quoted string or identifier is not taken for a placeholder.</summary>
    internal static string NumberPlaceholders(string sql)
    {
        var result = new StringBuilder(sql.Length + 8);
        var count = 0;
        char? quote = null;
        foreach (var c in sql)
        {
            // Both quote kinds open a span; only the same character closes it. A doubled quote
            // closes then reopens it, so its contents stay quoted. Example: "SELECT '?' , ?"
            // becomes "SELECT '?' , ?1".
            if (quote is null && c is '"' or '\'')
            {
                quote = c;
            }
            else if (c == quote)
            {
                quote = null;
            }
            if (c == '?' && quote is null)
            {
                result.Append('?').Append(++count);
            }
            else
            {
                result.Append(c);
            }
        }
        return result.ToString();
    }

    /// <summary>The database's key, sealed with DPAPI for the current user and a fixed entropy,
    /// and made afresh when there is none yet.</summary>
    private static byte[] LoadOrCreateKey(string keyPath)
    {
        if (File.Exists(keyPath))
        {
            // Throws when the file was sealed by another Windows user or machine; the database
            // cannot open without it.
            return ProtectedData.Unprotect(File.ReadAllBytes(keyPath), Entropy, DataProtectionScope.CurrentUser);
        }
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        File.WriteAllBytes(keyPath, ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
        return key;
    }
}
