using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    private static void AddColumnFilterPredicates(ICollection<string> predicates, SqliteCommand command, FileColumnFilterCriteria filters)
    {
        // A null criteria object leaves the predicates and parameters untouched.
        if (filters is null)
        {
            return;
        }

        AddInPredicate(
            predicates,
            command,
            "archive_id",
            "$columnArchive",
            filters.ArchiveIds?.Select(value => (object)value.ToString("D")));

        AddLikePredicate(predicates, command, FolderExpression, "$folderText", filters.FolderText);
        AddLikePredicate(predicates, command, FileNameExpression, "$fileNameText", filters.FileNameText);
        AddInPredicate(
            predicates,
            command,
            "scope_treatment",
            "$columnScope",
            filters.ScopeTreatments?.Select(value => (object)(int)value));
        AddInPredicate(
            predicates,
            command,
            "checksum_state",
            "$columnChecksum",
            filters.ChecksumStates?.Select(value => (object)(int)value));
        AddInPredicate(
            predicates,
            command,
            "media_state",
            "$columnMedia",
            filters.MediaStates?.Select(value => (object)(int)value));
        AddInPredicate(
            predicates,
            command,
            "duplicate_state",
            "$columnDuplicate",
            filters.DuplicateStates?.Select(value => (object)(int)value));

        AddFolderPrefixPredicate(predicates, command, filters.FolderPrefixes);
        AddExtensionPredicate(predicates, command, filters.FileExtensions);
        AddRangePredicate(
            predicates,
            command,
            "size",
            "$minimumSize",
            filters.MinimumSizeBytes,
            "$maximumSize",
            filters.MaximumSizeBytes);
        AddIntegritySetPredicate(predicates, command, filters.IntegrityStates);
        AddVerificationAgePredicate(predicates, command, filters);
        AddActionSetPredicate(predicates, command, filters.ActionStates);
        AddDigestTextPredicate(predicates, command, FileDigestAlgorithm.Blake3, "$blake3Text", filters.Blake3Text);
        AddDigestTextPredicate(predicates, command, FileDigestAlgorithm.Sha256, "$sha256Text", filters.Sha256Text);
        AddDigestTextPredicate(predicates, command, FileDigestAlgorithm.Sha512, "$sha512Text", filters.Sha512Text);
        AddDigestTextPredicate(predicates, command, FileDigestAlgorithm.Sha1, "$sha1Text", filters.Sha1Text);
        AddDigestTextPredicate(predicates, command, FileDigestAlgorithm.Md5, "$md5Text", filters.Md5Text);
    }

    private static void AddInPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        string expression,
        string parameterPrefix,
        IEnumerable<object?>? values)
    {
        // Duplicates are removed so each value binds one parameter. Names are the prefix plus the
        // index, e.g. $columnScope0, $columnScope1. Every prefix must differ from all others used
        // on the same command, or AddWithValue would collide. An empty or null set adds no
        // predicate, so it means "no filter" rather than "match nothing".
        object[] distinct = values?.Distinct().ToArray() ?? [];
        if (distinct.Length == 0)
        {
            return;
        }

        string[] names = new string[distinct.Length];
        for (var index = 0; index < distinct.Length; index++)
        {
            names[index] = parameterPrefix + index.ToString(CultureInfo.InvariantCulture);
            command.Parameters.AddWithValue(names[index], distinct[index]);
        }

        predicates.Add($"{expression} IN ({string.Join(", ", names)})");
    }

    private static void AddLikePredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        string expression,
        string parameterName,
        string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // This is a contains match on the trimmed text. Blank or whitespace-only input adds
        // nothing. The backslash escape lets users search for literal "%" or "_".
        predicates.Add($"{expression} LIKE {parameterName} ESCAPE '\\'");
        command.Parameters.AddWithValue(parameterName, "%" + EscapeLike(value.Trim()) + "%");
    }

    private static void AddFolderPrefixPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        IReadOnlyList<string>? prefixes)
    {
        // Forward slashes become backslashes and edge separators are dropped before comparing.
        // That makes "/a/b/", "a\b" and "A/B" the same prefix. Entries that are blank after
        // trimming are discarded. If nothing is left, no predicate is added.
        string[] normalized = prefixes?
            .Select(value => value.Trim().Replace('/', '\\').Trim('\\'))
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? [];
        if (normalized.Length == 0)
        {
            return;
        }

        var terms = new List<string>();
        for (var index = 0; index < normalized.Length; index++)
        {
            string exactName = $"$folderExact{index}";
            string descendantName = $"$folderDescendant{index}";
            terms.Add(
                $"({FolderExpression} = {exactName} COLLATE NOCASE OR {NormalizedPathExpression} LIKE {descendantName} ESCAPE '\\')");
            command.Parameters.AddWithValue(exactName, normalized[index]);
            // C# "\\\\%" becomes two backslashes and a percent sign. Under ESCAPE '\' the pair
            // matches one literal backslash. So the prefix "photos/2020/" becomes "photos\2020".
            // It matches rows whose folder is exactly that, ignoring case, or whose path starts
            // with "photos\2020\" followed by anything. Requiring the separator stops
            // "photos\20201" from matching.
            command.Parameters.AddWithValue(
                descendantName,
                EscapeLike(normalized[index]) + "\\\\%");
        }

        predicates.Add("(" + string.Join(" OR ", terms) + ")");
    }

    private static void AddExtensionPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        IReadOnlyList<string>? extensions)
    {
        // Leading dots and case are stripped so ".JPG" and "jpg" count as one entry. A blank entry
        // stays in the list and gets the no-extension term.
        string[] normalized = extensions?
            .Select(value => value.Trim().TrimStart('.').ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? [];
        if (normalized.Length == 0)
        {
            return;
        }

        string[] terms = new string[normalized.Length];
        for (var index = 0; index < normalized.Length; index++)
        {
            if (normalized[index].Length == 0)
            {
                // A blank extension (the user typed "" or ".") selects files with no dot in their
                // last path segment. The CASE takes the part after the final backslash, or the
                // whole path when there is none. For example, "docs/readme" keeps "readme" and
                // matches, while "docs/readme.txt" does not. A dot in a folder name, as in
                // "v1.2/readme", does not count.
                terms[index] =
                    "instr(reverse(CASE WHEN instr(replace(relative_path, '/', '\\'), '\\') = 0 THEN replace(relative_path, '/', '\\') ELSE substr(replace(relative_path, '/', '\\'), length(replace(relative_path, '/', '\\')) - instr(reverse(replace(relative_path, '/', '\\')), '\\') + 2) END), '.') = 0";
                continue;
            }

            string parameterName = $"$extension{index}";
            terms[index] = $"lower({FileNameExpression}) LIKE {parameterName} ESCAPE '\\'";
            // The extension is lowered and given a leading dot, and the file name is lowered as
            // well. For example, "JPG" and ".jpg" both become the pattern "%.jpg", so "IMG.JPG"
            // matches but "ajpg" does not.
            command.Parameters.AddWithValue(parameterName, "%" + EscapeLike("." + normalized[index]));
        }

        predicates.Add("(" + string.Join(" OR ", terms) + ")");
    }

    private static void AddRangePredicate<T>(
        ICollection<string> predicates,
        SqliteCommand command,
        string expression,
        string minimumParameter,
        T? minimum,
        string maximumParameter,
        T? maximum)
        where T : struct
    {
        // Either bound may be given alone, and both are inclusive. For example, minimum 100 with
        // maximum 100 keeps only size 100.
        if (minimum.HasValue)
        {
            predicates.Add($"{expression} >= {minimumParameter}");
            command.Parameters.AddWithValue(minimumParameter, minimum.Value);
        }

        if (maximum.HasValue)
        {
            predicates.Add($"{expression} <= {maximumParameter}");
            command.Parameters.AddWithValue(maximumParameter, maximum.Value);
        }
    }

    private static void AddIntegritySetPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        IReadOnlyList<FileIntegrityFilter>? states)
    {
        FileIntegrityFilter[] distinct = states?.Distinct().ToArray() ?? [];
        if (distinct.Length == 0)
        {
            return;
        }

        // Within a filter, the selected states are ORed, so choosing two states widens the result.
        List<string> terms = distinct.Select(GetIntegrityFilterPredicate).ToList();
        predicates.Add("(" + string.Join(" OR ", terms) + ")");
    }

    /// <summary>
    /// These integrity categories are written to be disjoint for normal-scope present files.
    /// Unresolved and ActiveBaseline split on whether an unsuperseded digest reference exists.
    /// Outdated, Changed and SidecarOnlyChange always go to PendingDecision. Stale and Unverified
    /// are separate only when verification is required Always; otherwise such a row counts as
    /// ActiveBaseline. Missing ignores scope.
    /// </summary>
    private static string GetIntegrityFilterPredicate(FileIntegrityFilter state) => state switch
    {
        FileIntegrityFilter.Unresolved =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND presence_state = {(int)FilePresence.Present} AND checksum_state NOT IN ({(int)ChecksumState.Outdated}, {(int)ChecksumState.Changed}, {(int)ChecksumState.SidecarOnlyChange}) AND NOT EXISTS (SELECT 1 FROM file_digest_references AS integrity_reference WHERE integrity_reference.file_id = files.id AND integrity_reference.superseded_at_utc IS NULL))",
        FileIntegrityFilter.ActiveBaseline =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND presence_state = {(int)FilePresence.Present} AND checksum_state NOT IN ({(int)ChecksumState.Outdated}, {(int)ChecksumState.Changed}, {(int)ChecksumState.SidecarOnlyChange}) AND EXISTS (SELECT 1 FROM file_digest_references AS integrity_reference WHERE integrity_reference.file_id = files.id AND integrity_reference.superseded_at_utc IS NULL) AND (verification_requirement != {(int)FileVerificationRequirement.Always} OR checksum_state NOT IN ({(int)ChecksumState.Stale}, {(int)ChecksumState.Unverified})))",
        FileIntegrityFilter.Stale =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND presence_state = {(int)FilePresence.Present} AND verification_requirement = {(int)FileVerificationRequirement.Always} AND checksum_state = {(int)ChecksumState.Stale})",
        FileIntegrityFilter.Unverified =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND presence_state = {(int)FilePresence.Present} AND verification_requirement = {(int)FileVerificationRequirement.Always} AND checksum_state = {(int)ChecksumState.Unverified})",
        FileIntegrityFilter.PendingDecision =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND presence_state = {(int)FilePresence.Present} AND checksum_state IN ({(int)ChecksumState.Outdated}, {(int)ChecksumState.Changed}, {(int)ChecksumState.SidecarOnlyChange}))",
        FileIntegrityFilter.Missing =>
            $"(presence_state = {(int)FilePresence.Missing})",
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    private static void AddVerificationAgePredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        FileColumnFilterCriteria filters)
    {
        if (!filters.MinimumVerificationAgeDays.HasValue && !filters.MaximumVerificationAgeDays.HasValue)
        {
            return;
        }

        // An age bound only applies to rows that have been verified at least once. Age is whole
        // days, truncated by the cast. For example, 36 hours ago counts as 1 and 23 hours ago as
        // 0. Both bounds are inclusive.
        var terms = new List<string> { "last_verified_at_utc IS NOT NULL" };
        if (filters.MinimumVerificationAgeDays is { } minimum)
        {
            terms.Add("CAST(julianday('now') - julianday(last_verified_at_utc) AS INTEGER) >= $minimumVerificationAge");
            command.Parameters.AddWithValue("$minimumVerificationAge", minimum);
        }
        if (filters.MaximumVerificationAgeDays is { } maximum)
        {
            terms.Add("CAST(julianday('now') - julianday(last_verified_at_utc) AS INTEGER) <= $maximumVerificationAge");
            command.Parameters.AddWithValue("$maximumVerificationAge", maximum);
        }

        string checked_ = "(" + string.Join(" AND ", terms) + ")";
        // With IncludeUnestablishedIntegrity, never-verified rows are added back alongside the
        // age-filtered ones instead of being dropped.
        predicates.Add(filters.IncludeUnestablishedIntegrity
            ? "(" + checked_ + " OR last_verified_at_utc IS NULL)"
            : checked_);
    }

    private static void AddActionSetPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        IReadOnlyList<FileActionFilter>? states)
    {
        FileActionFilter[] distinct = states?.Distinct().ToArray() ?? [];
        if (distinct.Length == 0)
        {
            return;
        }

        List<string> terms = distinct.Select(GetActionFilterPredicate).ToList();
        predicates.Add("(" + string.Join(" OR ", terms) + ")");
    }

    private static string GetActionFilterPredicate(FileActionFilter state) => state switch
    {
        FileActionFilter.ApprovalPending =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND location_role = {(int)FileLocationRole.Standard} AND presence_state = {(int)FilePresence.Present} AND relocation_review_state = {(int)RelocationReviewState.None} AND verification_requirement = {(int)FileVerificationRequirement.Always} AND current_digest IS NOT NULL AND EXISTS (SELECT 1 FROM file_digest_references AS action_reference WHERE action_reference.file_id = files.id AND action_reference.superseded_at_utc IS NULL) AND (approved_digest IS NULL OR current_digest != approved_digest) AND checksum_state NOT IN ({(int)ChecksumState.Outdated}, {(int)ChecksumState.Changed}, {(int)ChecksumState.SidecarOnlyChange}))",
        FileActionFilter.InspectDigestTraceability =>
            $"(location_role = {(int)FileLocationRole.Standard} AND presence_state = {(int)FilePresence.Present} AND checksum_state = {(int)ChecksumState.Unverified})",
        FileActionFilter.ResolveDecision =>
            $"(checksum_state IN ({(int)ChecksumState.Outdated}, {(int)ChecksumState.Changed}, {(int)ChecksumState.SidecarOnlyChange}))",
        FileActionFilter.ResolveMissing =>
            $"(presence_state = {(int)FilePresence.Missing})",
        FileActionFilter.ReviewRelocation =>
            $"(location_role = {(int)FileLocationRole.Unexpected} AND related_expected_file_id IS NOT NULL AND relocation_review_state IN ({(int)RelocationReviewState.Pending}, {(int)RelocationReviewState.Reconciled}))",
        FileActionFilter.ComputeDigest =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND location_role = {(int)FileLocationRole.Unexpected} AND presence_state = {(int)FilePresence.Present} AND current_digest IS NULL)",
        FileActionFilter.AcceptUnexpected =>
            $"(location_role = {(int)FileLocationRole.Unexpected} AND presence_state = {(int)FilePresence.Present} AND duplicate_state = {(int)DuplicateState.None} AND relocation_review_state IN ({(int)RelocationReviewState.None}, {(int)RelocationReviewState.Rejected}) AND (scope_treatment = {(int)FileScopeTreatment.PresenceOnly} OR (scope_treatment = {(int)FileScopeTreatment.Normal} AND current_digest IS NOT NULL AND verification_requirement = {(int)FileVerificationRequirement.Always})))",
        FileActionFilter.AddBaseline =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND location_role = {(int)FileLocationRole.Standard} AND presence_state = {(int)FilePresence.Present} AND NOT EXISTS (SELECT 1 FROM file_digest_references AS action_reference WHERE action_reference.file_id = files.id AND action_reference.superseded_at_utc IS NULL))",
        FileActionFilter.ReplaceBaseline =>
            $"(scope_treatment = {(int)FileScopeTreatment.Normal} AND location_role = {(int)FileLocationRole.Standard} AND presence_state = {(int)FilePresence.Present} AND EXISTS (SELECT 1 FROM file_digest_references AS action_reference WHERE action_reference.file_id = files.id AND action_reference.superseded_at_utc IS NULL) AND (approved_digest IS NULL OR (verification_requirement != {(int)FileVerificationRequirement.Always} AND checksum_state != {(int)ChecksumState.Unverified})))",
        FileActionFilter.InvestigateDuplicate =>
            $"(duplicate_state = {(int)DuplicateState.Ambiguous})",
        FileActionFilter.InvestigateMedia =>
            $"(media_state IN ({(int)MediaState.Damaged}, {(int)MediaState.NeedsReview}, {(int)MediaState.Unsupported}, {(int)MediaState.Unavailable}))",
        FileActionFilter.NoProjectedAction =>
            "NOT (" + string.Join(
                " OR ",
                Enum.GetValues<FileActionFilter>()
                    .Where(candidate => candidate != FileActionFilter.NoProjectedAction)
                    .Select(GetActionFilterPredicate)) + ")",
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    private static void AddDigestTextPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        FileDigestAlgorithm algorithm,
        string parameterName,
        string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string algorithmParameter = parameterName + "Algorithm";
        // A digest column matches either the active (unsuperseded) reference or the current
        // observation for that algorithm, so partial text finds a file by either value. The
        // algorithm parameter name is derived from parameterName, e.g. $sha256TextAlgorithm,
        // keeping it unique per column.
        predicates.Add(
            $"(EXISTS (SELECT 1 FROM file_digest_references AS column_reference WHERE column_reference.file_id = files.id AND column_reference.algorithm = {algorithmParameter} AND column_reference.superseded_at_utc IS NULL AND column_reference.digest LIKE {parameterName} ESCAPE '\\') OR EXISTS (SELECT 1 FROM file_digest_observations AS column_observation WHERE column_observation.file_id = files.id AND column_observation.algorithm = {algorithmParameter} AND column_observation.is_current = 1 AND column_observation.digest LIKE {parameterName} ESCAPE '\\'))");
        command.Parameters.AddWithValue(algorithmParameter, (int)algorithm);
        command.Parameters.AddWithValue(parameterName, "%" + EscapeLike(value.Trim()) + "%");
    }

    private static void AddIntegrityFilterPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        FileIntegrityFilter? integrityFilter)
    {
        if (!integrityFilter.HasValue)
        {
            return;
        }

        predicates.Add("(" + GetIntegrityFilterPredicate(integrityFilter.Value) + ")");
    }

    private static void AddActionFilterPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        FileActionFilter? actionFilter)
    {
        if (!actionFilter.HasValue)
        {
            return;
        }

        predicates.Add("(" + GetActionFilterPredicate(actionFilter.Value) + ")");
    }

    private static string GetFileSortExpression(FileSortColumn column) => column switch
    {
        FileSortColumn.Archive => "(SELECT name FROM archives WHERE archives.id = files.archive_id) COLLATE NOCASE",
        FileSortColumn.Folder =>
            "CASE WHEN instr(replace(relative_path, '/', '\\'), '\\') = 0 THEN '' ELSE substr(replace(relative_path, '/', '\\'), 1, length(replace(relative_path, '/', '\\')) - instr(reverse(replace(relative_path, '/', '\\')), '\\')) END COLLATE NOCASE",
        FileSortColumn.File =>
            "substr(replace(relative_path, '/', '\\'), length(replace(relative_path, '/', '\\')) - instr(reverse(replace(relative_path, '/', '\\')), '\\') + 2) COLLATE NOCASE",
        FileSortColumn.Scope => "scope_treatment",
        FileSortColumn.Size => "size",
        FileSortColumn.LastVerified =>
            "COALESCE(CAST(julianday('now') - julianday(last_verified_at_utc) AS INTEGER), 2147483647)",
        FileSortColumn.Status =>
            "CASE WHEN checksum_state = 4 THEN 1 WHEN checksum_state IN (6, 7, 8) THEN 2 WHEN presence_state = 1 THEN 3 WHEN relocation_review_state IN (1, 2) THEN 4 WHEN location_role = 1 AND current_digest IS NULL THEN 5 WHEN duplicate_state = 1 THEN 6 WHEN media_state IN (2, 4, 5, 7) THEN 7 ELSE 8 END",
        FileSortColumn.Integrity => "checksum_state",
        FileSortColumn.Media => "media_state",
        FileSortColumn.Duplicate => "duplicate_state",
        FileSortColumn.Blake3 => GetDigestSortExpression(FileDigestAlgorithm.Blake3),
        FileSortColumn.Sha256 => GetDigestSortExpression(FileDigestAlgorithm.Sha256),
        FileSortColumn.Sha512 => GetDigestSortExpression(FileDigestAlgorithm.Sha512),
        FileSortColumn.Sha1 => GetDigestSortExpression(FileDigestAlgorithm.Sha1),
        FileSortColumn.Md5 => GetDigestSortExpression(FileDigestAlgorithm.Md5),
        _ => "relative_path COLLATE NOCASE"
    };

    /// <summary>
    /// The sort prefers the active reference digest and falls back to the newest current
    /// observation. Files with neither sort as the empty string, so they come first when ascending.
    /// </summary>
    private static string GetDigestSortExpression(FileDigestAlgorithm algorithm) =>
        $"COALESCE((SELECT digest FROM file_digest_references WHERE file_id = files.id AND algorithm = {(int)algorithm} AND superseded_at_utc IS NULL LIMIT 1), (SELECT digest FROM file_digest_observations WHERE file_id = files.id AND algorithm = {(int)algorithm} AND is_current = 1 ORDER BY observed_at_utc DESC LIMIT 1), '') COLLATE NOCASE";

    public async Task ApproveFileAsync(
        FileIntegrityRecord file,
        ApprovedVersionChange change,
        CancellationToken cancellationToken)
    {
        // The writer is acquired before the connection and transaction, so approvals serialise
        // with other writes. Disposal runs in reverse order: the transaction, then the connection,
        // then the writer.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken)
            .ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The file row, its digest evidence and the audit event are committed together. Leaving
        // early before CommitAsync disposes the transaction uncommitted, which rolls all three
        // back.
        await using SqliteTransaction transaction = connection.BeginTransaction();

        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await PersistProjectedDigestEvidenceAsync(
            connection,
            transaction,
            file,
            change.Reason,
            cancellationToken).ConfigureAwait(false);
        // The audit event is stamped with change.ApprovedAtUtc rather than the time of writing.
        // The previous and approved digests in its payload come from the change, not from the
        // stored row.
        await InsertAuditEventAsync(
            connection,
            transaction,
            "file.approved",
            file.ArchiveId,
            file.Id,
            new
            {
                previousDigest = change.PreviousDigest,
                approvedDigest = change.ApprovedDigest,
                previousSha256 = change.PreviousSha256?.Value,
                approvedSha256 = change.ApprovedSha256?.Value,
                reason = change.Reason
            },
            change.ApprovedAtUtc,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
