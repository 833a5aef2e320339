/*
 * Pairs a proposed comparison action with its alternatives and a notice.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Services;

public sealed record ComparisonProposal(
    ComparisonAction Action,
    IReadOnlyList<ComparisonAction> Choices,
    OperationNotice Notice);
