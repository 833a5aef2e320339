/*
 * Immutable records for restoring a file from a peer archive: the request, an optional review of
 * both files with their roots and digest references, and a candidate source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Review defaults to null, so a request can be built without a prepared review.
/// </summary>
public sealed record PeerRestoreRequest(
    Guid TargetArchiveId,
    Guid TargetFileId,
    Guid SourceArchiveId,
    Guid SourceFileId,
    bool ValidateMedia,
    DateTimeOffset ConfirmedAtUtc,
    ArchiveRestoreReview? Review = null);

public sealed record ArchiveRestoreReview(
    ReviewedArchiveFile Target,
    ReviewedArchiveFile Source,
    string TargetRoot,
    string SourceRoot,
    IReadOnlyList<FileDigestReference> TargetReferences,
    IReadOnlyList<FileDigestReference> SourceReferences);

/// <summary>
/// Pairs a file and its archive with digest references, a restorability flag and a notice.
/// </summary>
public sealed record ArchiveRestoreCandidate(
    FileIntegrityRecord File,
    ArchiveCatalog Archive,
    IReadOnlyList<FileDigestReference> References,
    bool CanRestore,
    OperationNotice Notice);
