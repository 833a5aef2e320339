using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

internal sealed class SqliteDatabaseRuntime
{
    private const int BusyTimeoutSeconds = 30;
    /// <summary>
    /// Static and keyed by full path ignoring case, so separate instances for one file share a
    /// single gate; it coordinates writers only inside this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> WriterGates =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly string _databasePath;
    private readonly string _connectionString;

    public SqliteDatabaseRuntime(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Normalising to a full path makes relative and absolute spellings of the same file map to
        // one gate key.
        _databasePath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = BusyTimeoutSeconds
        }.ToString();
    }

    public string DatabasePath => _databasePath;

    /// <summary>Opens a connection with this deployment's durability, integrity, and concurrency contract.</summary>
    public async Task<SqliteConnection> OpenConnectionAsync(
        CancellationToken cancellationToken,
        Action<SqliteConnection>? configureConnection = null,
        bool pooling = true)
    {
        var connection = new SqliteConnection(pooling
            ? _connectionString
            : new SqliteConnectionStringBuilder(_connectionString) { Pooling = false }.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            configureConnection?.Invoke(connection);
            // SQLite keeps these settings per connection, so they are applied on every open;
            // busy_timeout takes milliseconds, so 30 s becomes 30000.
            await using var pragma = connection.CreateCommand();
            pragma.CommandText =
                $"PRAGMA foreign_keys = ON; PRAGMA synchronous = FULL; PRAGMA busy_timeout = {BusyTimeoutSeconds * 1000};";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // On failure the connection is disposed before rethrowing; on success the caller owns
            // and must dispose it.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task EnableWriteAheadLoggingAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // WAL mode is stored in the database file, so one call carries over to later connections.
        command.CommandText = "PRAGMA journal_mode = WAL;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<IAsyncDisposable> AcquireWriterAsync(CancellationToken cancellationToken)
    {
        var gate = WriterGates.GetOrAdd(_databasePath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new WriterLease(gate);
    }

    /// <summary>Reclaims query-planner statistics and checkpoints WAL without disturbing readers.</summary>
    public async Task RunIdleMaintenanceAsync(CancellationToken cancellationToken)
    {
        // The lease is declared first, so it is disposed last, after the connection has closed.
        await using var writer = await AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A PASSIVE checkpoint copies only what it can without waiting on readers or writers.
        command.CommandText = "PRAGMA optimize; PRAGMA wal_checkpoint(PASSIVE);";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private sealed class WriterLease : IAsyncDisposable
    {
        private SemaphoreSlim? _gate;
        public WriterLease(SemaphoreSlim gate) => _gate = gate;

        public ValueTask DisposeAsync()
        {
            // Exchange clears the gate, so a second DisposeAsync releases nothing and the
            // semaphore count cannot exceed one.
            Interlocked.Exchange(ref _gate, null)?.Release();
            return ValueTask.CompletedTask;
        }
    }
}
