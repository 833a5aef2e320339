/*
 * Tests the job-details display helpers. They cover parsing summary text into label and value
 * rows, the category count summary string, and taking and joining log lines.
 */
using ArchiveWitness.App.Views;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Tests;

public sealed class JobDetailsTests
{
    [Fact]
    public void Parse_RestoresColonAlignmentAsFlatPairs()
    {
        // The raw string literal strips indentation up to the closing quotes, so each line begins
        // at its label and the padding after the colon is trimmed away.
        var rows = JobSummaryDisplayFormatter.Parse("""
            Type:             Rip Archive
            Status:           Completed
            """);

        Assert.Equal(
            [
                new JobSummaryDisplayRow("Type:", "Rip Archive"),
                new JobSummaryDisplayRow("Status:", "Completed")
            ],
            rows);
    }

    [Fact]
    public void Parse_RendersUnlabeledDelegatedLines()
    {
        // The second line keeps its two extra leading spaces and has no colon, so it is expected
        // as an unlabeled row with the spaces intact.
        var rows = JobSummaryDisplayFormatter.Parse("""
            Repair ownership: operating-system package
              Downgrade protected by 1 snapshot(s).
            """);

        Assert.Equal(
            [
                new JobSummaryDisplayRow("Repair ownership:", "operating-system package"),
                new JobSummaryDisplayRow(null, "  Downgrade protected by 1 snapshot(s).")
            ],
            rows);
    }

    [Fact]
    public void Parse_PreservesSelectableCustomBackupIdValue()
    {
        // A 64-character value after two spaces must come back exactly, with only the leading
        // spaces trimmed.
        var id = new string('a', 64);
        var rows = JobSummaryDisplayFormatter.Parse("Custom Backup Id:  " + id);

        var row = Assert.Single(rows);
        Assert.Equal("Custom Backup Id:", row.Label);
        Assert.Equal(id, row.Value);
    }

    [Fact]
    public void FormatSummary_KeepsErrorsAndWarningsApart_AndCountsEveryMissingFileUnderMissing()
    {
        var counts = new Dictionary<JobResultCategory, long>
        {
            [JobResultCategory.Errors] = 1,
            [JobResultCategory.Warnings] = 2,
            [JobResultCategory.Missing] = 3,
            [JobResultCategory.StillMissing] = 4,
            [JobResultCategory.NewlyMissing] = 5,
        };

        // Errors and Warnings are expected separately. Missing is expected as 3 + 4 + 5 = 12,
        // covering the Missing, StillMissing and NewlyMissing counts.
        Assert.Equal("Errors: 1; Warnings: 2; Missing: 12.", JobResultPresentation.FormatSummary(counts));
    }

    [Fact]
    public void TakeTail_ReturnsFiftyLogLinesWithoutMutatingJob()
    {
        // This builds lines "line-1" to "line-100". A tail of 50 should therefore start at
        // "line-51".
        var log = Enumerable.Range(1, 100)
            .Select(static value => "line-" + value)
            .ToArray();

        var visible = JobLogDisplayFormatter.TakeTail(log, 50);

        Assert.Equal(50, visible.Count);
        Assert.Equal("line-51", visible[0]);
        Assert.Equal("line-100", visible[^1]);
        // The source array's length is checked to confirm that TakeTail copied rather than trimmed
        // the input.
        Assert.Equal(100, log.Length);
    }

    [Fact]
    public void Format_RendersLinesInOrder()
    {
        // A count of 5 is larger than the two lines supplied, so both come back, joined in their
        // original order.
        Assert.Equal(
            "first" + Environment.NewLine + "second",
            JobLogDisplayFormatter.Format(["first", "second"], 5));
    }
}
