/*
 * Immutable progress report pairing a restore stage with its notice.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record ArchiveRestoreProgress(
    ArchiveRestoreStage Stage,
    OperationNotice Notice);
