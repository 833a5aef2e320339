/*
 * Validates media with FfmpegMediaValidator, using the ffmpeg tools that FfmpegToolLocator finds
 * under the test output folder. A SystemMediaProcessRunner is shared across the test and disposed
 * along with the temporary folder. The test writes a generated WAV tone and a file of patterned
 * bytes named .mp3. It expects the first to be Valid with one stream and the second to be Invalid.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Media;

namespace ArchiveWitness.Tests;

/// <summary>Runs the real ffmpeg and ffprobe (Debian's ffmpeg package) as the program finds them.</summary>
public sealed class MediaValidationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-media-").FullName;
    private readonly SystemMediaProcessRunner _runner = new();

    public void Dispose()
    {
        _runner.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Ffmpeg_DecodesAGoodFileAndRejectsADamagedOne()
    {
        var validator = new FfmpegMediaValidator(
            FfmpegToolLocator.Locate(Path.Combine(AppContext.BaseDirectory, "ffmpeg")), _runner);
        var good = Path.Combine(_root, "tone.wav");
        File.WriteAllBytes(good, Wave(8000));
        var damaged = Path.Combine(_root, "damaged.mp3");
        // Byte i is i*37 truncated to a byte, giving a repeating pattern that ffmpeg must fail to
        // decode.
        File.WriteAllBytes(damaged, [.. Enumerable.Range(0, 4096).Select(index => (byte)(index * 37))]);

        var valid = await validator.ValidateAsync(new MediaValidationRequest(good, MediaValidationLevel.Normal, TimeSpan.FromMinutes(1)), CancellationToken.None);
        var invalid = await validator.ValidateAsync(new MediaValidationRequest(damaged, MediaValidationLevel.Normal, TimeSpan.FromMinutes(1)), CancellationToken.None);

        Assert.True(validator.Supports(good));
        Assert.Equal(MediaState.Valid, valid.State);
        Assert.Equal(1, valid.RequestedStreamCount);
        Assert.Equal(MediaState.Invalid, invalid.State);
    }

    /// <summary>One second of a 16-bit mono PCM square wave.</summary>
    private static byte[] Wave(int sampleRate)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The RIFF size counts the 36 header bytes after it plus the data; at 8000 samples of 2
        // bytes each that is 36 + 16000 = 16036.
        writer.Write("RIFF"u8); writer.Write(36 + sampleRate * 2); writer.Write("WAVEfmt "u8);
        // A 16-byte fmt chunk: PCM format 1, one channel, the sample rate, then a byte rate of
        // rate*2.
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(sampleRate); writer.Write(sampleRate * 2);
        // Block align of 2 and 16 bits per sample, then a data chunk of rate*2 bytes.
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(sampleRate * 2);
        // The amplitude flips every 20 samples, a 40-sample period, which is 200 Hz at 8000
        // samples per second.
        for (var index = 0; index < sampleRate; index++) writer.Write((short)(index / 20 % 2 == 0 ? 8000 : -8000));
        writer.Flush();
        return stream.ToArray();
    }
}
