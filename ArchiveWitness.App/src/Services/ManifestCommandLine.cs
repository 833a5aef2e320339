/*
 * Runs a command-line import of external checksum results through a saved manifest import profile.
 * Parse checks the profile id and the options. RunAsync then takes a single-instance lease on the
 * catalog database, demands a license, and applies the command-line overrides to the profile. It
 * reads the manifest, compares it with the profile's archive and streams the compared rows into a
 * prepared job. After CheckClaimsAsync finds no conflicting work, it saves a job record, runs the
 * import, and reports the result as a log file, a JSON line on standard output and an exit code (0
 * success or nothing to import, 1 some items failed, 2 other errors, 3 interrupted after the job
 * was saved, 4 license refused).
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;

namespace ArchiveWitness.App.Services;

public static partial class ManifestCommandLine {
    /// <summary>
    /// Parse requires this as the first argument, and the usage text and Example repeat it.
    /// </summary>
    public const string Command = "--import-external-checks";
    static string InstalledAlias => ApplicationPaths.IsDevelopment ? "devarchivewitness.exe" : "archivewitness.exe";
    /// <summary>
    /// When not installed, the CLI binary name is used, with an .exe suffix only on Windows.
    /// </summary>
    static string ExecutableName => ApplicationPaths.IsInstalled ? InstalledAlias : OperatingSystem.IsWindows() ? "ArchiveWitness.Cli.exe" : "ArchiveWitness.Cli";
    /// <summary>
    /// The executable name and the command are filled into a localized template using the current
    /// culture.
    /// </summary>
    static string Usage => string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.Usage_ProfileIdManifestPath_Text, ExecutableName, Command);
    /// <summary>
    /// Outside an install the full path is quoted for PowerShell on Windows (single quotes are
    /// doubled and the call operator &amp; runs the quoted path), elsewhere for a POSIX shell.
    /// </summary>
    internal static string Example(Guid profileId) => (ApplicationPaths.IsInstalled ? InstalledAlias
        : OperatingSystem.IsWindows() ? "& '" + Path.Combine(AppContext.BaseDirectory, ExecutableName).Replace("'", "''", StringComparison.Ordinal) + "'"
        : "'" + Path.Combine(AppContext.BaseDirectory, ExecutableName).Replace("'", "'\\''", StringComparison.Ordinal) + "'") + " " + Command + " " + profileId.ToString("D");
    /// <summary>
    /// Expects args[0] to equal Command and args[1] to be a non-empty Guid, followed by options.
    /// Each option may appear once. Only --record-missing takes no value.
    /// </summary>
    public static ManifestCommandLineOptions Parse(string[] args) {
        if (args.Length < 2 || args[0] != Command || !Guid.TryParse(args[1], out var id) || id == Guid.Empty) throw new ArgumentException(Cli_ManifestImport.Parse_Usage_Text + Usage);
        string? path = null; DateTimeOffset? time = null; bool missing = false;
        // Only option names are added here, because each option's value is consumed by the ++i
        // below and never reaches this check. So a repeated --record-missing is rejected too.
        var seen = new HashSet<string>();
        for (var i = 2; i < args.Length; i++) {
            var option = args[i];
            if (!seen.Add(option)) throw new ArgumentException(Cli_ManifestImport.Parse_RepeatedOption_Text + option);
            if (option is "--record-missing") { missing = true; continue; }
            // An option other than --record-missing that is the last argument has no value left,
            // so parsing fails.
            if (i + 1 >= args.Length) throw new ArgumentException(Cli_ManifestImport.Parse_MissingValueFor_Text + option);
            var value = args[++i];
            // A relative manifest path is resolved against the current working directory.
            if (option is "--manifest") path = Path.GetFullPath(value);
            else if (option is "--check-time" && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && (value.EndsWith('Z') || Regex.IsMatch(value, @"[+-]\d{2}:\d{2}$"))) time = parsed.ToUniversalTime();
            else throw new ArgumentException(Cli_ManifestImport.Parse_UnknownOptionOrInvalid_Text + option);
        }
        // Path and time stay null when not given, so RunAsync keeps the profile's saved values.
        return new(id, path, time, missing);
    }
    public static Task<int> RunAsync(string[] args) => RunAsync(args, ApplicationPaths.Prepare, DemandLicenseAsync, Console.Out, Console.Error);
    /// <summary>
    /// The overload takes the path setup, the license check and both writers as parameters, so they
    /// can be replaced. The public overload passes the real ones.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, Func<PortablePaths> preparePaths, Func<IClock, Task> demandLicense, TextWriter output, TextWriter errorOutput) {
        OperationNoticeText.ConfigureLegacyContracts();
        try {
            // Help is recognized only when it is the sole argument. Otherwise Parse rejects the
            // help flag as an invalid profile id.
            if (args is ["--help" or "-h"]) { await output.WriteLineAsync(Cli_ManifestImport.RunAsync_Usage_Text + Usage); return 0; }
            var options = Parse(args);
            // The lease is taken before any settings or database work and is released in the
            // finally below. If it cannot be taken, the user is told to close the application
            // first.
            var paths = preparePaths(); if (!CatalogInstanceLease.TryAcquire(paths.DatabasePath, out var guard, out var guardError)) throw new InvalidOperationException(Cli_ManifestImport.RunAsync_CloseArchiveWitnessBefore_Text + guardError);
            try {
                var clock = new SystemClock(); await demandLicense(clock);
                var settings = await new JsonApplicationSettingsStore(paths.SettingsPath).LoadAsync();
                // SingleOrDefault also throws when two profiles share the id, and that ends as
                // exit code 2 like a missing profile.
                var profile = (settings.ManifestImportProfiles ?? []).SingleOrDefault(p => p.Id == options.ProfileId) ?? throw new InvalidOperationException(Cli_ManifestImport.RunAsync_ImportProfileNotFound_Text);
                if (profile.Mode != ManifestImportMode.ImportExternalResults) throw new InvalidOperationException(Cli_ManifestImport.RunAsync_ThisCommandRequiresAn_Text);
                // Recording missing files is refused for profiles whose coverage is a manifest
                // subset or ignores unmatched entries.
                if (options.RecordMissing && profile.Coverage is ManifestCoverage.ManifestSubset or ManifestCoverage.IgnoreUnmatched) throw new InvalidOperationException(Cli_ManifestImport.RunAsync_RecordMissingRequiresA_Text);
                // Command-line values override the saved profile only for this run; the profile in
                // settings is not written back. A given --check-time also marks the time source as
                // Custom.
                profile = profile with { ManifestPath = options.ManifestPath ?? profile.ManifestPath, CheckTimeUtc = options.CheckTimeUtc ?? profile.CheckTimeUtc, TimeSource = options.CheckTimeUtc.HasValue ? ManifestTimeSource.Custom : profile.TimeSource };
                var document = await ChecksumManifestDocument.ReadAsync(profile.ManifestPath, profile.AmbiguousAlgorithm, CancellationToken.None);
                // The resolved time is written into the profile, so the definition, the log and
                // the job all use one concrete time. If ResolveTime yields no value, .Value throws
                // and the run exits with 2.
                profile = profile with { CheckTimeUtc = document.ResolveTime(profile).Value };
                var catalog = new LocationAwareCatalogStore(paths.DatabasePath); await catalog.InitializeAsync(CancellationToken.None);
                var archive = (await catalog.GetArchivesAsync(CancellationToken.None)).SingleOrDefault(candidate => candidate.Id == profile.ArchiveId) ?? throw new InvalidOperationException(Cli_ManifestImport.RunAsync_TheProfileSArchive_Text);
                // The archive's resolved settings supply the digest policy and the file scope
                // policy used by the comparison and the import.
                var scanSettings = await new ArchiveSettingsResolver(catalog, () => settings).ResolveAsync(archive, false, CancellationToken.None);
                var algorithmWarning = ManifestComparisonPolicy.AlgorithmWarning(document.Entries.Select(entry => entry.Algorithm), scanSettings.DigestPolicy);
                if (algorithmWarning.Length > 0) await errorOutput.WriteLineAsync(algorithmWarning);
                var jobs = new SqlitePersistentJobStore(paths.DatabasePath);
                var comparison = await new SqlitePeerComparisonStore(paths.DatabasePath).OpenManifestComparisonAsync(profile, document.Entries, CancellationToken.None, scanSettings.FileScopePolicy);
                await using var session = comparison;
                // The rows sequence is lazy. mappingConflicts grows only while
                // PrepareManifestImportAsync enumerates it, counting rows that have a mapping
                // conflict and are evaluated as Review. Each row's Action is replaced according to
                // the comparison and the --record-missing flag.
                long mappingConflicts = 0; IAsyncEnumerable<ComparisonPageRow> rows() { return read(); async IAsyncEnumerable<ComparisonPageRow> read() { await using var reader = session.ReadSelectionAsync(new ComparisonQuery(), null, CancellationToken.None).GetAsyncEnumerator(); while (await reader.MoveNextAsync()) { var row = reader.Current; if (row.Comparison.Manifest.MappingConflict && ManifestComparisonPolicy.Evaluate(row.Comparison).Status == "Review") mappingConflicts++; yield return row with { Action = ManifestComparisonPolicy.ExternalCommandAction(row.Comparison, options.RecordMissing) }; } } }
                var prepared = await jobs.PrepareManifestImportAsync(archive, profile, rows(), CancellationToken.None, scanSettings.DigestPolicy); await using var _ = prepared;
                // This must come after the prepare call, because the counter is filled only by
                // that enumeration.
                var conflictMessage = mappingConflicts == 0 ? "" : string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_WarningSkippedRowS_Text, mappingConflicts);
                if (conflictMessage.Length > 0) await errorOutput.WriteLineAsync(conflictMessage);
                // With no eligible files the command returns 0 without creating a job or a log
                // file.
                if (prepared.Files == 0) { await output.WriteLineAsync(Cli_ManifestImport.RunAsync_NoEligibleExternalResults_Text); return 0; }
                // Claims are checked before the job is saved, so a conflict stops the run with
                // exit 2 and leaves no job record.
                var dependencies = await prepared.ReadDependenciesAsync(CancellationToken.None); await CheckClaimsAsync(jobs, archive.Id, dependencies);
                var definition = new ManifestImportDefinition(archive, profile, clock.UtcNow, prepared.Files, false, scanSettings.DigestPolicy);
                var id = Guid.CreateVersion7();
                // The log file name comes from a localized template filled with the local time and
                // the job id.
                var log = Path.Combine(paths.LogDirectory, string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_ExternalCheckImportLog_Text, DateTimeOffset.Now, id));
                // AutoFlush writes every log line to disk as soon as it is written, so the log
                // holds everything up to an interruption.
                await using var writer = new StreamWriter(log, false) { AutoFlush = true };
                await writer.WriteLineAsync(Stamp(string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_JobId_Text, id)));
                await writer.WriteLineAsync(Stamp(string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_ArchiveWitnessVersion_Text, ApplicationBuildInfo.Version)));
                if (algorithmWarning.Length > 0) await writer.WriteLineAsync(Stamp(algorithmWarning));
                if (conflictMessage.Length > 0) await writer.WriteLineAsync(Stamp(conflictMessage));
                await writer.WriteLineAsync(Stamp(string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_ImportExternalChecksFrom_Text, profile.ManifestPath, profile.CheckTimeUtc)));
                // The job starts as Queued. Its record carries the serialized definition, the
                // archive id, the prepared file count as its total, the build version and the log
                // path.
                var record = new PersistentJobRecord(id, "checksum.manifest-reconcile", 1, string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_ImportExternalChecks_Text, archive.Name), PersistentJobState.Queued, JsonSerializer.Serialize(definition), [archive.Id], [], 28, 1, Cli_ManifestImport.RunAsync_ImportingExternalChecks_Text, Cli_ManifestImport.RunAsync_ImportingExternalChecks_Text, "", "", "", 0, true, prepared.Files, 0, 0, 0, 0, null, null, false, clock.UtcNow, clock.UtcNow, clock.UtcNow, null, ApplicationBuildInfo.Version, log, false);
                // The job and its claims are saved before the import starts. From here on a
                // failure leaves the record in place as Interrupted instead of discarding it.
                await prepared.SaveJobAsync(record, dependencies.Claims, CancellationToken.None); int exit;
                try {
                    // Progress reports are logged only when they carry a current path. They are
                    // written with the synchronous WriteLine inside the callback.
                    var progress = new ArchiveScanProgressReporter(value => { if (value.CurrentPath is { } current) writer.WriteLine(Stamp(OperationNoticeText.Render(value.Notice) + " — \"" + current + "\"")); });
                    await using (progress) {
                        var summary = await new ManifestImportService(jobs, catalog, clock: clock).RunAsync(id, definition, new UnattendedControl(), progress, CancellationToken.None);
                        var message = string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_CompletedSkippedErrors_message, summary.Completed, summary.Skipped, summary.Failed);
                        await writer.WriteLineAsync(Stamp(message));
                        // Example: with 10 files, 7 completed, 2 skipped and 1 failed, the state
                        // is CompletedWithErrors, CompletedItems is 9, FailedItems is 1 and the
                        // exit code is 1. With no failures the state is CompletedWithFindings.
                        await jobs.SaveJobAsync(record with { State = summary.Failed > 0 ? PersistentJobState.CompletedWithErrors : PersistentJobState.CompletedWithFindings, CurrentMessage = message, TotalItems = prepared.Files, CompletedItems = summary.Completed + summary.Skipped, FailedItems = summary.Failed, ProgressPercent = 100, IsIndeterminate = false, UpdatedAtUtc = clock.UtcNow, CompletedAtUtc = clock.UtcNow }, CancellationToken.None);
                        // Standard output gets one JSON line with the job id, the counts and the
                        // log path.
                        await output.WriteLineAsync(JsonSerializer.Serialize(new { JobId = id, Completed = summary.Completed, Skipped = summary.Skipped, Failed = summary.Failed, Log = log}));
                        exit = summary.Failed == 0 ? 0 : 1;
                    }
                } catch (Exception exception) {
                    // An exception during the import is logged, the job is kept as Interrupted
                    // with the exception message, and the user is told the job id so the job can
                    // be resumed. The exit code is 3.
                    await writer.WriteLineAsync(Stamp(string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_Interrupted_Text, exception.Message))); await jobs.SaveJobAsync(record with { State = PersistentJobState.Interrupted, CurrentMessage = exception.Message, UpdatedAtUtc = clock.UtcNow }, CancellationToken.None); await errorOutput.WriteLineAsync(string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.RunAsync_JobRetainedResumeIn_Text, id, exception.Message)); exit = 3;
                } return exit;
            } finally { guard.Dispose(); }
        } catch (LicenseCapabilityException exception) { await errorOutput.WriteLineAsync(exception.Message); return 4; }
        catch (Exception exception) { await errorOutput.WriteLineAsync(exception.Message); return 2; }
    }
    /// <summary>
    /// Log lines are prefixed with the local time in round-trip "O" format, including its offset.
    /// </summary>
    static string Stamp(string message) => $"[{DateTimeOffset.Now:O}] {message}";

    /// <summary>
    /// The license client is disposed once the demand has run. RunAsync turns a
    /// LicenseCapabilityException into exit code 4.
    /// </summary>
    static async Task DemandLicenseAsync(IClock clock) {
        var manager = ApplicationLicensing.Create(clock, out var client);
        using (client) new LicenseCapabilityGate(await manager.LoadAsync(CancellationToken.None), clock).Demand(LicenseCapability.UseCatalogAndReports);
    }

    /// <summary>
    /// Makes two checks. First, no active job may already hold any of the selected files as job
    /// items. Then the claims saved by other jobs are evaluated against everything this import will
    /// touch.
    /// </summary>
    static async Task CheckClaimsAsync(IPersistentJobStore jobs, Guid archiveId, PreparedJobDependencies required) {
        // ToDictionary throws if two jobs share an id.
        var all = await jobs.GetStartupJobsAsync(0, CancellationToken.None); var records = all.ToDictionary(job => job.Id); var selected = required.FileIds.ToHashSet();
        // Whether a job is active is decided by ResourceClaimPolicy.IsActive, using a claim built
        // from the job's id, name and state with an empty key and no effects.
        foreach (var job in all.Where(job => ResourceClaimPolicy.IsActive(new ResourceClaim(job.Id, job.Name, job.State, ResourceKind.File, "", ResourceEffect.None))))
            if ((await jobs.GetJobItemFileIdsAsync(job.Id, CancellationToken.None)).Any(selected.Contains)) throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Cli_ManifestImport.CheckClaimsAsync_ImportIsUnavailableBecause_Text, job.Name));
        // All flag values of ResourceEffect are combined with OR, so each dependency declares
        // every kind of effect.
        var all_effects = Enum.GetValues<ResourceEffect>().Aggregate(ResourceEffect.None, (e, effect) => e | effect);
        // The dependencies are the prepared claims, one file claim for each selected file, and the
        // archive's inventory and reference set.
        var dependencies = required.Claims.Select(claim => new ActionResourceDependency(claim.ResourceKind, claim.ResourceKey, all_effects, Cli_ManifestImport.CheckClaimsAsync_ReviewedEvidence_Text))
            .Concat(selected.Select(id => new ActionResourceDependency(ResourceKind.File, ResourceClaimKeys.File(id), all_effects, Cli_ManifestImport.CheckClaimsAsync_ReviewedFiles_Text)))
            .Concat(new[] { ResourceKind.ArchiveInventory, ResourceKind.ArchiveReferenceSet }.Select(kind => new ActionResourceDependency(kind, ResourceClaimKeys.Archive(archiveId), all_effects, Cli_ManifestImport.CheckClaimsAsync_ArchiveRecords_Text)));
        // Claims whose job id is not among the jobs loaded above are dropped before evaluation.
        // The kept claims take their name and state from those job records.
        var availability = ResourceClaimPolicy.Evaluate((await jobs.GetResourceClaimsAsync(null, CancellationToken.None)).Where(claim => records.ContainsKey(claim.JobId)).Select(claim => new ResourceClaim(claim.JobId, records[claim.JobId].Name, records[claim.JobId].State, claim.ResourceKind, claim.ResourceKey, claim.Effects, claim.DisplayName)), dependencies, Cli_ManifestImport.CheckClaimsAsync_Import_Text);
        if (!availability.IsAllowed) throw new InvalidOperationException(availability.Explanation);
    }
}
