/*
 * Applies a file scope policy to one archive. It loads the archive's files, then, under the
 * database writer and one transaction, optionally stores the policy's default treatment and
 * ordered rules, re-evaluates and rewrites each file's treatment, and records an audit event.
 * After commit it releases the writer before refreshing duplicate states, and it returns the
 * per-treatment counts.
 */
using System.Data;
using System.Runtime.CompilerServices;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IArchiveDuplicateCatalogStore, IAtomicDuplicateAcceptanceStore, IArchiveContentCheckpointStore, IArchiveCloneCheckpointStore, IArchiveRemovalCheckpointStore, IArchiveRestoreCandidateStore, IFileDigestStore, IChecksumManifestStore, IChecksumManifestProgressStore, IFileScopeStore, IMediaEvidenceStore, IMediaValidationCheckpointStore, IMetadataRefreshCatalogStore, IFileFinderStore, IBulkCatalogDecisionStore, IArchiveSyncEvidenceCheckpointStore
{
    /// <summary>
    /// When persistExplicitPolicy is false, the archive row and rule table are left untouched: the
    /// policy is only evaluated against the files and audited as an applied inherited default.
    /// </summary>
    public async Task<FileScopePolicyChangeResult> SetArchiveFileScopePolicyAsync(
        Guid archiveId,
        FileScopePolicy policy,
        bool persistExplicitPolicy,
        DateTimeOffset changedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // The normalized policy is used both for storage and for evaluation, so the rules that are
        // persisted match the rules applied to the files.
        policy = policy.Normalize();
        // The files are read through the inner store before the writer is acquired, so this
        // snapshot is taken outside the transaction below.
        var files = await _inner.GetFilesForArchiveAsync(archiveId, cancellationToken).ConfigureAwait(false);
        // The writer is disposed explicitly after commit, so the duplicate refresh at the end does
        // not run while it is held.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (var transaction = connection.BeginTransaction())
        {
            if (persistExplicitPolicy)
            {
                await using (var policyCommand = connection.CreateCommand())
                {
                    policyCommand.Transaction = transaction;
                    policyCommand.CommandText = "UPDATE archives SET default_file_scope_treatment = $treatment WHERE id = $archiveId;";
                    policyCommand.Parameters.AddWithValue("$treatment", (int)policy.DefaultTreatment);
                    policyCommand.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
                    // A row count other than one means no archive row matched the id. Throwing
                    // before commit disposes the transaction uncommitted, so none of its writes
                    // persist.
                    if (await policyCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                        throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyArchiveFileScopePolicyCoreAsync_TheArchiveNoLonger_Text, false));
                }

                // The existing rules are deleted and then reinserted, so the stored set equals the
                // policy's list rather than a merge with earlier rules.
                await using (var deleteCommand = connection.CreateCommand())
                {
                    deleteCommand.Transaction = transaction;
                    deleteCommand.CommandText = "DELETE FROM archive_file_scope_rules WHERE archive_id = $archiveId;";
                    deleteCommand.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
                    await deleteCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                for (var index = 0; index < policy.Rules.Count; index++)
                {
                    var rule = policy.Rules[index];
                    await using var insertCommand = connection.CreateCommand();
                    insertCommand.Transaction = transaction;
                    insertCommand.CommandText = "INSERT INTO archive_file_scope_rules(archive_id, ordinal, pattern, treatment) VALUES ($archiveId, $ordinal, $pattern, $treatment);";
                    insertCommand.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
                    // The loop index becomes the ordinal, which keeps the rule order: three rules
                    // are stored with ordinals 0, 1 and 2.
                    insertCommand.Parameters.AddWithValue("$ordinal", index);
                    insertCommand.Parameters.AddWithValue("$pattern", rule.Pattern);
                    insertCommand.Parameters.AddWithValue("$treatment", (int)rule.Treatment);
                    await insertCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var effectiveCount = 0;
            var retainedCount = 0;
            var ignoredCount = 0;
            foreach (var file in files)
            {
                // Managed manifest files are always Protected, whatever the rules say. All other
                // paths are evaluated by the policy with the flag set to true.
                var treatment = file.IsManagedManifest ? FileScopeTreatment.Protected : policy.Evaluate(file.RelativePath, true);
                file.SetScopeTreatment(treatment);
                // The counts are taken from the value stored on the file after it is set. A
                // treatment outside these three cases is still written but is not counted.
                switch (file.ScopeTreatment)
                {
                    case FileScopeTreatment.Protected: effectiveCount++; break;
                    case FileScopeTreatment.InventoryOnly: retainedCount++; break;
                    case FileScopeTreatment.Excluded: ignoredCount++; break;
                }
                await UpdateFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
            }

            // The event name and reason tell an explicit change apart from an inherited default.
            // The payload records the rules as strings along with the three counts.
            await InsertAuditEventAsync(connection, transaction,
                persistExplicitPolicy ? "archive.file_scope.changed" : "archive.file_scope.inherited_default_applied",
                archiveId, null,
                new
                {
                    defaultTreatment = policy.DefaultTreatment.ToString(),
                    rules = policy.Rules.Select(rule => new { rule.Pattern, Treatment = rule.Treatment.ToString() }).ToArray(),
                    effectiveCount, retainedCount, ignoredCount,
                    reason = persistExplicitPolicy ? LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyArchiveFileScopePolicyCoreAsync_TheArchiveSExplicit_Text, false) : LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyArchiveFileScopePolicyCoreAsync_TheCurrentGlobalFile_Text, false)
                }, changedAtUtc, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            await writer.DisposeAsync().ConfigureAwait(false);
            // The duplicate refresh runs after commit, outside this transaction, so a failure here
            // leaves the scope changes already saved.
            await RefreshDuplicateStatesAsync(archiveId, cancellationToken).ConfigureAwait(false);
            return new FileScopePolicyChangeResult(effectiveCount, retainedCount, ignoredCount);
        }
    }

}
