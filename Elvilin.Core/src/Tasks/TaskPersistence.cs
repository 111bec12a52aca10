/*
 * Stores download task records in a local SQLite database and reads them back. The constructor
 * only fixes the database location. Schema creation and upgrades happen lazily on the first save,
 * load or delete: EnsureInit calls InitializeAsync, which runs under a semaphore until one run
 * succeeds. Each public method opens its own short-lived connection from the shared connection
 * string. Saving writes a task row and replaces its file rows in one transaction. Loading groups
 * all file rows by info hash before attaching them to tasks, and deleting relies on the
 * foreign-key cascade to remove file rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Elvilin.Core.Tasks;

public sealed class TaskPersistence
{
    /// <summary>
    /// Built once in the constructor and used by every method to open a fresh connection, so no
    /// connection is held between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Becomes true only after every pending migration has committed. A failed migration leaves it
    /// false, so the next call through EnsureInit retries from the stored user_version.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Single-slot gate, so only one caller runs the migration loop at a time.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);

    public TaskPersistence(string? dbPath = null)
    {
        var path = dbPath ?? DefaultDbPath();
        // Creates the containing folder, which does nothing when it already exists, because SQLite
        // creates the database file but not missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // ReadWriteCreate creates the file when it is absent, so first use yields an empty
        // database that InitializeAsync then migrates.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    public static string DefaultDbPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // With no path given, the database sits under the per-user local application data folder,
        // in Elvilin/tasks.db.
        return Path.Combine(home, "Elvilin", "tasks.db");
    }

    // Schema migrations: 每条迁移**只允许新增**（ADD COLUMN 或新建表），
    // 不能修改或删除旧列。永远把迁移数组加长而非编辑已发布过的条目。
    private static readonly string[] Migrations = new[]
    {
        // v1: initial schema
        @"CREATE TABLE IF NOT EXISTS tasks (
    info_hash          TEXT PRIMARY KEY,
    name               TEXT NOT NULL DEFAULT '',
    magnet_uri         TEXT,
    added_date         INTEGER NOT NULL DEFAULT 0,
    status             TEXT NOT NULL DEFAULT 'paused',
    total_size         INTEGER NOT NULL DEFAULT 0,
    progress           REAL NOT NULL DEFAULT 0,
    category           TEXT NOT NULL DEFAULT '',
    notes              TEXT NOT NULL DEFAULT '',
    download_url       TEXT,
    download_type      TEXT NOT NULL DEFAULT 'torrent',
    owner_user_id      TEXT,
    local_save_path    TEXT,
    accelerate_enabled INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS task_files (
    info_hash TEXT NOT NULL,
    idx       INTEGER NOT NULL,
    path      TEXT NOT NULL,
    length    INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (info_hash, idx),
    FOREIGN KEY (info_hash) REFERENCES tasks(info_hash) ON DELETE CASCADE
);",
        // v2: currency columns (P2P 积分)
        @"ALTER TABLE tasks ADD COLUMN currency_earned REAL NOT NULL DEFAULT 0;
ALTER TABLE tasks ADD COLUMN currency_spent REAL NOT NULL DEFAULT 0;
ALTER TABLE tasks ADD COLUMN currency_earned_confirmed REAL NOT NULL DEFAULT 0;
ALTER TABLE tasks ADD COLUMN currency_spent_confirmed REAL NOT NULL DEFAULT 0;",
        // v3: local .torrent file path
        "ALTER TABLE tasks ADD COLUMN local_torrent_path TEXT;",
        // v4: upload mode
        "ALTER TABLE tasks ADD COLUMN upload_mode TEXT NOT NULL DEFAULT 'paid';",
    };

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The flag is only set after every migration commits. Concurrent first calls wait for
        // each other here, and a later one finds the schema already migrated.
        if (_initialized) return;
        await _initGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A caller that waited while another finished the migration returns here without
            // touching the database.
            if (_initialized) return;
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // WAL journal mode is stored in the database file, so setting it here carries over to
            // the connections the other methods open.
            await ExecAsync(conn, "PRAGMA journal_mode=WAL;", ct).ConfigureAwait(false);
            // In SQLite, foreign_keys is a per-connection setting that is off by default, so this
            // affects only this connection. DeleteAsync sets it again on its own connection.
            await ExecAsync(conn, "PRAGMA foreign_keys=ON;", ct).ConfigureAwait(false);

            // user_version counts how many entries of Migrations have been applied; a new file
            // reports 0.
            var dbVersion = await ScalarLongAsync(conn, "PRAGMA user_version;", ct).ConfigureAwait(false);
            var toApply = (int)dbVersion;

            // Example: a database at version 2 runs Migrations[2] and Migrations[3] and ends at
            // version 4, while a new file runs all four from index 0. A version at or above the
            // array length runs nothing.
            while (toApply < Migrations.Length)
            {
                var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
                try
                {
                    // An entry may hold several statements, as v1 and v2 do, and they all run in
                    // this one command.
                    await ExecAsync(conn, Migrations[toApply], ct, tx).ConfigureAwait(false);
                    // The version bump shares the migration's transaction, so the schema change
                    // and the version number commit together or not at all.
                    await ExecAsync(conn, $"PRAGMA user_version = {toApply + 1};", ct, tx).ConfigureAwait(false);
                    await tx.CommitAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    // Disposing an uncommitted transaction rolls it back. A throwing migration
                    // therefore undoes its partial statements, and the exception leaves
                    // InitializeAsync with _initialized still false.
                    await tx.DisposeAsync();
                }
                toApply++;
            }

            _initialized = true;
        }
        finally
        {
            // Released in finally so that a failed or cancelled run doesn't block later callers.
            _initGate.Release();
        }
    }

    /// <summary>
    /// Writes one task and its full file list as a unit. Saving the same InfoHash again overwrites
    /// the stored values instead of adding a row.
    /// </summary>
    public async Task SaveTaskAsync(TorrentTaskRecord task, CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // On an info_hash clash the upsert updates the row in place, so it is never deleted
            // and the cascade never fires; every listed column is overwritten, added_date
            // included. Adding a column means changing the column, VALUES and SET lists, the
            // parameters below and LoadAllAsync, along with a new migration.
            cmd.CommandText = @"INSERT INTO tasks (info_hash, name, magnet_uri, added_date, status, total_size, progress,
                   category, notes, download_url, local_torrent_path, download_type, owner_user_id,
                   local_save_path, accelerate_enabled,
                   upload_mode,
                   currency_earned, currency_spent, currency_earned_confirmed, currency_spent_confirmed)
VALUES ($h, $n, $m, $d, $s, $sz, $p, $c, $nt, $du, $ltp, $dt, $o, $lp, $ae, $um, $ce, $cs, $cec, $csc)
ON CONFLICT(info_hash) DO UPDATE SET
    name=excluded.name,
    magnet_uri=excluded.magnet_uri,
    added_date=excluded.added_date,
    status=excluded.status,
    total_size=excluded.total_size,
    progress=excluded.progress,
    category=excluded.category,
    notes=excluded.notes,
    download_url=excluded.download_url,
    local_torrent_path=excluded.local_torrent_path,
    download_type=excluded.download_type,
    owner_user_id=excluded.owner_user_id,
    local_save_path=excluded.local_save_path,
    accelerate_enabled=excluded.accelerate_enabled,
    upload_mode=excluded.upload_mode,
    currency_earned=excluded.currency_earned,
    currency_spent=excluded.currency_spent,
    currency_earned_confirmed=excluded.currency_earned_confirmed,
    currency_spent_confirmed=excluded.currency_spent_confirmed;";
            cmd.Parameters.AddWithValue("$h", task.InfoHash);
            cmd.Parameters.AddWithValue("$n", task.Name);
            // Null properties go in as DBNull.Value so the column holds SQL NULL, which
            // LoadAllAsync turns back into null via IsDBNull.
            cmd.Parameters.AddWithValue("$m", (object?)task.MagnetUri ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$d", task.AddedDate);
            cmd.Parameters.AddWithValue("$s", task.Status);
            cmd.Parameters.AddWithValue("$sz", task.TotalSize);
            cmd.Parameters.AddWithValue("$p", task.Progress);
            cmd.Parameters.AddWithValue("$c", task.Category);
            cmd.Parameters.AddWithValue("$nt", task.Notes);
            cmd.Parameters.AddWithValue("$du", (object?)task.DownloadUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ltp", (object?)task.LocalTorrentPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dt", task.DownloadTypeValue);
            cmd.Parameters.AddWithValue("$o", (object?)task.OwnerUserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$lp", (object?)task.LocalSavePath ?? DBNull.Value);
            // Stored as integer 1 or 0, and LoadAllAsync reads any nonzero value as true.
            cmd.Parameters.AddWithValue("$ae", task.AccelerateEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$um", task.UploadModeValue);
            cmd.Parameters.AddWithValue("$ce", task.CurrencyEarned);
            cmd.Parameters.AddWithValue("$cs", task.CurrencySpent);
            cmd.Parameters.AddWithValue("$cec", task.CurrencyEarnedConfirmed);
            cmd.Parameters.AddWithValue("$csc", task.CurrencySpentConfirmed);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // The file list is replaced wholesale: old rows for this hash are removed before the
            // current ones go in, so files dropped from task.Files disappear too.
            var delCmd = conn.CreateCommand();
            delCmd.Transaction = tx;
            delCmd.CommandText = "DELETE FROM task_files WHERE info_hash = $h;";
            delCmd.Parameters.AddWithValue("$h", task.InfoHash);
            await delCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // With an empty Files list, the task ends up with no file rows.
            if (task.Files.Count > 0)
            {
                // One command with typed parameters is reused, and only its values change per
                // file. Two files with the same Idx break the (info_hash, idx) key, so the insert
                // throws and the whole save, task row included, rolls back.
                var insFile = conn.CreateCommand();
                insFile.Transaction = tx;
                insFile.CommandText = "INSERT INTO task_files (info_hash, idx, path, length) VALUES ($h, $i, $p, $l);";
                var pH = insFile.Parameters.Add("$h", SqliteType.Text);
                var pI = insFile.Parameters.Add("$i", SqliteType.Integer);
                var pP = insFile.Parameters.Add("$p", SqliteType.Text);
                var pL = insFile.Parameters.Add("$l", SqliteType.Integer);

                pH.Value = task.InfoHash;
                foreach (var f in task.Files)
                {
                    pI.Value = f.Idx;
                    pP.Value = f.Path;
                    pL.Value = f.Length;
                    await insFile.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // Other connections see nothing until this commit. An exception before it keeps the
            // previous stored state once the transaction is disposed.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns every stored task, newest added_date first, each with its file list attached.
    /// </summary>
    public async Task<IReadOnlyList<TorrentTaskRecord>> LoadAllAsync(CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        var tasks = new List<TorrentTaskRecord>();
        var filesByHash = new Dictionary<string, List<TaskFileRecord>>();

        // Reading files first into a dictionary keyed by info hash lets each task fetch its list
        // with one lookup instead of a query per task.
        var filesCmd = conn.CreateCommand();
        // Ordering by idx within each hash builds every list in index order; for example, rows
        // stored as (h1,1) then (h1,0) come out as (h1,0), (h1,1).
        filesCmd.CommandText = "SELECT info_hash, idx, path, length FROM task_files ORDER BY info_hash, idx;";
        await using (var reader = await filesCmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var hash = reader.GetString(0);
                if (!filesByHash.TryGetValue(hash, out var list))
                    filesByHash[hash] = list = new List<TaskFileRecord>();
                list.Add(new TaskFileRecord
                {
                    Idx = reader.GetInt32(1),
                    Path = reader.GetString(2),
                    Length = reader.GetInt64(3),
                });
            }
        }

        var tasksCmd = conn.CreateCommand();
        tasksCmd.CommandText = @"SELECT info_hash, name, magnet_uri, added_date, status, total_size, progress,
       category, notes, download_url, local_torrent_path, download_type, owner_user_id,
       local_save_path, accelerate_enabled,
       upload_mode,
       currency_earned, currency_spent, currency_earned_confirmed, currency_spent_confirmed
FROM tasks
ORDER BY added_date DESC;";
        // Reader ordinals follow the column order of the SELECT above, so the two must change
        // together.
        await using (var reader = await tasksCmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var hash = reader.GetString(0);
                // A task with no file rows gets an empty list rather than null.
                tasks.Add(new TorrentTaskRecord
                {
                    InfoHash = hash,
                    Name = reader.GetString(1),
                    MagnetUri = reader.IsDBNull(2) ? null : reader.GetString(2),
                    AddedDate = reader.GetInt64(3),
                    Status = reader.GetString(4),
                    TotalSize = reader.GetInt64(5),
                    Progress = reader.GetDouble(6),
                    Category = reader.GetString(7),
                    Notes = reader.GetString(8),
                    DownloadUrl = reader.IsDBNull(9) ? null : reader.GetString(9),
                    LocalTorrentPath = reader.IsDBNull(10) ? null : reader.GetString(10),
                    DownloadTypeValue = reader.GetString(11),
                    OwnerUserId = reader.IsDBNull(12) ? null : reader.GetString(12),
                    LocalSavePath = reader.IsDBNull(13) ? null : reader.GetString(13),
                    AccelerateEnabled = reader.GetInt32(14) != 0,
                    UploadModeValue = reader.GetString(15),
                    CurrencyEarned = reader.GetDouble(16),
                    CurrencySpent = reader.GetDouble(17),
                    CurrencyEarnedConfirmed = reader.GetDouble(18),
                    CurrencySpentConfirmed = reader.GetDouble(19),
                    Files = filesByHash.GetValueOrDefault(hash, new List<TaskFileRecord>()),
                });
            }
        }

        return tasks;
    }

    /// <summary>
    /// Removes the task row, and its task_files rows go through the ON DELETE CASCADE declared in
    /// v1. An unknown hash affects no rows and raises nothing.
    /// </summary>
    public async Task DeleteAsync(string infoHash, CancellationToken ct = default)
    {
        await EnsureInit(ct).ConfigureAwait(false);
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        // Needed on this connection because the setting is per connection; without it the cascade
        // would not run and the file rows would stay behind.
        await ExecAsync(conn, "PRAGMA foreign_keys=ON;", ct).ConfigureAwait(false);

        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM tasks WHERE info_hash = $h;";
        cmd.Parameters.AddWithValue("$h", infoHash);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A cheap check that lets callers skip the semaphore once the schema is ready; InitializeAsync
    /// checks again under the gate.
    /// </summary>
    private async Task EnsureInit(CancellationToken ct)
    {
        if (!_initialized)
            await InitializeAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs SQL that returns no rows and enlists in tx when one is given.
    /// </summary>
    private static async Task ExecAsync(SqliteConnection conn, string sql, CancellationToken ct, SqliteTransaction? tx = null)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (tx != null) cmd.Transaction = tx;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<long> ScalarLongAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A null scalar yields 0; any other value is converted to long.
        return result == null ? 0L : Convert.ToInt64(result);
    }
}
