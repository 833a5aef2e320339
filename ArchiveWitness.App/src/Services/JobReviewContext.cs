using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

// Counts and callbacks handed to the job-review window.
public sealed record JobReviewContext(
    IReadOnlyDictionary<JobResultCategory, long> Counts,
    Func<JobResultQuery, CancellationToken, Task<JobResultPage>> LoadPage,
    Func<Task> Retry,
    Func<JobFileResult, Task> ShowInArchive,
    Func<JobResultQuery, JobResultFacet, CancellationToken, Task<IReadOnlyList<string>>>? LoadChoices = null);
