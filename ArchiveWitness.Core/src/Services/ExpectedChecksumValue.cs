/*
 * Records for one parsed checksum line, for the result of parsing a whole sidecar, and for
 * resolving an expected value to a target path with a notice.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public sealed record ExpectedChecksumValue(
    FileDigestValue Checksum,
    string? RelativePath,
    int SourceLine);

public sealed record ExpectedChecksumParseResult(
    IReadOnlyList<ExpectedChecksumValue> Values,
    IReadOnlyList<OperationNotice> Errors,
    bool Requires64HexAlgorithmChoice = false)
{
    /// <summary>
    /// A result is invalid if it has any error, a pending 64-digit algorithm choice, or no values.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && !Requires64HexAlgorithmChoice && Values.Count > 0;
}

public sealed record SidecarTargetResolution(
    ExpectedChecksumValue Expected,
    string TargetPath,
    bool IsResolved,
    OperationNotice Notice);
