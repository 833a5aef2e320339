/*
 * Reads catalog file rows for an archive, lists folder paths beneath a parent folder among files
 * matching a search query, and reads media validation evidence for a single file. Each method
 * opens its own connection and disposes it when done. The folder listing first applies the query's
 * file search predicates, optionally narrows them to the parent folder with an escaped LIKE
 * prefix, and then expands every distinct folder into its ancestor paths up to the requested
 * depth.
 */
using System.Buffers;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    public async Task<IReadOnlyList<FileIntegrityRecord>> GetFilesForArchiveAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateFileSelectCommand(connection);
        // Appends the archive filter to the shared file select text, so rows come back ordered by
        // relative path without regard to case.
        command.CommandText += " WHERE archive_id = $archiveId ORDER BY relative_path COLLATE NOCASE;";
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        return await ReadFilesAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A depth of one yields only the immediate child folders.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetFolderDescendantsAsync(FileSearchQuery query, string parentFolder, CancellationToken cancellationToken) => await GetFolderDescendantsAsync(query, parentFolder, 1, cancellationToken).ConfigureAwait(false);

    public async Task<IReadOnlyList<string>> GetFolderDescendantsAsync(FileSearchQuery query, string parentFolder, int levels, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentOutOfRangeException.ThrowIfLessThan(levels, 1);
        // Normalizes the parent folder, so "/Photos/2020/" becomes "Photos\2020", and an empty or
        // null value means the root.
        var folder = (parentFolder ?? string.Empty).Trim().Replace('/', '\\').Trim('\\');
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        var filters = ConfigureFileSearchPredicates(command, query);
        if (folder.Length > 0)
        {
            filters += (filters.Length == 0 ? " WHERE " : " AND ") + $"{NormalizedPathExpression} LIKE $facetFolderPrefix ESCAPE '\\'";
            // The pattern ends in an escaped backslash before the wildcard, so "Photos\2020"
            // matches "Photos\2020\x" but not "Photos\20201".
            command.Parameters.AddWithValue("$facetFolderPrefix", EscapeLike(folder) + "\\\\%");
        }
        command.CommandText = $"SELECT DISTINCT {FolderExpression} AS folder FROM files {filters} ORDER BY folder COLLATE NOCASE;";
        // Case-insensitive, so shared ancestor prefixes from many candidates are added once.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var candidate = reader.GetString(0).Trim('\\');
            // Skips root-level entries and re-checks the prefix in memory.
            if (candidate.Length == 0 || folder.Length > 0 && !candidate.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                continue;
            // For folder "A", candidate "A\B\C\D" and levels 2, the segments are B, C and D, which
            // adds "A\B" and "A\B\C".
            var segments = (folder.Length == 0 ? candidate : candidate[(folder.Length + 1)..]).Split('\\', StringSplitOptions.RemoveEmptyEntries);
            for (var depth = 1; depth <= Math.Min(levels, segments.Length); depth++)
            {
                var relative = string.Join('\\', segments.Take(depth));
                targets.Add(folder.Length == 0 ? relative : folder + "\\" + relative);
            }
        }
        return targets.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public async Task<IReadOnlyList<MediaValidationEvidence>> ReadMediaValidationEvidenceAsync(Guid fileId, CancellationToken cancellationToken)
    {
        // An empty identifier is rejected before any connection is opened.
        if (fileId == Guid.Empty)
            throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_GetMediaValidationHistoryAsync_AFileIdentifierIs_Text, false), nameof(fileId));
        return await ReadMediaEvidenceAsync(new[] { fileId }, false, cancellationToken).ConfigureAwait(false);
    }
}
