/*
 * Checks that a file record which took over a moved file and was later accepted as missing keeps
 * reporting the path it moved to. The path stays the same both before and after
 * ArchiveAcceptedMissingForReappearance retires the record.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Tests;

public sealed class FileIntegrityRecordTests
{
    [Fact]
    public void AcceptedMissingAfterAMove_ReappearsAtItsLastPath()
    {
        var now = DateTimeOffset.UtcNow;
        var archiveId = Guid.NewGuid();
        // Both records get the same digest, so the file seen at new.txt carries the baseline
        // content of old.txt.
        var digest = new FileDigestValue(FileDigestAlgorithm.Sha256, new string('a', 64));
        var file = FileIntegrityRecord.CreateExpected(archiveId, "old.txt");
        file.SetScopeTreatment(FileScopeTreatment.Protected);
        file.RecordObservation(FileObservation.Successful(1, now, digest, null, now));
        file.ApproveCurrentContent(now, "baseline");
        file.MarkMissing(now);
        var moved = FileIntegrityRecord.CreateObserved(archiveId, "new.txt");
        moved.RecordObservation(FileObservation.Successful(1, now, digest, null, now));
        // The observed new.txt names old.txt's record as its relocation candidate, and accepting
        // that relocation moves the expected record to new.txt.
        moved.RecordRelocationCandidate(file.Id, "old.txt");
        file.AcceptRelocationFrom(moved);
        // The record goes missing again at its new path and is then accepted as deleted.
        file.MarkMissing(now);
        file.AcceptMissing(now, "deleted");

        Assert.Equal("new.txt", file.DisplayRelativePath);
        Assert.Equal("new.txt", file.ArchiveAcceptedMissingForReappearance());
        // The retired record still shows where the file was last.
        Assert.Equal("new.txt", file.DisplayRelativePath);
    }
}
