/*
 * Exercises the checksum text readers with fixed hex values. ChecksumManifest both parses and
 * writes manifest files, and ExpectedChecksumParser reads expected digests typed by a user.
 * DigestFormatDetector picks a line's format, which ManifestEntryParser then parses. The tests mix
 * GNU, BSD, SFV, comment and malformed lines and check which become entries and which become
 * errors. A bare 64-digit digest is ambiguous, so both Parse methods take an optional algorithm to
 * settle it.
 */
using ArchiveWitness.Core;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Tests;

public sealed class ChecksumParserTests
{
    /// <summary>
    /// Fixed hex strings of MD5 length (32 digits) and SHA-256 length (64 digits); the parsers only
    /// depend on their lengths and digits.
    /// </summary>
    private const string Md5 = "d41d8cd98f00b204e9800998ecf8427e";
    /// <summary>
    /// Sixty-four lower-case 'a' digits, so feeding the upper-cased form checks that digests come
    /// back lower-cased.
    /// </summary>
    private static readonly string Sha256 = new('a', 64);

    [Fact]
    public void ChecksumManifest_Parse_ReadsGnuAndBsdLinesAndWarnsOnBadOnes()
    {
        // A CRLF GNU line with the binary marker, an upper-case BSD line, a comment, then a line
        // that is no checksum and one whose path leaves the manifest's folder.
        var result = ChecksumManifest.Parse(
            $"{Md5} *dir/empty.txt\r\nSHA-256 (b.bin) = {Sha256.ToUpperInvariant()}\n# note\nnot a checksum\n{Md5}  ../up.txt\n");

        // Only the GNU and BSD lines become entries. The comment line adds neither an entry nor an
        // error, while the non-checksum line and the ../up.txt line give the two errors.
        Assert.Equal(2, result.Entries.Count);
        Assert.Equal(FileDigestAlgorithm.Md5, result.Entries[0].Algorithm);
        // The leading * binary marker is dropped and the forward slash becomes the platform
        // separator, hence Path.Combine.
        Assert.Equal(Path.Combine("dir", "empty.txt"), result.Entries[0].RelativePath);
        Assert.Equal(FileDigestAlgorithm.Sha256, result.Entries[1].Algorithm);
        Assert.Equal(Sha256, result.Entries[1].Digest);
        Assert.Equal(2, result.Errors.Count);
    }

    [Fact]
    public void ChecksumManifest_Parse_LeavesUnlabelled64HexLinesToTheCallersChoice()
    {
        var line = $"{Sha256}  movie.mkv";

        var pending = ChecksumManifest.Parse(line);
        var chosen = ChecksumManifest.Parse(line, FileDigestAlgorithm.Blake3);

        // Without a chosen algorithm the line gives no entry, only the flag; passing Blake3 turns
        // the same line into one Blake3 entry.
        Assert.Empty(pending.Entries);
        Assert.True(pending.HasUnlabelled64HexEntries);
        Assert.Equal(FileDigestAlgorithm.Blake3, Assert.Single(chosen.Entries).Algorithm);
    }

    [Fact]
    public void ChecksumManifest_Write_ExportsAManifestThatParsesBack()
    {
        var text = ChecksumManifest.Write(
        [
            new ChecksumManifestEntry(FileDigestAlgorithm.Sha256, Sha256, "sub/b.bin", 0),
            new ChecksumManifestEntry(FileDigestAlgorithm.Md5, Md5.ToUpperInvariant(), "a.txt", 0),
        ]);

        // a.txt is written first although it is passed second, in lower case and with the * binary
        // marker.
        Assert.StartsWith($"{Md5} *a.txt", text);
        // Passing Sha256 settles any bare 64-digit line, so both written entries must parse back
        // with no errors.
        var parsed = ChecksumManifest.Parse(text, FileDigestAlgorithm.Sha256);
        Assert.Empty(parsed.Errors);
        Assert.Equal(
            [(FileDigestAlgorithm.Md5, Md5, "a.txt"), (FileDigestAlgorithm.Sha256, Sha256, Path.Combine("sub", "b.bin"))],
            parsed.Entries.Select(entry => (entry.Algorithm, entry.Digest, entry.RelativePath)));
    }

