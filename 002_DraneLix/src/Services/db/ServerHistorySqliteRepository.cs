/*
 * Records each server address connected to, with its last connection time and a connection count,
 * in one SQLite table. Every public method takes the same one-slot semaphore, opens its own
 * connection, runs one statement and releases the semaphore, so calls on one instance never
 * overlap. The constructor creates the table synchronously before any method can run.
 */
using Microsoft.Data.Sqlite;
using DraneLix.DTO;

namespace DraneLix.Services.db;

/// <summary>
/// Joined servers, one row per address, in the same database file as the favourites.
/// </summary>
public class ServerHistorySqliteRepository
{
    private readonly string _connString;
    /// <summary>
    /// One slot allows one operation of this instance at a time; other instances that use the same
    /// file are not held back by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ServerHistorySqliteRepository(string? dbPath = null)
    {
        var path = dbPath ?? AppPaths.GetDbPath();
        _connString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // Blocks the constructing thread until the table exists; nothing else can hold the
        // semaphore yet, so this wait cannot stall on another call.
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
            // The UNIQUE constraint on address is what the ON CONFLICT clause in AddOrUpdateAsync
            // relies on; without it, every connect would add a new row.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS server_history (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    address        TEXT    NOT NULL UNIQUE,
                    last_connected TEXT    NOT NULL,
                    connect_count  INTEGER NOT NULL DEFAULT 1
                );";
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Newest connection first; a null limit returns every entry.
    /// </summary>
    public async Task<IReadOnlyList<ServerHistory>> GetAllAsync(int? limit = null)
    {
        await _gate.WaitAsync();
        try
        {
            var list = new List<ServerHistory>();
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            // LIMIT -1 means no limit in SQLite.
            cmd.CommandText = @"
                SELECT id, address, last_connected, connect_count
                FROM server_history
                ORDER BY last_connected DESC
                LIMIT @limit;";
            // A limit of 10 returns the ten newest rows, while null is sent as -1 and returns them
            // all.
            cmd.Parameters.AddWithValue("@limit", limit ?? -1);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new ServerHistory
                {
                    Id            = reader.GetInt64(0),
                    Address       = reader.GetString(1),
                    LastConnected = reader.GetDateTime(2),
                    ConnectCount  = reader.GetInt32(3)
                });
            }

            return list;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A new address is stored with a count of 1; a known one gets the current time and one more
    /// connection.
    /// </summary>
    public async Task AddOrUpdateAsync(string address)
    {
        await _gate.WaitAsync();
        try
        {
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            // Worked case: the first connect to an address inserts a row with count 1; a second
            // hits the unique conflict, replaces last_connected with the new @now value and raises
            // the count to 2.
            cmd.CommandText = @"
                INSERT INTO server_history(address, last_connected, connect_count)
                VALUES(@addr, @now, 1)
                ON CONFLICT(address) DO UPDATE SET
                    last_connected = excluded.last_connected,
                    connect_count  = connect_count + 1;";
            cmd.Parameters.AddWithValue("@addr", address);
            // Stored in UTC as text; Microsoft.Data.Sqlite writes a DateTime in ISO 8601 form,
            // which is why ORDER BY on this text column sorts by time.
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _gate.Release(); }
    }

    public async Task RemoveByAddressAsync(string address)
    {
        await _gate.WaitAsync();
        try
        {
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // An address that is not in the table deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM server_history WHERE address=@addr;";
            cmd.Parameters.AddWithValue("@addr", address);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _gate.Release(); }
    }
}
