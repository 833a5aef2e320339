/*
 * Defines two immutable records: one holding a persisted job's definition, state, progress figures
 * and timestamps, and one holding a page of such job records with a total count and an offset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Record equality compares ArchiveIds and ResourceKeys by list reference, not by contents.
/// StartedAtUtc and CompletedAtUtc may be null. ResumePromptSuppressed is the only optional
/// parameter and is false when omitted.
/// </summary>
public sealed record PersistentJobRecord(
    Guid Id,
    string Kind,
    int DefinitionVersion,
    string Name,
    PersistentJobState State,
    string DefinitionJson,
    IReadOnlyList<Guid> ArchiveIds,
    IReadOnlyList<string> ResourceKeys,
    long ChangesMask,
    long DependsOnMask,
    string StartMessage,
    string CurrentMessage,
    string Progress,
    string Throughput,
    string Eta,
    double ProgressPercent,
    bool IsIndeterminate,
    long TotalItems,
    long CompletedItems,
    long FailedItems,
    long TotalBytes,
    long CompletedBytes,
    string CurrentItemKey,
    string CurrentPath,
    bool ShowFailureDialog,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string ApplicationVersion,
    string LogFilePath,
    bool ResumePromptSuppressed = false);

/// <summary>
/// Pairs a slice of job records with a total count and the offset at which the slice starts.
/// </summary>
public sealed record PersistentJobPage(
    IReadOnlyList<PersistentJobRecord> Records,
    long TotalCount,
    int Offset);
