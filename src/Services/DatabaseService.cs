/*
 * Keeps a history of cleaning runs in a local SQLite table. The constructor chooses a file
 * database, or a shared in-memory one if that setup fails, and creates the CleanHistory table
 * before any other call. After that, inserts, history reads and lifetime totals each run against
 * that table. Every method swallows its errors: a failed insert drops the record, and failed reads
 * return an empty list or (0, 0).
 */
namespace iCleaner.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using iCleaner.Models;

/// <summary>
/// Serviço de banco de dados local SQLite gerencia em tempo real o histórico de limpezas realizadas
/// salvando todos os resultados em C:/Users/AppData/Local/iCleaner/icleaner.db
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// Every method opens and disposes its own connection from this string; only the in-memory
    /// fallback holds one more connection, which keeps its database alive between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Null when the file database is used. In memory mode it stays open because SQLite discards a
    /// shared in-memory database once its last connection closes.
    /// </summary>
    private readonly SqliteConnection? _memoryKeeper;

    public DatabaseService()
    {
        try
        {
            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iCleaner");
            Directory.CreateDirectory(appDataDir);
            var dbPath = Path.Combine(appDataDir, "icleaner.db");
            _connectionString = $"Data Source={dbPath}";

            // InitializeDatabase catches its own errors, so a failure to create the table does not
            // trigger the in-memory fallback. Only failures in building the folder or path do.
            InitializeDatabase();
        }
        catch
        {
            // If setting up the folder or path fails, the service falls back to a shared
            // in-memory database for this session, so construction never throws.
            _connectionString = "Data Source=icleaner_history;Mode=Memory;Cache=Shared";
            try
            {
                _memoryKeeper = new SqliteConnection(_connectionString);
                _memoryKeeper.Open();
                InitializeDatabase();
            }
            catch { }
        }
    }

    private void InitializeDatabase()
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            // IF NOT EXISTS keeps the rows already in the file each time the service is
            // constructed. AUTOINCREMENT ids rise in insert order, which is what GetHistoryAsync
            // sorts by.
            command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS CleanHistory (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Timestamp TEXT NOT NULL,
                        BytesFreed INTEGER NOT NULL,
                        ItemsCount INTEGER NOT NULL,
                        DurationSeconds REAL NOT NULL,
                        DetailsSummary TEXT NOT NULL
                    );
                ";
            command.ExecuteNonQuery();
        }
        catch { }
    }

    public async Task InsertHistoryAsync(CleanHistoryRecord record)
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = @"
                    INSERT INTO CleanHistory (Timestamp, BytesFreed, ItemsCount, DurationSeconds, DetailsSummary)
                    VALUES (@ts, @bytes, @items, @duration, @details);
                ";
            // The "o" round-trip format stores the time as ISO 8601 text in the TEXT column, which
            // DateTime.TryParse in GetHistoryAsync reads back.
            command.Parameters.AddWithValue("@ts", record.Timestamp.ToString("o"));
            command.Parameters.AddWithValue("@bytes", record.BytesFreed);
            command.Parameters.AddWithValue("@items", record.ItemsCount);
            command.Parameters.AddWithValue("@duration", record.DurationSeconds);
            command.Parameters.AddWithValue("@details", record.DetailsSummary);
            await command.ExecuteNonQueryAsync();
        }
        catch { }
    }

    public async Task<List<CleanHistoryRecord>> GetHistoryAsync(int limit = 50)
    {
        var list = new List<CleanHistoryRecord>();
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Sorting by Id descending returns the newest runs first. With the default limit of
            // 50, the result is the 50 most recent runs.
            command.CommandText = @"
                    SELECT Id, Timestamp, BytesFreed, ItemsCount, DurationSeconds, DetailsSummary
                    FROM CleanHistory
                    ORDER BY Id DESC
                    LIMIT @limit;
                ";
            command.Parameters.AddWithValue("@limit", limit);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var dateStr = reader.GetString(1);
                list.Add(new CleanHistoryRecord
                {
                    Id = reader.GetInt32(0),
                    Timestamp = DateTime.TryParse(dateStr, out var dt) ? dt : DateTime.Now,
                    BytesFreed = reader.GetInt64(2),
                    ItemsCount = reader.GetInt32(3),
                    DurationSeconds = reader.GetDouble(4),
                    DetailsSummary = reader.GetString(5)
                });
            }
        }
        catch { }
        return list;
    }

    public async Task<(long TotalFreedBytes, int Sessions)> GetLifetimeStatsAsync()
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // An aggregate query always yields one row. COALESCE turns the SUM of an empty table
            // from NULL into 0, which GetInt64 can read. For example, rows freeing 100 and 250
            // bytes give (350, 2).
            command.CommandText = @"
                    SELECT COALESCE(SUM(BytesFreed), 0), COUNT(Id)
                    FROM CleanHistory;
                ";
            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return (reader.GetInt64(0), reader.GetInt32(1));
            }
        }
        catch { }
        // Reached only when opening, querying or reading fails, since the aggregate otherwise
        // always returns a row.
        return (0, 0);
    }
}
