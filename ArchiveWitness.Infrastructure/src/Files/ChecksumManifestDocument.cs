/*
 * Loads a checksum manifest file into a record holding its parsed entries, candidate check times,
 * parse errors and a flag showing whether the digest algorithm stayed undecided. InspectAsync
 * reads the file on a worker thread and takes a first algorithm guess from the extension. When
 * that gives nothing and some unlabelled entries have 64 hex digits, it reparses using a header
 * comment, the entries' own algorithms or the caller's hint. ReadAsync runs InspectAsync and then
 * RequireValidEntries. ResolveTime later picks one check time from the gathered choices according
 * to an import profile.
 */
using System.Text.RegularExpressions;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

public sealed record ChecksumManifestDocument(
    IReadOnlyList<ChecksumManifestEntry> Entries,
    ManifestTimeChoices Times,
    bool RequiresAlgorithmChoice,
    IReadOnlyList<string> Errors)
{
    public (DateTimeOffset Value, ManifestTimeSource Source) ResolveTime(
        ManifestImportProfile profile)
    {
        // An Automatic source with a set CheckTimeUtc becomes Custom, so the profile's explicit
        // time is used; any other source, or Automatic without a time, passes through unchanged.
        var choice = profile.TimeSource != ManifestTimeSource.Automatic
            || !profile.CheckTimeUtc.HasValue
            ? profile.TimeSource
            : ManifestTimeSource.Custom;
        return Times.Resolve(new ManifestTimeSelection(choice, profile.CheckTimeUtc));
    }

    public static async Task<ChecksumManifestDocument> ReadAsync(
        string path, FileDigestAlgorithm? hint, CancellationToken token)
    {
        var document = await InspectAsync(path, hint, token).ConfigureAwait(false);
        document.RequireValidEntries();
        return document;
    }

    public void RequireValidEntries()
    {
        // Only the first 20 errors go into the message, joined by newlines, and errors are checked
        // before the empty-entries case.
        if (Errors.Count > 0)
            throw new InvalidOperationException(string.Join("\n", Errors.Take(20)));
        if (Entries.Count == 0)
            throw new InvalidOperationException(
                LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestDocument_RequireValidEntries_ThisFileContainsNo_Text, false));
    }

    public static Task<ChecksumManifestDocument> InspectAsync(
        string path, FileDigestAlgorithm? hint, CancellationToken token)
        => Task.Run(async () =>
        {
            var info = new FileInfo(path);
            // Missing files and files over 100 MiB (104,857,600 bytes) are rejected before any
            // text is read.
            if (!info.Exists || info.Length > 100L * 1024 * 1024)
                throw new InvalidOperationException(
                    LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestDocument_InspectAsync_ChooseAnExistingChecksum_Text, false));
            var length = info.Length;
            var write = info.LastWriteTimeUtc;
            var created = info.CreationTimeUtc;
            var text = await File.ReadAllTextAsync(path, token).ConfigureAwait(false);
            // Refresh reloads the metadata, so a length or write time that differs from the values
            // captured before reading shows the file changed during the read, and the text is
            // refused.
            info.Refresh();
            if (info.Length != length || info.LastWriteTimeUtc != write)
                throw new InvalidOperationException(
                    LegacyOperationText.Template(OperationReason.Comparison_ChecksumManifestDocument_InspectAsync_TheChecksumFileChanged_Text, false));
            var fileExtension = Path.GetExtension(path);
            // Extension matching ignores case; an unknown or missing extension gives null, which
            // is passed to Parse.
            var extensionAlgorithm = fileExtension.ToLowerInvariant() switch
            {
                ".sha256" => FileDigestAlgorithm.Sha256,
                ".b3" or ".blake3" => FileDigestAlgorithm.Blake3,
                ".sha512" => FileDigestAlgorithm.Sha512,
                ".sha1" => FileDigestAlgorithm.Sha1,
                ".md5" => FileDigestAlgorithm.Md5,
                _ => (FileDigestAlgorithm?)null
            };
            var manifest = ChecksumManifest.Parse(
                text,
                extensionAlgorithm);
            var ambiguous = false;
            // A 64-hex-digit digest fits both SHA-256 and BLAKE3, so this block runs only when the
            // extension settled nothing.
            if (!extensionAlgorithm.HasValue && manifest.HasUnlabelled64HexEntries)
            {
                var distinct = manifest.Entries
                    .Select(entry => entry.Algorithm)
                    .Where(algorithm => algorithm is FileDigestAlgorithm.Sha256 or FileDigestAlgorithm.Blake3)
                    .Distinct()
                    .ToArray();
                // This matches whole comment lines such as "# algorithm: SHA-256" or "; BLAKE3
                // checksums" that name the format explicitly.
                var explicitFormats = Regex.Matches(
                        text,
                        @"^[ \t]*[#;][ \t]*(?:algorithm[ \t]*[:=][ \t]*)?(?<type>SHA-?256|BLAKE3)(?:[ \t]+checksums)?[ \t]*\r?$",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant)
                    .Select(header => header.Groups["type"].Value.Equals("BLAKE3", StringComparison.OrdinalIgnoreCase)
                        ? FileDigestAlgorithm.Blake3
                        : FileDigestAlgorithm.Sha256)
                    .Distinct()
                    .ToArray();
                // A single named header format wins; with no header, a single algorithm among the
                // parsed SHA-256 or BLAKE3 entries is used. Headers naming both formats give null
                // and mark the document ambiguous.
                var detected = explicitFormats.Length == 1 ? explicitFormats[0]
                    : explicitFormats.Length == 0 && distinct.Length == 1 ? distinct[0]
                    : (FileDigestAlgorithm?)null;
                ambiguous = !detected.HasValue;
                // The hint applies only when detection failed. The reparse runs only for SHA-256
                // or BLAKE3, so any other hint keeps the first parse.
                var effective = detected ?? hint;
                if (effective is FileDigestAlgorithm.Sha256 or FileDigestAlgorithm.Blake3)
                    manifest = ChecksumManifest.Parse(
                        text,
                        effective);
            }
            // The time candidates are a time stated in the text, one taken from the file name, and
            // the write and creation times captured before reading.
            var times = new ManifestTimeChoices(
                ManifestTimePolicy.DetectStatedTime(text),
                ManifestTimePolicy.DetectFilenameTime(info.Name),
                write,
                created);
            return new ChecksumManifestDocument(
                manifest.Entries, times, ambiguous, manifest.Errors);
        }, token);
}
