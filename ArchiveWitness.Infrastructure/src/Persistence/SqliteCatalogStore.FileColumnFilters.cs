/*
 * Builds the SQL that SqliteCatalogStore uses to filter and sort file rows. The Add methods append
 * conditions to a shared predicate collection and bind any values they need on the same
 * SqliteCommand; the Get methods and AcceptancePredicate return bare SQL text. Integrity, action,
 * acceptance and missing-checksum rules are written over the files table's state columns plus
 * EXISTS lookups in file_digest_references, where a reference counts only while superseded_at_utc
 * is NULL. Enum values are inlined as integer literals, while extension, digest text, range and
 * age values are bound as parameters.
 */
using System.Globalization;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore
{
    /// <summary>
    /// Matches files whose name ends in any of the given extensions. Input is trimmed, stripped of
    /// leading dots, lowercased and de-duplicated, so " .JPG" and "jpg" become the single entry
    /// "jpg". It is bound as $extension0 with "%" plus EscapeLike(".jpg") and compared against the
    /// lowercased file name. An entry that is empty after normalizing, such as ".", instead matches
    /// names with no dot at all.
    /// </summary>
    private static void AddExtensionPredicate(ICollection<string> predicates, SqliteCommand command, IReadOnlyList<string> extensions)
    {
        string[] normalized = [.. (extensions ?? []).Select(value => value.Trim().TrimStart('.').ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase)];
        // An empty or null list adds no condition, rather than one that excludes everything.
        if (normalized.Length == 0)
        {
            return;
        }

        var alternatives = new string[normalized.Length];
        for (var index = 0; index < normalized.Length; index++)
        {
            if (normalized[index].Length == 0)
            {
                // The reversed name holds no dot only when the name has none, so "README" matches
                // and "notes.txt" does not.
                alternatives[index] = string.Create(CultureInfo.CurrentCulture, $"instr(reverse({FileNameExpression}), '.') = 0");
                continue;
            }

            var parameter = $"$extension{index}";
            alternatives[index] = string.Create(CultureInfo.CurrentCulture, $"lower({FileNameExpression}) LIKE {parameter} ESCAPE '\\'");
            // Only the end of the name is tested, so "%.gz" matches "archive.tar.gz" while "%.tar"
            // does not.
            command.Parameters.AddWithValue(parameter, "%" + EscapeLike("." + normalized[index]));
        }

        // The alternatives are ORed inside one pair of parentheses so they stay grouped beside the
        // other predicates.
        predicates.Add("(" + string.Join(" OR ", alternatives) + ")");
    }

    /// <summary>
    /// Adds an inclusive lower bound, upper bound or both on the given expression, each as its own
    /// predicate; a null bound adds nothing, so with both null the range is open.
    /// </summary>
    private static void AddRangePredicate<T>(ICollection<string> predicates, SqliteCommand command, string expression, string minimumParameter, T? minimum, string maximumParameter, T? maximum) where T : struct
    {
        if (minimum is not null)
        {
            predicates.Add(expression + " >= " + minimumParameter);
            command.Parameters.AddWithValue(minimumParameter, minimum.Value);
        }

        if (maximum is not null)
        {
            predicates.Add(expression + " <= " + maximumParameter);
            command.Parameters.AddWithValue(maximumParameter, maximum.Value);
        }
    }

    /// <summary>
    /// Selects files in any of the chosen integrity states; repeats are dropped before the OR list
    /// is built, and an empty or null list adds nothing.
    /// </summary>
    private static void AddIntegritySetPredicate(ICollection<string> predicates, SqliteCommand command, IReadOnlyList<FileIntegrityFilter> states)
    {
        FileIntegrityFilter[] selectedStates = [.. (states ?? []).Distinct()];
        if (selectedStates.Length == 0)
        {
            return;
        }

        List<string> alternatives = [.. selectedStates.Select(GetIntegrityFilterPredicate)];
        predicates.Add("(" + string.Join(" OR ", alternatives) + ")");
    }

    /// <summary>
    /// True while the file has at least one digest reference that has not been superseded; the
    /// integrity and action filters treat this as an established checksum.
    /// </summary>
    private const string ActiveReference = "EXISTS (SELECT 1 FROM file_digest_references AS filter_reference WHERE filter_reference.file_id = files.id AND filter_reference.superseded_at_utc IS NULL)";
    /// <summary>
    /// Checksum states meaning the file could not be hashed reliably, as a comma-separated integer
    /// list for IN clauses.
    /// </summary>
    private static readonly string Unreadable = $"{(int)ChecksumState.Unreadable}, {(int)ChecksumState.ChangedDuringRead}, {(int)ChecksumState.Failed}";
    /// <summary>
    /// ProtectedPresent covers protected rows that are present; ExpectedProtectedPresent also
    /// requires the expected location role.
    /// </summary>
    private static readonly string ProtectedPresent = $"scope_treatment = {(int)FileScopeTreatment.Protected} AND presence_state = {(int)PresenceState.Present}";
    private static readonly string ExpectedProtectedPresent = $"scope_treatment = {(int)FileScopeTreatment.Protected} AND location_role = {(int)LocationRole.Expected} AND presence_state = {(int)PresenceState.Present}";

    /// <summary>
    /// For protected, present rows the first five arms do not overlap. Unreadable checksum states
    /// go to Unreadable. Readable rows without an active reference go to NotEstablished. Rows with
    /// one go to Match or Mismatch only when verification is current and the state agrees, and
    /// otherwise to CheckNeeded. Missing covers protected rows that are absent, and unprotected
    /// rows match no arm. An unknown value throws ArgumentOutOfRangeException.
    /// </summary>
    private static string GetIntegrityFilterPredicate(FileIntegrityFilter state)
    {
        return state switch
        {
            FileIntegrityFilter.NotEstablished => $"({ProtectedPresent} AND checksum_state NOT IN ({Unreadable}) AND NOT {ActiveReference})",
            FileIntegrityFilter.CheckNeeded => $"({ProtectedPresent} AND checksum_state NOT IN ({Unreadable}) AND {ActiveReference} AND (verification_requirement <> {(int)VerificationRequirement.Current} OR checksum_state NOT IN ({(int)ChecksumState.Match}, {(int)ChecksumState.Mismatch})))",
            FileIntegrityFilter.Match => $"({ProtectedPresent} AND {ActiveReference} AND verification_requirement = {(int)VerificationRequirement.Current} AND checksum_state = {(int)ChecksumState.Match})",
            FileIntegrityFilter.Mismatch => $"({ProtectedPresent} AND {ActiveReference} AND verification_requirement = {(int)VerificationRequirement.Current} AND checksum_state = {(int)ChecksumState.Mismatch})",
            FileIntegrityFilter.Unreadable => $"({ProtectedPresent} AND checksum_state IN ({Unreadable}))",
            FileIntegrityFilter.Missing => $"(scope_treatment = {(int)FileScopeTreatment.Protected} AND presence_state = {(int)PresenceState.Missing})",
            _ => throw new ArgumentOutOfRangeException(nameof(state)),
        };
    }

    /// <summary>
    /// Keeps files whose last verification age in whole days lies within the given bounds, both
    /// inclusive. The julianday difference is cast to INTEGER, which truncates, so a file verified
    /// 2.9 days ago counts as 2. Never-verified rows fail the age test and are ORed back in,
    /// regardless of bounds, only when IncludeUnestablishedIntegrity is set.
    /// </summary>
    private static void AddVerificationAgePredicate(ICollection<string> predicates, SqliteCommand command, FileColumnFilterCriteria filters)
    {
        // With neither bound set nothing is added, so IncludeUnestablishedIntegrity alone has no
        // effect here.
        if (filters.MinimumVerificationAgeDays is null && filters.MaximumVerificationAgeDays is null)
        {
            return;
        }

        // The IS NOT NULL test makes the age part false, rather than NULL, for rows never
        // verified.
        List<string> agePredicates = ["last_verified_at_utc IS NOT NULL"];
        if (filters.MinimumVerificationAgeDays is { } minimum)
        {
            agePredicates.Add("CAST(julianday('now') - julianday(last_verified_at_utc) AS INTEGER) >= $minimumVerificationAge");
            command.Parameters.AddWithValue("$minimumVerificationAge", minimum);
        }

        if (filters.MaximumVerificationAgeDays is { } maximum)
        {
            agePredicates.Add("CAST(julianday('now') - julianday(last_verified_at_utc) AS INTEGER) <= $maximumVerificationAge");
            command.Parameters.AddWithValue("$maximumVerificationAge", maximum);
        }

        var agePredicate = "(" + string.Join(" AND ", agePredicates) + ")";
        predicates.Add(filters.IncludeUnestablishedIntegrity
            ? "(" + agePredicate + " OR last_verified_at_utc IS NULL)"
            : agePredicate);
    }

    /// <summary>
    /// Works like AddIntegritySetPredicate for action states; the query is passed on because
    /// AddMissingChecksums reads its digest policy context.
    /// </summary>
    private static void AddActionSetPredicate(ICollection<string> predicates, SqliteCommand command, IReadOnlyList<FileActionFilter> states, FileSearchQuery query)
    {
        FileActionFilter[] selectedStates = [.. (states ?? []).Distinct()];
        if (selectedStates.Length == 0)
        {
            return;
        }

        List<string> alternatives = [.. selectedStates.Select(state => GetActionFilterPredicate(state, query))];
        predicates.Add("(" + string.Join(" OR ", alternatives) + ")");
    }

    /// <summary>
    /// Unlike the integrity arms, action arms can overlap: a missing row with an unreadable
    /// checksum state matches both Missing and RecoverOrRetry. Blank is built by recursion,
    /// negating the OR of every other enum value's predicate, so it matches rows that need no
    /// action, and any added FileActionFilter value joins that list automatically. A value with no
    /// arm throws ArgumentOutOfRangeException, both alone and through Blank.
    /// </summary>
    private static string GetActionFilterPredicate(FileActionFilter state, FileSearchQuery query)
    {
        return state switch
        {
            FileActionFilter.AcceptCurrentVersion => $"({ExpectedProtectedPresent} AND current_digest IS NOT NULL AND approved_digest IS NOT NULL AND (approved_digest <> current_digest OR approved_digest_algorithm <> current_digest_algorithm) AND verification_requirement = {(int)VerificationRequirement.Current})",
            FileActionFilter.ChecksumMismatch => $"(presence_state = {(int)PresenceState.Present} AND checksum_state = {(int)ChecksumState.Mismatch} AND verification_requirement = {(int)VerificationRequirement.Current})",
            FileActionFilter.RecoverOrRetry => $"(checksum_state IN ({Unreadable}))",
            FileActionFilter.Missing => $"(presence_state = {(int)PresenceState.Missing})",
            FileActionFilter.ReviewMoveOrRename => $"(location_role = {(int)LocationRole.ObservedOnly} AND related_expected_file_id IS NOT NULL AND relocation_review_state IN ({(int)RelocationReviewState.Pending}, {(int)RelocationReviewState.Deferred}))",
            FileActionFilter.CheckUnexpectedFile => $"(scope_treatment = {(int)FileScopeTreatment.Protected} AND location_role = {(int)LocationRole.ObservedOnly} AND presence_state = {(int)PresenceState.Present} AND current_digest IS NULL)",
            FileActionFilter.AcceptLocation => $"(location_role = {(int)LocationRole.ObservedOnly} AND presence_state = {(int)PresenceState.Present} AND relocation_review_state IN ({(int)RelocationReviewState.None}, {(int)RelocationReviewState.Rejected}) AND (scope_treatment = {(int)FileScopeTreatment.InventoryOnly} OR current_digest IS NOT NULL))",
            FileActionFilter.SaveChecksum => $"({ExpectedProtectedPresent} AND approved_digest IS NULL AND NOT {ActiveReference})",
            FileActionFilter.CheckIntegrity => $"({ExpectedProtectedPresent} AND {ActiveReference} AND (approved_digest IS NULL OR (verification_requirement <> {(int)VerificationRequirement.Current} AND checksum_state <> {(int)ChecksumState.Mismatch})))",
            FileActionFilter.ReviewDuplicate => $"(duplicate_state = {(int)DuplicateState.Unauthorized})",
            FileActionFilter.MediaProblem => $"(media_state IN ({(int)MediaState.Invalid}, {(int)MediaState.Failed}, {(int)MediaState.TimedOut}, {(int)MediaState.Incomplete}))",
            FileActionFilter.AddMissingChecksums => GetMissingConfiguredChecksumsPredicate(query),
            FileActionFilter.Blank => "NOT (" + string.Join(" OR ", Enum.GetValues<FileActionFilter>().Where(candidate => candidate != FileActionFilter.Blank).Select(candidate => GetActionFilterPredicate(candidate, query))) + ")",
            _ => throw new ArgumentOutOfRangeException(nameof(state)),
        };
    }

    /// <summary>
    /// The files a bulk acceptance applies to, by the file rows' rules (CanAcceptMissing,
    /// CanAcceptAsExpected, CanAcceptLocationAndSaveChecksum) and the accept-current-version action.
    /// </summary>
    private static string AcceptancePredicate(FileAcceptanceFilter filter, FileSearchQuery query)
    {
        // LocationsAndChecksums is Locations narrowed to protected rows, so it always selects a
        // subset of Locations; CurrentVersions reuses the action predicate, so bulk acceptance and
        // the action filter pick the same rows.
        return filter switch
        {
            FileAcceptanceFilter.Removals => $"(location_role = {(int)LocationRole.Expected} AND presence_state = {(int)PresenceState.Missing})",
            FileAcceptanceFilter.Locations => $"(location_role = {(int)LocationRole.ObservedOnly} AND presence_state = {(int)PresenceState.Present} AND duplicate_state = {(int)DuplicateState.Unique} AND relocation_review_state IN ({(int)RelocationReviewState.None}, {(int)RelocationReviewState.Rejected}) AND (scope_treatment = {(int)FileScopeTreatment.InventoryOnly} OR (scope_treatment = {(int)FileScopeTreatment.Protected} AND current_digest IS NOT NULL AND verification_requirement = {(int)VerificationRequirement.Current})))",
            FileAcceptanceFilter.LocationsAndChecksums => $"({AcceptancePredicate(FileAcceptanceFilter.Locations, query)} AND scope_treatment = {(int)FileScopeTreatment.Protected})",
            FileAcceptanceFilter.CurrentVersions => GetActionFilterPredicate(FileActionFilter.AcceptCurrentVersion, query),
            _ => throw new ArgumentOutOfRangeException(nameof(filter)),
        };
    }

    /// <summary>
    /// Matches expected, present, protected files that already have an active digest reference but
    /// lack one for some algorithm their policy requires. The global list applies when the archive
    /// is in ArchivesUsingGlobalPolicy or has no rows in archive_hash_algorithms; otherwise the
    /// archive's own list applies. Example: an archive set to Sha256 and Blake3, not overridden,
    /// with a file holding only an active Sha256 reference, matches through Blake3; overridden with
    /// a global list of Sha256, the same file would not match.
    /// </summary>
    private static string GetMissingConfiguredChecksumsPredicate(FileSearchQuery query)
    {
        const string hasArchiveDigestPolicy = "EXISTS (SELECT 1 FROM archive_hash_algorithms AS configured_policy WHERE configured_policy.archive_id = files.archive_id)";
        // True when at least one of the archive's configured algorithms has no active reference
        // for the file.
        const string allArchiveDigestsPredicate = "EXISTS (SELECT 1 FROM archive_hash_algorithms AS configured_algorithm WHERE configured_algorithm.archive_id = files.archive_id AND NOT EXISTS (SELECT 1 FROM file_digest_references AS configured_reference WHERE configured_reference.file_id = files.id AND configured_reference.algorithm = configured_algorithm.algorithm AND configured_reference.superseded_at_utc IS NULL))";
        // Empty GUIDs and repeats are dropped; without a context no archive is overridden.
        Guid[] overrideArchives = [.. (query.DigestPolicyContext?.ArchivesUsingGlobalPolicy ?? []).Where(id => id != Guid.Empty).Distinct()];
        // Without a context the global list is Sha256; undefined enum values are discarded, and if
        // none remain Sha256 is used, so the OR list below is never empty.
        FileDigestAlgorithm[] globalAlgorithms = [.. (query.DigestPolicyContext?.GlobalAlgorithms ?? [FileDigestAlgorithm.Sha256]).Where(Enum.IsDefined).Distinct().DefaultIfEmpty(FileDigestAlgorithm.Sha256)];
        // With no overrides the condition is the literal 0, which SQLite treats as false, so every
        // archive with its own policy uses it; otherwise the GUIDs are inlined as quoted D-format
        // text.
        string overrideArchiveList = overrideArchives.Length == 0 ? "0" : string.Create(CultureInfo.CurrentCulture, $"files.archive_id IN ({string.Join(", ", overrideArchives.Select(id => $"'{id:D}'"))})");
        // True when the file lacks an active reference for any one of the global algorithms.
        string globalAlgorithmPredicate = "(" + string.Join(" OR ", globalAlgorithms.Select(algorithm => $"NOT EXISTS (SELECT 1 FROM file_digest_references AS configured_reference WHERE configured_reference.file_id = files.id AND configured_reference.algorithm = {(int)algorithm} AND configured_reference.superseded_at_utc IS NULL)")) + ")";
        string configuredPolicyPredicate = string.Create(CultureInfo.CurrentCulture, $"((({overrideArchiveList}) OR NOT {hasArchiveDigestPolicy}) AND {globalAlgorithmPredicate}) OR (NOT ({overrideArchiveList}) AND {hasArchiveDigestPolicy} AND {allArchiveDigestsPredicate})");
        // Files with no active reference at all are left out, so this filter only reports gaps
        // beside an existing checksum.
        return string.Create(CultureInfo.CurrentCulture, $"(scope_treatment = {(int)FileScopeTreatment.Protected} AND location_role = {(int)LocationRole.Expected} AND presence_state = {(int)PresenceState.Present} AND EXISTS (SELECT 1 FROM file_digest_references AS any_configured_reference WHERE any_configured_reference.file_id = files.id AND any_configured_reference.superseded_at_utc IS NULL) AND ({configuredPolicyPredicate}))");
    }

    /// <summary>
    /// Substring search on one algorithm's digest: a file matches when its active reference or a
    /// current observation for that algorithm contains the trimmed text, wrapped as %text% after
    /// EscapeLike. The algorithm parameter's name is parameterName plus "Algorithm", so each call
    /// on one command needs its own parameterName. SQLite's LIKE ignores ASCII case by default, so
    /// upper- and lower-case hex both match.
    /// </summary>
    private static void AddDigestTextPredicate(ICollection<string> predicates, SqliteCommand command, FileDigestAlgorithm algorithm, string parameterName, string? value)
    {
        // Null, empty or whitespace text adds no condition.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string algorithmParameter = parameterName + "Algorithm";
        predicates.Add(string.Create(CultureInfo.CurrentCulture, $"(EXISTS (SELECT 1 FROM file_digest_references AS column_reference WHERE column_reference.file_id = files.id AND column_reference.algorithm = {algorithmParameter} AND column_reference.superseded_at_utc IS NULL AND column_reference.digest LIKE {parameterName} ESCAPE '\\') OR EXISTS (SELECT 1 FROM file_digest_observations AS column_observation WHERE column_observation.file_id = files.id AND column_observation.algorithm = {algorithmParameter} AND column_observation.is_current = 1 AND column_observation.digest LIKE {parameterName} ESCAPE '\\'))"));
        command.Parameters.AddWithValue(algorithmParameter, (int)algorithm);
        command.Parameters.AddWithValue(parameterName, "%" + EscapeLike(value.Trim()) + "%");
    }

    /// <summary>
    /// Single-value form of the integrity filter; null adds nothing.
    /// </summary>
    private static void AddIntegrityFilterPredicate(ICollection<string> predicates, SqliteCommand command, FileIntegrityFilter? integrityFilter)
    {
        if (integrityFilter is null)
        {
            return;
        }

        predicates.Add("(" + GetIntegrityFilterPredicate(integrityFilter.Value) + ")");
    }

    /// <summary>
    /// Single-value form of the action filter; null adds nothing.
    /// </summary>
    private static void AddActionFilterPredicate(ICollection<string> predicates, SqliteCommand command, FileActionFilter? actionFilter, FileSearchQuery query)
    {
        if (actionFilter is null)
        {
            return;
        }

        predicates.Add("(" + GetActionFilterPredicate(actionFilter.Value, query) + ")");
    }

    private static string GetFileSortExpression(FileSortColumn column)
    {
        // Slashes become backslashes so both separators split alike. For "a/b/c.txt" the length is
        // 9 and the last backslash is sixth from the end, so Folder is substr(1, 3) = "a\b" and
        // FileName starts at 5, giving "c.txt"; a path with no separator has folder '' and its
        // whole path as name.
        const string normalizedPath = "replace(relative_path, '/', '\\')";
        // Action ranks rows 1 to 8 by the first WHEN that holds, using literal integer codes, not
        // enum casts. Checksum sorts by verification age in days, giving never-verified rows the
        // largest 32-bit integer so they sort as oldest. Any column not listed falls back to
        // relative_path.
        return column switch
        {
            FileSortColumn.Archive => "(SELECT name FROM archives WHERE archives.id = files.archive_id) COLLATE NOCASE",
            FileSortColumn.Folder => "CASE WHEN instr(" + normalizedPath + ", '\\') = 0 THEN '' ELSE substr(" + normalizedPath + ", 1, length(" + normalizedPath + ") - instr(reverse(" + normalizedPath + "), '\\')) END COLLATE NOCASE",
            FileSortColumn.FileName => "CASE WHEN instr(" + normalizedPath + ", '\\') = 0 THEN relative_path ELSE substr(" + normalizedPath + ", length(" + normalizedPath + ") - instr(reverse(" + normalizedPath + "), '\\') + 2) END COLLATE NOCASE",
            FileSortColumn.Protection => "scope_treatment",
            FileSortColumn.Size => "size",
            FileSortColumn.Integrity => "checksum_state",
            FileSortColumn.Action => "CASE WHEN checksum_state = 3 THEN 1 WHEN checksum_state IN (4, 5, 6) THEN 2 WHEN presence_state = 1 THEN 3 WHEN relocation_review_state IN (1, 2) THEN 4 WHEN location_role = 1 AND current_digest IS NULL THEN 5 WHEN duplicate_state = 1 THEN 6 WHEN media_state IN (3, 5, 6, 7) THEN 7 ELSE 8 END",
            FileSortColumn.Checksum => "COALESCE(CAST(julianday('now') - julianday(last_verified_at_utc) AS INTEGER), 2147483647)",
            FileSortColumn.Media => "media_state",
            FileSortColumn.Duplicate => "duplicate_state",
            FileSortColumn.Blake3 => GetDigestSortExpression(FileDigestAlgorithm.Blake3),
            FileSortColumn.Sha256 => GetDigestSortExpression(FileDigestAlgorithm.Sha256),
            FileSortColumn.Sha512 => GetDigestSortExpression(FileDigestAlgorithm.Sha512),
            FileSortColumn.Sha1 => GetDigestSortExpression(FileDigestAlgorithm.Sha1),
            FileSortColumn.Md5 => GetDigestSortExpression(FileDigestAlgorithm.Md5),
            _ => "relative_path COLLATE NOCASE"
        };
    }

    /// <summary>
    /// Uses the active reference digest when present, then the newest current observation, then '',
    /// so rows without a digest sort first in ascending order.
    /// </summary>
    private static string GetDigestSortExpression(FileDigestAlgorithm algorithm)
    {
        return string.Create(CultureInfo.CurrentCulture, $"COALESCE((SELECT digest FROM file_digest_references WHERE file_id = files.id AND algorithm = {(int)algorithm} AND superseded_at_utc IS NULL LIMIT 1), (SELECT digest FROM file_digest_observations WHERE file_id = files.id AND algorithm = {(int)algorithm} AND is_current = 1 ORDER BY observed_at_utc DESC LIMIT 1), '') COLLATE NOCASE");
    }
}
