/*
 * Answers two catalog reads against SQLite for the partial store. The first finds the distinct
 * folders of files matching a search query, can restrict them to one parent folder, and expands
 * each folder into up to a given number of nested child paths for a folder facet. The second loads
 * every media validation of one file, newest first, into buffered rows. After the reader closes,
 * it fetches each row's streams on the same connection and wraps the results as evidence.
 */
using System.Data;
using System.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Returns full paths, not bare names. For example, with parent "A", levels 2 and a row folder
    /// "A\B\C\D", the remainder "B\C\D" yields "A\B" and "A\B\C".
    /// </summary>
    public async ValueTask<IReadOnlyList<string>> ListFolderNamesAsync(
        string? parentFolder, int levels, FileCatalogQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A levels value of zero or below throws before any connection is opened.
        ArgumentOutOfRangeException.ThrowIfLessThan(levels, 1);

        // Canonicalize the parent to Windows separators so the SQL prefix built below and the
        // component split of each row use the same form.
        var folder = (parentFolder ?? string.Empty).Trim().Replace('/', '\\').Trim('\\');

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The returned predicate text may be empty, which is why the parent filter below chooses
        // between WHERE and AND.
        var predicate = ConfigureFileSearchPredicates(command, query);

        // This facet is deliberately independent: choosing a folder must not make every sibling
        // disappear from its parent's column.
        if (folder.Length > 0)
        {
            predicate += predicate.Length == 0 ? " WHERE " : " AND ";
            predicate += "replace(relative_path, '/', '\\') LIKE $facetFolderPrefix ESCAPE '\\'";
            // EscapeLike is applied to the folder, then an escaped backslash and % are appended.
            // Under ESCAPE '\' the pattern for "A" matches only paths that start with "A" followed
            // by a separator, not with "AB".
            command.Parameters.AddWithValue("$facetFolderPrefix", EscapeLike(folder) + "\\\\%");
        }

        command.CommandText = $"""
            SELECT DISTINCT {FolderExpression} AS folder FROM files {predicate} ORDER BY folder COLLATE NOCASE;
            """;

        // Many rows share prefixes, so a case-insensitive set collapses duplicates. The first
        // casing seen is the one that is kept.
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var folderPath = reader.GetString(0).Trim('\\');
            if (folderPath.Length == 0)
            {
                // Files directly under the root contribute no child.
                continue;
            }

            // A row whose path is exactly the parent also fails this test, because it lacks the
            // trailing separator, so it adds nothing.
            if (folder.Length > 0 && !folderPath.StartsWith(folder + '\\', StringComparison.OrdinalIgnoreCase))
            {
                // Defensive check only; the parameterized prefix is the durable boundary.
                continue;
            }

            // Skips the parent and its separator so that only the components below it are counted.
            var remainder = folder.Length == 0 ? folderPath : folderPath[(folder.Length + 1)..];
            var components = remainder.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // Shallow folders add fewer entries: a one-component remainder adds one path even when
            // levels is 3.
            for (var index = 1; index <= Math.Min(levels, components.Length); index++)
            {
                var child = string.Join('\\', components.Take(index));
                values.Add(folder.Length == 0 ? child : $"{folder}\\{child}");
            }
        }

        // The set discards the SQL ordering, so the result is sorted again here.
        return values.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public async ValueTask<IReadOnlyList<MediaValidationEvidence>> ListMediaValidationsAsync(
        Guid fileId,
        CancellationToken cancellationToken)
    {
        // Guid.Empty is rejected rather than queried.
        if (fileId == Guid.Empty)
        {
            throw new ArgumentException("A file identifier is required.", nameof(fileId));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<MediaValidationRow>();

        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, validator, level, state, started_at_utc, duration_ms, format, diagnostic,
                   validator_version, policy_id, policy_version, read_arrangement,
                   source_digest_observation_id, source_digest_algorithm, source_digest,
                   source_size, source_last_write_time_utc
            FROM media_validations
            WHERE file_id = $fileId
            ORDER BY started_at_utc DESC, id DESC;
            """;
        // The id is bound in the hyphenated "D" text form to match the TEXT file_id column.
        command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns 13 to 16 are read unchecked when column 12 is present. SourceFile depends
            // only on size and write time, so it can exist without a digest binding.
            rows.Add(new MediaValidationRow(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                (MediaValidationLevel)reader.GetInt32(2),
                (MediaState)reader.GetInt32(3),
                Parse(reader.GetString(4)),
                TimeSpan.FromMilliseconds(reader.GetInt64(5)),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetString(9),
                reader.GetInt32(10),
                (MediaReadArrangement)reader.GetInt32(11),
                reader.IsDBNull(12) ? null : new MediaSourceDigestBinding(
                    Guid.Parse(reader.GetString(12)),
                    (FileDigestAlgorithm)reader.GetInt32(13),
                    reader.GetString(14),
                    reader.GetInt64(15),
                    Parse(reader.GetString(16))).Normalize(),
                reader.IsDBNull(15) || reader.IsDBNull(16)
                    ? null
                    : new MediaSourceFileObservation(
                        reader.GetInt64(15),
                        Parse(reader.GetString(16))).Normalize()));
        }

        // The reader is closed explicitly here instead of at scope end, so the per-row stream
        // queries below run with no reader left open on this connection.
        await reader.DisposeAsync().ConfigureAwait(false);

        var evidence = new List<MediaValidationEvidence>();
        foreach (var row in rows)
        {
            // Runs one stream query per validation, in the newest-first order of the rows.
            var streams = await ReadMediaStreamsAsync(connection, row.Id, cancellationToken).ConfigureAwait(false);
            var result = new MediaValidationResult(
                row.State,
                row.Level,
                row.Validator,
                row.StartedAtUtc,
                row.Duration,
                row.Format,
                row.Diagnostic,
                row.ValidatorVersion,
                row.PolicyId,
                row.PolicyVersion,
                row.ReadArrangement,
                row.SourceDigest,
                streams,
                row.SourceFile);

            // The evidence list keeps the row order, so callers receive the newest validation
            // first.
            evidence.Add(new MediaValidationEvidence(row.Id, fileId, result));
        }

        return evidence;

    }

    /// <summary>
    /// Buffers one media_validations row, so reading finishes before any stream lookup starts.
    /// </summary>
    private sealed record MediaValidationRow(
        Guid Id,
        string Validator,
        MediaValidationLevel Level,
        MediaState State,
        DateTimeOffset StartedAtUtc,
        TimeSpan Duration,
        string? Format,
        string? Diagnostic,
        string? ValidatorVersion,
        string PolicyId,
        int PolicyVersion,
        MediaReadArrangement ReadArrangement,
        MediaSourceDigestBinding? SourceDigest,
        MediaSourceFileObservation? SourceFile);

}
