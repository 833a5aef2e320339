/*
 * Translates a column filter object into SQL WHERE fragments and their bound parameters on one
 * SqliteCommand. AddColumnFilterPredicates runs each filter through a helper that appends a
 * predicate string to the shared list and adds matching parameters to the command. Each helper
 * returns without adding anything when its input is null or empty, so an unset filter leaves the
 * query unrestricted. Parameter prefixes differ per call, which keeps the names unique within one
 * command.
 */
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
    /// <summary>
    /// Filters are handled one after another, and each helper that fires adds its own predicate
    /// string to the list.
    /// </summary>
    private static void AddColumnFilterPredicates(ICollection<string> predicates, SqliteCommand command, FileColumnFilterCriteria filters, FileSearchQuery query)
    {
        if (filters is null)
        {
            return;
        }

        // Archive ids are formatted with the "D" format before binding. The enum-based filters
        // below are bound as their integer values.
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
        // The action filter also receives the query, unlike the other filters, which read only
        // from the filter object.
        AddActionSetPredicate(predicates, command, filters.ActionStates, query);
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
        // Duplicates are removed before numbering, so values [3, 3, 5] bind only $columnScope0 and
        // $columnScope1.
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

        // With two values, the result reads "scope_treatment IN ($columnScope0, $columnScope1)".
        predicates.Add($"{expression} IN ({string.Join(", ", names)})");
    }

    private static void AddLikePredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        string expression,
        string parameterName,
        string? value)
    {
        // Whitespace-only text counts as no filter. Other text is trimmed before matching.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The ESCAPE clause makes backslash the LIKE escape character for the value that
        // EscapeLike produces.
        predicates.Add($"{expression} LIKE {parameterName} ESCAPE '\\'");
        // Wrapping the value in % on both sides gives a contains match, so "tax" matches "2020 tax
        // return".
        command.Parameters.AddWithValue(parameterName, "%" + EscapeLike(value.Trim()) + "%");
    }

    private static void AddFolderPrefixPredicate(
        ICollection<string> predicates,
        SqliteCommand command,
        IReadOnlyList<string>? prefixes)
    {
        // Input such as " /Photos/2020/ " becomes "Photos\2020". Entries that become empty are
        // dropped, and entries differing only in case are kept once.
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
            // Each term matches the folder itself, ignoring case, or any path beneath it.
            terms.Add(
                $"({FolderExpression} = {exactName} COLLATE NOCASE OR {NormalizedPathExpression} LIKE {descendantName} ESCAPE '\\')");
            command.Parameters.AddWithValue(exactName, normalized[index]);
            command.Parameters.AddWithValue(
                descendantName,
                EscapeLike(normalized[index]) + "\\\\%");
        }

        // The outer parentheses keep the OR between folder terms grouped when the predicates are
        // combined.
        predicates.Add("(" + string.Join(" OR ", terms) + ")");
    }
}