    [Fact]
    public void ExpectedChecksumParser_Parse_ReadsEachFormAndReportsTheUnsupportedLine()
    {
        // Upper-case 'B' digits check that the SHA-512 value is stored lower-cased.
        var sha512 = new string('B', 128);
        var result = ExpectedChecksumParser.Parse(
            $"MD5 (a.txt) = {Md5}\nsha1: {new string('c', 40)}\n{sha512}  sub\\b.bin\nnot hex\n{Sha256}");

        Assert.Equal(
            [
                new FileDigestValue(FileDigestAlgorithm.Md5, Md5),
                new FileDigestValue(FileDigestAlgorithm.Sha1, new string('c', 40)),
                new FileDigestValue(FileDigestAlgorithm.Sha512, sha512.ToLowerInvariant()),
            ],
            result.Values.Select(value => value.Checksum));
        // The sha1: form carries no path, hence null, and the backslash in sub\b.bin comes back as
        // a forward slash.
        Assert.Equal(["a.txt", null, "sub/b.bin"], result.Values.Select(value => value.RelativePath));
        var error = Assert.Single(result.Errors);
        Assert.Equal(OperationReason.Checksums_AdHocVerificationService_Parse_LineIsNotSupported_Text, error.Reason);
        // The single argument is 4, the one-based number of the "not hex" line.
        Assert.Equal(4, Assert.Single(error.Arguments));
        // The bare 64-digit line could be SHA-256 or BLAKE3, so the result waits on a choice.
        Assert.True(result.Requires64HexAlgorithmChoice);
        // IsValid is false here; the next assertion shows that a lone 64-digit value becomes valid
        // once Sha256 is chosen.
        Assert.False(result.IsValid);
        Assert.True(ExpectedChecksumParser.Parse(Sha256, FileDigestAlgorithm.Sha256).IsValid);
    }

    [Fact]
    public void ManifestEntryParser_ParseEntry_ParsesEachDetectedFormat()
    {
        var coreutils = $"{Sha256} *file name.txt";
        var bsd = $"SHA-1 (x (1).bin) = {new string('d', 40)}";

        Assert.Equal(DigestFormat.CoreutilsFormat, DigestFormatDetector.DetectFormat(coreutils));
        Assert.Equal(DigestFormat.BsdFormat, DigestFormatDetector.DetectFormat(bsd));
        Assert.Equal(DigestFormat.BlakeFormat, DigestFormatDetector.DetectFormat($"BLAKE3 (z.bin) = {Sha256}"));
        Assert.Equal(DigestFormat.Sfv, DigestFormatDetector.DetectFormat("file.bin 1A2B3C4D"));
        Assert.Equal(DigestFormat.Unknown, DigestFormatDetector.DetectFormat("lonely"));

        var parsedCoreutils = ManifestEntryParser.ParseEntry(DigestFormat.CoreutilsFormat, coreutils)!;
        Assert.Equal(HashAlgorithmType.SHA256, parsedCoreutils.Algorithm);
        // Spaces in the name survive and the * marker is removed.
        Assert.Equal("file name.txt", parsedCoreutils.Path);
        var parsedBsd = ManifestEntryParser.ParseEntry(DigestFormat.BsdFormat, bsd)!;
        // Parentheses inside a BSD file name stay part of the path.
        Assert.Equal((HashAlgorithmType.SHA1, "x (1).bin"), (parsedBsd.Algorithm, parsedBsd.Path));
        // A 33-digit digest matches no SHA-family length, and SFV lines are never parsed here.
        Assert.Null(ManifestEntryParser.ParseEntry(DigestFormat.CoreutilsFormat, $"{Md5}0  f.txt"));
        Assert.Null(ManifestEntryParser.ParseEntry(DigestFormat.Sfv, "file.bin 1A2B3C4D"));
    }
}
