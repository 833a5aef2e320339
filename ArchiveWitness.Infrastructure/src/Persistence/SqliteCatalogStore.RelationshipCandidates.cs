/*
 * Finds the file records in one archive whose approved or current digest matches any of the
 * supplied digests, running one parameterized query per batch and merging the results. A separate
 * helper reports whether a SQLite database already holds any user-defined schema objects.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    public async Task<IReadOnlyList<FileIntegrityRecord>> GetRelationshipCandidatesAsync(
        Guid archiveId,
        IReadOnlyCollection<FileDigestValue> digests,
        CancellationToken cancellationToken)
    {
        if (archiveId == Guid.Empty)
        {
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_GetRelationshipCandidatesAsync_AnArchiveIdentifierIs_Text, false),
                nameof(archiveId));
        }

        ArgumentNullException.ThrowIfNull(digests);
        // Normalizing before Distinct makes equivalent digests collapse into one query term. An
        // empty collection yields no batches and an empty result.
        var normalizedDigests = digests.Select(value => value.Normalize()).Distinct().ToArray();
        var matches = new List<FileIntegrityRecord>();

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // Each digest binds two parameters, so a batch of 150 uses 300 plus the archive id. For
        // example, 320 digests run as batches of 150, 150 and 20.
        foreach (var digestBatch in normalizedDigests.Chunk(150))
        {
            await using var command = CreateFileSelectCommand(connection);

            command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            var predicates = new List<string>(digestBatch.Length);
            for (var index = 0; index < digestBatch.Length; index++)
            {
                // Each name pair is used in both halves of the predicate, so one bound
                // algorithm/value pair is tested against the approved and the current columns.
                var algorithmName = $"$algorithm{index}";
                var digestName = $"$digest{index}";
                predicates.Add(string.Format(
                    CultureInfo.CurrentCulture,
                    "((approved_digest_algorithm = {0} AND approved_digest = {1}) OR " +
                    "(current_digest_algorithm = {2} AND current_digest = {3}))",
                    algorithmName,
                    digestName,
                    algorithmName,
                    digestName));
                command.Parameters.AddWithValue(
                    algorithmName,
                    (int)digestBatch[index].Algorithm);
                command.Parameters.AddWithValue(digestName, digestBatch[index].Value);
            }

            // The WHERE clause is appended to the base select text that CreateFileSelectCommand
            // supplies, keeping every batch scoped to the one archive.
            command.CommandText +=
                " WHERE archive_id = $archiveId AND (" +
                string.Join(" OR ", predicates) +
                ");";

            matches.AddRange(await ReadFilesAsync(command, cancellationToken).ConfigureAwait(false));
        }

        // A file can match digests in different batches, for instance its approved digest in one
        // and its current digest in another, so duplicates are removed by Id.
        return matches
            .DistinctBy(file => file.Id)
            .ToArray();
    }

    /// <summary>
    /// Returns true when sqlite_master lists any table, index, trigger or view whose name does not
    /// match SQLite's internal sqlite_ pattern.
    /// </summary>
    private static async Task<bool> HasStoredContentAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        command.CommandText = """
            SELECT EXISTS(
                SELECT 1
                FROM sqlite_master
                WHERE type IN ('table', 'index', 'trigger', 'view')
                  AND name NOT LIKE 'sqlite_%');
            """;

        var value = await command
            .ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);

        // EXISTS yields the integer 0 or 1, which converts to false or true.
        return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
