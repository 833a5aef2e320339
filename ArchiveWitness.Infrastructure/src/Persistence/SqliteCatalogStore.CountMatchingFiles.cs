using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Persists the local catalog in one SQLite-backed SQL schema. Every write is serialized through
/// the catalog writer lock and surfaces a typed operation key instead of raw SQLite detail.
/// </summary>
public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Builds the filter clause from the same query onto this command, so its parameters bind to
    /// the count it runs inside the caller's transaction.
    /// </summary>
    public static async Task<long> CountMatchingFilesAsync(SqliteConnection connection, SqliteTransaction transaction, FileSearchQuery query, CancellationToken cancellationToken)
    {
        await using var countCommand = connection.CreateCommand();
        countCommand.Transaction = transaction;
        countCommand.CommandText = "SELECT COUNT(*) FROM files " + ConfigureFileSearchPredicates(countCommand, query) + ";";
        var countResult = await countCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) comes back as a SQLite integer, converted without culture dependence.
        return Convert.ToInt64(countResult, CultureInfo.InvariantCulture);
    }
}
