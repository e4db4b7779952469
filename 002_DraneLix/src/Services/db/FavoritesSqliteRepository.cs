/*
 * Keeps a list of favorite server addresses in a SQLite table with one row per distinct address.
 * Each method opens its own connection and holds a one-slot semaphore while it runs, so calls on
 * one instance take turns. The constructor builds the connection string and creates the schema
 * synchronously before any other call can run. ToggleAsync combines ExistsAsync with AddAsync or
 * RemoveByAddressAsync.
 */
using Microsoft.Data.Sqlite;
using DraneLix.DTO;

namespace DraneLix.Services.db;

public class FavoritesSqliteRepository
{
    private readonly string _connString;
    /// <summary>
    /// SemaphoreSlim is not reentrant, so a method holding this gate must not call another gated
    /// method, or it will wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FavoritesSqliteRepository(string? dbPath = null)
    {
        var path = dbPath ?? AppPaths.GetDbPath();
        // ReadWriteCreate creates the database file when it does not exist yet.
        _connString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // Blocks until the table exists, so construction throws if the database cannot be opened
        // or set up.
        Initialize().GetAwaiter().GetResult();
    }

    private async Task Initialize()
    {
        await _gate.WaitAsync();
        try
        {
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();

            await using (var cmd = conn.CreateCommand())
            {
                // WAL journal mode is stored in the database file, so later connections use it as
                // well.
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
                await cmd.ExecuteNonQueryAsync();
            }

            await using (var cmd = conn.CreateCommand())
            {
                // The UNIQUE constraint on address is the conflict target that AddAsync's ON
                // CONFLICT clause depends on.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS favorite_servers (
                        id        INTEGER PRIMARY KEY AUTOINCREMENT,
                        address   TEXT    NOT NULL UNIQUE
                    );";
                await cmd.ExecuteNonQueryAsync();
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<FavoriteServer>> GetAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var list = new List<FavoriteServer>();
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            // NOCASE only changes the sort order here, so "b.net" sorts after "A.org". Address
            // matches in the other methods use the column's default case-sensitive comparison.
            cmd.CommandText = "SELECT id, address FROM favorite_servers ORDER BY address COLLATE NOCASE;";

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new FavoriteServer
                {
                    Id      = reader.GetInt64(0),
                    Address = reader.GetString(1)
                });
            }

            return list;
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> ExistsAsync(string address)
    {
        await _gate.WaitAsync();
        try
        {
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM favorite_servers WHERE address=@addr LIMIT 1;";
            cmd.Parameters.AddWithValue("@addr", address);
            var res = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync gives null when no row matches.
            return res != null;
        }
        finally { _gate.Release(); }
    }

    public async Task<long> AddAsync(string address)
    {
        await _gate.WaitAsync();
        try
        {
            await using var conn = new SqliteConnection(_connString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO favorite_servers(address)
                VALUES(@addr)
                ON CONFLICT(address) DO NOTHING
                RETURNING id;";
            cmd.Parameters.AddWithValue("@addr", address);

            var newId = await cmd.ExecuteScalarAsync();
            // A duplicate address makes DO NOTHING skip the insert, so RETURNING yields no row and
            // the method returns 0. Generated ids start at 1, so 0 always means the address was
            // already there.
            return newId is long id ? id : 0;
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
            cmd.CommandText = "DELETE FROM favorite_servers WHERE address=@addr;";
            cmd.Parameters.AddWithValue("@addr", address);
            // Removing an address that is not stored deletes zero rows and does not throw.
            await cmd.ExecuteNonQueryAsync();
        }
        finally { _gate.Release(); }
    }

    public async Task ToggleAsync(string address)
    {
        // The gate is released between the check and the change, so another call can run in
        // between.
        if (await ExistsAsync(address))
            await RemoveByAddressAsync(address);
        else
            await AddAsync(address);
    }
}
