/*
 * Keeps settings as key/value text rows in an SQLite table. The constructor builds the connection
 * string and blocks until the table exists. Initialize, GetAllAsync and SetBatchAsync each wait on
 * the same semaphore and open their own connection, so one instance runs these calls one at a
 * time.
 */
using Microsoft.Data.Sqlite;

namespace DraneLix.Services.db;

/// <summary>
/// Settings as key/value text rows, in the same database file as the favourites.
/// </summary>
public class SettingsRepository
{
    private readonly string _connString;
    /// <summary>
    /// One permit: calls on the same instance wait for each other. Separate instances do not share
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SettingsRepository(string? dbPath = null)
    {
        // A null dbPath falls back to the path from AppPaths.GetDbPath.
        var path = dbPath ?? AppPaths.GetDbPath();
        _connString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // Blocks until the table exists, so reads and writes after construction find it.
        Initialize().GetAwaiter().GetResult();
    }

    private async Task Initialize()
    {
        await _gate.WaitAsync();
        try
        {
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS settings (
                    key   TEXT PRIMARY KEY,
                    value TEXT NOT NULL
                );";
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An empty result means nothing was ever saved.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var dict = new Dictionary<string, string>();
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT key, value FROM settings;";

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                dict[reader.GetString(0)] = reader.GetString(1);

            return dict;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Inserts or replaces every given key in one transaction. A null value is stored as "".
    /// </summary>
    public async Task SetBatchAsync(IReadOnlyDictionary<string, string> values)
    {
        await _gate.WaitAsync();
        try
        {
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();
            // If any row fails, the transaction is disposed without a commit, so none of the batch
            // is kept.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // This is an upsert. For example, saving {"Theme": "Dark"} over a stored "Light"
            // leaves one row holding "Dark".
            cmd.CommandText = @"
                INSERT INTO settings(key, value)
                VALUES(@key, @value)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
            // The parameters are created once and only their values change for each row.
            var keyParam = cmd.Parameters.Add("@key", SqliteType.Text);
            var valueParam = cmd.Parameters.Add("@value", SqliteType.Text);

            foreach (var (key, value) in values)
            {
                keyParam.Value = key;
                // The NOT NULL column would reject a null value, so it is stored as "".
                valueParam.Value = value ?? string.Empty;
                await cmd.ExecuteNonQueryAsync();
            }

            // An empty dictionary commits an empty transaction and changes nothing.
            await tx.CommitAsync();
        }
        finally { _gate.Release(); }
    }
}
