/*
 * Counts catalog file states in the SQLite files table, for a single archive, for all archives
 * together, or as a per-archive snapshot with a running total. Each method opens a connection,
 * runs one aggregate SELECT in which every column is a conditional SUM wrapped in COALESCE, binds
 * the integer state codes as named parameters, and reads the eighteen columns positionally into
 * ArchiveStatistics. The column order in both queries must match what the reading code expects, so
 * a column added or moved in one place must be changed everywhere.
 */
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Without a GROUP BY the aggregate always returns exactly one row, even when no file matches.
    /// COALESCE turns the NULL that SUM gives over an empty set into 0, so every column reads as a
    /// non-null integer. A null archiveId counts across all archives. Files whose scope_treatment
    /// equals $excludedScope are left out of every column in both cases.
    /// </summary>
    public async Task<ArchiveStatistics> GetArchiveStatisticsAsync(Guid? archiveId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The filter is spliced into the SQL text, but it is always one of these two fixed
        // literals. The archive id and all state codes still travel as parameters.
        var filter = archiveId is null
            ? "WHERE scope_treatment != $excludedScope"
            : "WHERE archive_id = $archiveId AND scope_treatment != $excludedScope";
        // Trace for one protected-scope file that is present, has location_role $expected,
        // checksum_state 4 and no approved_digest. It adds 1 to column 0, its size to column 1,
        // and 1 to columns 2, 4 and 11. It also adds 1 to column 10 if its
        // verification_requirement is not current. Columns 15 and 17 also count a file that has
        // any file_digest_references row whose superseded_at_utc is NULL.
        command.CommandText = $"""
            SELECT
                COALESCE(SUM(CASE WHEN presence_state != $acceptedMissing THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN presence_state != $acceptedMissing THEN size ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND approved_digest IS NULL THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND checksum_state = $mismatch THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND checksum_state IN ($unreadable, $failed) THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND media_state = $invalidMedia THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND duplicate_state = $unauthorizedDuplicate THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN presence_state = $missing THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN relocation_review_state IN ($movePending, $moveDeferred) THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN presence_state = $acceptedMissing THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND verification_requirement != $verificationCurrent THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $expected AND presence_state != $acceptedMissing AND approved_digest IS NULL THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN location_role = $observed AND presence_state = $present THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $observed AND presence_state = $present AND current_digest IS NOT NULL THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND duplicate_state = $removedCopy THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $expected AND presence_state = $present AND (
                    approved_digest IS NOT NULL OR EXISTS (
                        SELECT 1 FROM file_digest_references AS reference
                        WHERE reference.file_id = file.id AND reference.superseded_at_utc IS NULL
                    )
                ) THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $observed AND presence_state = $present THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $expected AND presence_state = $present
                    AND verification_requirement != $verificationCurrent AND EXISTS (
                        SELECT 1 FROM file_digest_references AS reference
                        WHERE reference.file_id = file.id AND reference.superseded_at_utc IS NULL
                    ) THEN 1 ELSE 0 END), 0)
            FROM files AS file {filter};
            """;
        if (archiveId is not null)
        {
            // archive_id is matched as text, so the "D" form (hyphenated, no braces) must match
            // how the id is stored. The snapshot query reads the same column back with GetString.
            command.Parameters.AddWithValue("$archiveId", archiveId.Value.ToString("D"));
        }

        // Each code is compared only against the column its placeholder appears with. Equal
        // numbers therefore do not clash, such as 3 for $mismatch, $invalidMedia and $removedCopy,
        // or 0 for $present, $expected and $protectedScope.
        command.Parameters.AddWithValue("$mismatch", 3);
        command.Parameters.AddWithValue("$unreadable", 4);
        command.Parameters.AddWithValue("$failed", 6);
        command.Parameters.AddWithValue("$invalidMedia", 3);
        command.Parameters.AddWithValue("$unauthorizedDuplicate", 1);
        command.Parameters.AddWithValue("$missing", 1);
        command.Parameters.AddWithValue("$present", 0);
        // Rows in this presence state drop out of most counts, including the size total. Column 9
        // is the only place they are counted.
        command.Parameters.AddWithValue("$acceptedMissing", 2);
        command.Parameters.AddWithValue("$movePending", 1);
        command.Parameters.AddWithValue("$moveDeferred", 2);
        command.Parameters.AddWithValue("$verificationCurrent", 0);
        command.Parameters.AddWithValue("$expected", 0);
        command.Parameters.AddWithValue("$observed", 1);
        command.Parameters.AddWithValue("$removedCopy", 3);
        command.Parameters.AddWithValue("$protectedScope", 0);
        command.Parameters.AddWithValue("$excludedScope", 2);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // The result of ReadAsync is not checked. The aggregate query guarantees the single row
        // described above.
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        // The arguments are positional, so the index passed to each GetInt64 must follow the
        // SELECT column order exactly.
        return new ArchiveStatistics(
            reader.GetInt64(0),
            reader.GetInt64(1),
            reader.GetInt64(2),
            reader.GetInt64(3),
            reader.GetInt64(4),
            reader.GetInt64(5),
            reader.GetInt64(6),
            reader.GetInt64(7),
            reader.GetInt64(8),
            reader.GetInt64(9),
            reader.GetInt64(10),
            reader.GetInt64(11),
            reader.GetInt64(12),
            reader.GetInt64(13),
            reader.GetInt64(14),
            reader.GetInt64(15),
            reader.GetInt64(16),
            reader.GetInt64(17));
    }

    /// <summary>
    /// This runs the same eighteen counts as GetArchiveStatisticsAsync, but grouped by archive_id,
    /// which is prepended as column 0. An archive with no rows outside the excluded scope produces
    /// no group, so it does not appear in the dictionary.
    /// </summary>
    public async Task<ArchiveStatisticsSnapshot> GetArchiveStatisticsSnapshotAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT archive_id,
                COALESCE(SUM(CASE WHEN presence_state != $acceptedMissing THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN presence_state != $acceptedMissing THEN size ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND approved_digest IS NULL THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND checksum_state = $mismatch THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND checksum_state IN ($unreadable, $failed) THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND media_state = $invalidMedia THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND duplicate_state = $unauthorizedDuplicate THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN presence_state = $missing THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN relocation_review_state IN ($movePending, $moveDeferred) THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN presence_state = $acceptedMissing THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND presence_state != $acceptedMissing AND verification_requirement != $verificationCurrent THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $expected AND presence_state != $acceptedMissing AND approved_digest IS NULL THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN location_role = $observed AND presence_state = $present THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $observed AND presence_state = $present AND current_digest IS NOT NULL THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND duplicate_state = $removedCopy THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $expected AND presence_state = $present AND (
                    approved_digest IS NOT NULL OR EXISTS (
                        SELECT 1 FROM file_digest_references AS reference
                        WHERE reference.file_id = file.id AND reference.superseded_at_utc IS NULL
                    )
                ) THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $observed AND presence_state = $present THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN scope_treatment = $protectedScope AND location_role = $expected AND presence_state = $present
                    AND verification_requirement != $verificationCurrent AND EXISTS (
                        SELECT 1 FROM file_digest_references AS reference
                        WHERE reference.file_id = file.id AND reference.superseded_at_utc IS NULL
                    ) THEN 1 ELSE 0 END), 0)
            FROM files AS file
            WHERE scope_treatment != $excludedScope
            GROUP BY archive_id;
            """;
        // Every $name in the query above must be bound here. Microsoft.Data.Sqlite throws when a
        // command runs with a parameter left unbound.
        AddArchiveStatisticsParameters(command);

        var archives = new Dictionary<Guid, ArchiveStatistics>();
        // The total starts from EmptyArchiveStatistics and only grows through the rows read below.
        // When the table yields no groups, it is returned as that starting value.
        var total = EmptyArchiveStatistics();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Guid.Parse throws FormatException if a stored archive_id is not valid GUID text.
            var archiveId = Guid.Parse(reader.GetString(0));
            // Ordinal 1 is passed because column 0 holds the archive id. The eighteen counts
            // therefore sit one position to the right compared with the single-archive query.
            var statistics = ReadArchiveStatistics(reader, 1);
            // GROUP BY yields one row per archive_id value. Dictionary.Add throws if the same key
            // is added twice.
            archives.Add(archiveId, statistics);
            // The total is folded one archive at a time, in the order the reader returns the
            // groups.
            total = AddArchiveStatistics(total, statistics);
        }

        // The snapshot pairs the folded total with the per-archive map built from the same single
        // query, so both come from one read of the table.
        return new ArchiveStatisticsSnapshot(total, archives);
    }
}
