/*
 * Declares the contracts a resumable job uses. A commit record describes one checkpointed file
 * action with its approval and optional digests. A control interface offers pause checks, skip
 * requests and begin/end calls around the current item. Two exceptions signal a pause. The
 * interface's default members make interruption blocking and resource claims no-ops for
 * implementers that do not override them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record ArchiveContentCheckpointCommit(
    PersistentJobItemRecord Item,
    ArchiveContentCheckpointAction Action,
    FileIntegrityRecord File,
    ApprovedVersionChange Approval,
    DateTimeOffset OccurredAtUtc,
    IReadOnlyList<FileDigestValue>? Digests = null,
    DateTimeOffset? CalculatedAtUtc = null,
    string? EvidenceSource = null);

public interface IResumableJobControl
{
    bool IsPauseRequested { get; }

    void SetInterruptionBlocked(bool blocked) { }

    CancellationToken BeginCurrentItem(CancellationToken jobCancellationToken);
    void EndCurrentItem();

    bool ConsumeSkipCurrentItemRequest();

    Task AddResourceClaimsAsync(
        IReadOnlyList<ResourceClaimDefinition> claims,
        CancellationToken cancellationToken) => Task.CompletedTask;
}

public class JobPauseRequestedException : Exception
{
    public JobPauseRequestedException(string? message = null)
        : base(message ?? LegacyOperationText.Template(OperationReason.Inventory_ResumableArchiveScanContracts_JobPauseRequestedException_TheJobPausedCompleted_Text)) { }
}

public sealed class DelicateDrivePauseRequestedException : JobPauseRequestedException
{
    /// <summary>
    /// The user message is built from the escalation for the affected path before the base
    /// exception is constructed.
    /// </summary>
    public DelicateDrivePauseRequestedException(DelicateDriveEscalation escalation, string affectedPath)
        : base(escalation.BuildUserMessage(affectedPath))
    {
        Escalation = escalation;
        AffectedPath = affectedPath;
    }

    public DelicateDriveEscalation Escalation { get; }
    public string AffectedPath { get; }
}
