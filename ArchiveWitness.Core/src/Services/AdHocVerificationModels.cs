/*
 * Turns checksum sidecars and command-line arguments into concrete inputs for a one-shot file
 * verification. SidecarTargetResolver finds conventional checksum files beside an archive, and
 * maps each parsed expected checksum to a target path inside the checksum file's directory.
 * AdHocVerificationLaunchContext.Parse scans launch arguments into initial verifier fields and
 * collects errors for options missing their values. The remaining records carry a request, its
 * outcome, and a file identity that Normalize makes comparable.
 */
namespace ArchiveWitness.Core.Services;

/// <summary>
/// Resolves concrete checksum-file paths without assigning a checksum to a sidecar first.
/// </summary>
public static class SidecarTargetResolver
{
    /// <summary>
    /// FindConventionalSidecars returns its matches in this array's order, so for "a.zip" the path
    /// "a.zip.sha256" comes before "a.zip.md5" when both exist.
    /// </summary>
    private static readonly string[] ConventionalExtensions = [".sha256", ".b3", ".blake3", ".sha512", ".sha1", ".md5"];

    /// <summary>
    /// Finds the conventional neighboring checksum files for one ordinary selected archive.
    /// </summary>
    public static IReadOnlyList<string> FindConventionalSidecars(string ordinaryFilePath, Func<string, bool>? fileExists = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ordinaryFilePath);
        // Callers can pass their own existence check in place of File.Exists.
        fileExists ??= File.Exists;
        var fullPath = Path.GetFullPath(ordinaryFilePath);

        // The extension is appended, not substituted: "C:\x\a.zip" is probed as
        // "C:\x\a.zip.sha256", "C:\x\a.zip.b3" and so on.
        return ConventionalExtensions
            .Select(extension => fullPath + extension)
            .Where(fileExists)
            .ToArray();
    }

    /// <summary>
    /// Resolves the concrete path for each parsed sidecar entry without copying or mutating checksum values.
    /// </summary>
    public static IReadOnlyList<SidecarTargetResolution> Resolve(
        string checksumFilePath,
        IReadOnlyList<ExpectedChecksumValue> values,
        Func<string, bool>? fileExists = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(checksumFilePath);
        ArgumentNullException.ThrowIfNull(values);
        fileExists ??= File.Exists;
        var fullChecksumPath = Path.GetFullPath(checksumFilePath);
        var checksumDirectory = Path.GetDirectoryName(fullChecksumPath)
                                ?? throw new ArgumentException(LegacyOperationText.Template(OperationReason.Checksums_AdHocVerificationService_Resolve_TheChecksumFileHas_Text, false), nameof(checksumFilePath));
        // The trailing separator makes the prefix test below match whole directories: with root
        // "C:\sums\", "C:\sums2\a.zip" is rejected, while a bare "C:\sums" prefix would accept it.
        // Trimming first avoids a doubled separator when the directory is a drive root.
        var directoryRoot = checksumDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
        var resolutions = new List<SidecarTargetResolution>();

        foreach (var value in values)
        {
            // An entry with no relative path targets the checksum file's own name minus its
            // extension. Otherwise forward slashes become native separators and GetFullPath
            // collapses ".." segments, so "../a.zip" resolves outside the directory and fails the
            // prefix test.
            var candidate = value.RelativePath is null
                ? ConventionalSibling(fullChecksumPath)
                : Path.GetFullPath(Path.Combine(
                    checksumDirectory,
                    value.RelativePath.Replace('/', Path.DirectorySeparatorChar)));

            // A null candidate means the checksum file's extension names no known algorithm, so no
            // sibling name can be inferred.
            if (candidate is null)
            {
                resolutions.Add(new SidecarTargetResolution(value, null, false,
                    OperationReason.Checksums_AdHocVerificationService_Resolve_TheFilenameLessChecksum_Text));
                continue;
            }
            // The containment check ignores case, and a rejected entry still gets a resolution
            // with a null path, so the output has one item per input value.
            if (!candidate.StartsWith(directoryRoot, StringComparison.OrdinalIgnoreCase))
            {
                resolutions.Add(new SidecarTargetResolution(value, null, false,
                    OperationReason.Checksums_AdHocVerificationService_Resolve_TheChecksumPathWould_Text));
                continue;
            }

            // A missing target is reported with a null path and false, under a reason distinct
            // from the containment failure.
            var exists = fileExists(candidate);
            resolutions.Add(new SidecarTargetResolution(
                value,
                exists ? candidate : null,
                exists,
                exists
                    ? value.RelativePath is null
                        ? OperationReason.Checksums_AdHocVerificationService_Resolve_ResolvedFromTheConventional_Text
                        : OperationReason.Checksums_AdHocVerificationService_Resolve_ResolvedFromTheExplicit_Text
                    : OperationReason.Checksums_AdHocVerificationService_Resolve_TheIntendedLocalTarget_Text));
        }

        return resolutions;
    }

    /// <summary>
    /// For "C:\x\a.zip.sha256" this yields "C:\x\a.zip" when the parser recognizes ".sha256", and
    /// null for an extension such as ".txt".
    /// </summary>
    private static string? ConventionalSibling(string checksumFilePath)
    {
        var extension = Path.GetExtension(checksumFilePath);
        return ExpectedChecksumParser.InferAlgorithmFromSidecarExtension(extension) is null
            ? null
            : checksumFilePath[..^extension.Length];
    }
}

/// <summary>
/// Identifies one ordinary file and the checksums to calculate for it.
/// </summary>
public sealed record AdHocVerificationRequest(
    string FilePath,
    IReadOnlyList<FileDigestAlgorithm> Algorithms,
    FileDigestValue? ExpectedChecksum = null,
    HashingOptions? Hashing = null);

/// <summary>
/// The checksum-file view's initial selection and field values.
/// </summary>
public sealed record AdHocVerificationLaunchContext(
    bool OpenVerifier,
    string? FilePath,
    string? ChecksumFilePath,
    string? ExpectedChecksumText,
    bool FindChecksumFile,
    IReadOnlyList<OperationNotice> Errors)
{
    public static AdHocVerificationLaunchContext Parse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var askedForVerifier = false;
        string? filePath = null;
        string? checksumFilePath = null;
        string? expectedChecksumText = null;
        var findChecksumFile = false;
        var errors = new List<OperationNotice>();

        for (var index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            // Options are matched case-insensitively. Every verifier option sets askedForVerifier,
            // even when its value is missing. Unrecognized options are ignored.
            switch (argument.ToLowerInvariant())
            {
                case "--ad-hoc-verify":
                    askedForVerifier = true;
                    break;
                case "--verify-file":
                    askedForVerifier = true;
                    filePath = ReadValue(arguments, ref index, argument, errors);
                    break;
                case "--checksum-file":
                    askedForVerifier = true;
                    checksumFilePath = ReadValue(arguments, ref index, argument, errors);
                    break;
                case "--expected-checksum":
                    askedForVerifier = true;
                    expectedChecksumText = ReadValue(arguments, ref index, argument, errors);
                    break;
                case "--find-checksum-file":
                    askedForVerifier = true;
                    findChecksumFile = true;
                    break;
                default:
                    // A bare argument with a sidecar extension is taken as the checksum file only
                    // if none is set yet, so the first such argument wins. A later --checksum-file
                    // still overwrites it, because that case assigns unconditionally.
                    if (!argument.StartsWith("--", StringComparison.Ordinal)
                        && IsRecognizedSidecarPath(argument)
                        && checksumFilePath is null)
                    {
                        askedForVerifier = true;
                        checksumFilePath = argument;
                    }
                    break;
            }
        }

        return new AdHocVerificationLaunchContext(
            askedForVerifier,
            filePath,
            checksumFilePath,
            expectedChecksumText,
            findChecksumFile,
            errors);
    }

    private static bool IsRecognizedSidecarPath(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".b3" or ".blake3" or ".md5" or ".sha1" or ".sha256" or ".sha512";
    }

    private static string? ReadValue(
        IReadOnlyList<string> arguments,
        ref int index,
        string option,
        ICollection<OperationNotice> errors)
    {
        // If the value is absent or looks like another option, an error is recorded and index
        // stays put. For ["--verify-file", "--find-checksum-file"], the second option is still
        // processed normally.
        if (index + 1 >= arguments.Count || arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            errors.Add(new OperationNotice(OperationReason.Checksums_AdHocVerificationService_ReadValue_RequiresAFollowingValue_Text, option));
            return null;
        }

        // Pre-incrementing consumes the value, so the loop's own increment moves past it.
        return arguments[++index];
    }
}

/// <summary>
/// The outcome of a one-shot verification.
/// </summary>
public sealed record AdHocVerificationResult(
    AdHocVerificationState State,
    string? FilePath,
    long Size,
    IReadOnlyList<FileDigestValue> CalculatedChecksums,
    FileDigestValue? ExpectedChecksum,
    TimeSpan Elapsed,
    HashResultState ReadState,
    string? Diagnostic)
{
    public bool ReusedChecksums { get; init; }
}

/// <summary>
/// Identifies one version of a file by its path, size and last write time.
/// </summary>
public sealed record AdHocFileVersion(string FilePath, long Size, DateTimeOffset LastWriteTimeUtc)
{
    /// <summary>
    /// The copy carries an absolute path and a UTC timestamp. Two captures of the same file, one
    /// through a relative path or with a different offset, then compare equal under record
    /// equality.
    /// </summary>
    public AdHocFileVersion Normalize() => this with
    {
        FilePath = Path.GetFullPath(FilePath),
        LastWriteTimeUtc = LastWriteTimeUtc.ToUniversalTime()
    };
}
