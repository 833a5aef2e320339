/*
 * Decides whether a registered archive folder is reachable and still sits on the storage volume it
 * was registered on, and returns a status, a volume identity and a message. ProbeAsync and Probe
 * both go to ProbeCore unless the test override is set. ProbeCore gathers facts from the file
 * system and from Windows volume lookups. EvaluateWindowsIdentity then turns those facts into a
 * result by running its checks in a fixed order. Off Windows, only folder existence is tested.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.App.Services;

public static class ArchiveRootIdentityProbe
{
    /// <summary>
    /// When set, both ProbeAsync and Probe return its result without touching the file system;
    /// because it is static, it affects every caller until it is cleared.
    /// </summary>
    internal static Func<ArchiveCatalog, ArchiveRootIdentityProbeResult>? TestProbeOverride { get; set; }

    public static Task<ArchiveRootIdentityProbeResult> ProbeAsync(ArchiveCatalog archive, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        cancellationToken.ThrowIfCancellationRequested();
        if (TestProbeOverride is { } testProbe)
        {
            return Task.FromResult(testProbe(archive));
        }

        // Off Windows the probe is only a folder existence check, so it runs on the calling
        // thread; on Windows the volume lookups are moved to the thread pool.
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(ProbeCore(archive));
        }

        // The token only stops the task from being started; ProbeCore does not observe it once it
        // is running.
        return Task.Run(() => ProbeCore(archive), cancellationToken);
    }

    public static ArchiveRootIdentityProbeResult Probe(ArchiveCatalog archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        return TestProbeOverride is { } testProbe ? testProbe(archive) : ProbeCore(archive);
    }

    private static ArchiveRootIdentityProbeResult ProbeCore(ArchiveCatalog archive)
    {
        bool rootExists = Directory.Exists(archive.RootPath);
        if (!OperatingSystem.IsWindows())
        {
            return rootExists
                ? new ArchiveRootIdentityProbeResult(
                    ArchiveRootIdentityProbeStatus.Available,
                    archive.VolumeIdentity,
                    Message: Main_Archives.ProbeCore_ArchiveRootIsAvailable_Text)
                : new ArchiveRootIdentityProbeResult(
                    ArchiveRootIdentityProbeStatus.Offline,
                    archive.VolumeIdentity,
                    Message: Main_Archives.ProbeCore_ArchiveRootIsNot_Text);
        }

        // A blank registered identity or a network path skips the volume lookups, and the result
        // is judged by folder existence alone through the network branch of
        // EvaluateWindowsIdentity.
        if (string.IsNullOrWhiteSpace(archive.VolumeIdentity) || WindowsVolumeIdentity.IsNetworkPath(archive.RootPath))
        {
            return EvaluateWindowsIdentity(rootExists, archive.VolumeIdentity, null, null, true);
        }

        string registeredIdentity = archive.VolumeIdentity.Trim();
        string? currentIdentity = rootExists ? WindowsVolumeIdentity.TryGet(archive.RootPath) : null;
        // The registered volume is searched for only when the folder's current volume differs from
        // it or could not be read, which includes the case where the folder is missing.
        string? mountedRoot = string.Equals(currentIdentity, registeredIdentity, StringComparison.OrdinalIgnoreCase)
            ? null
            : WindowsVolumeIdentity.FindMountedRoot(registeredIdentity);
        string? relocatedArchiveRoot = mountedRoot is null
            ? null
            : FindArchiveFolderAtMount(archive.RootPath, mountedRoot, Directory.Exists);
        return EvaluateWindowsIdentity(
            rootExists,
            registeredIdentity,
            currentIdentity,
            relocatedArchiveRoot,
            false,
            mountedRoot is not null);
    }

    /// <summary>
    /// Maps the saved root onto another mount point by keeping its path below the drive root: saved
    /// E:\Archives\Family with mounted F:\ gives the relative path Archives\Family and the
    /// candidate F:\Archives\Family. Null is returned when the candidate equals the saved root,
    /// since nothing moved, or when the directory check fails.
    /// </summary>
    internal static string? FindArchiveFolderAtMount(
        string savedRoot,
        string mountedRoot,
        Func<string, bool> directoryExists)
    {
        string normalizedSavedRoot = WindowsVolumeIdentity.NormalizeArchiveRoot(savedRoot);
        string relativePath = Path.GetRelativePath(
            Path.GetPathRoot(normalizedSavedRoot)!,
            normalizedSavedRoot);
        string candidateRoot = WindowsVolumeIdentity.NormalizeArchiveRoot(Path.Combine(mountedRoot, relativePath));
        return string.Equals(normalizedSavedRoot, candidateRoot, StringComparison.OrdinalIgnoreCase)
            || !directoryExists(candidateRoot)
                ? null
                : candidateRoot;
    }

    /// <summary>Pure evaluation seam for Windows volume-identity probing.</summary>
    public static ArchiveRootIdentityProbeResult EvaluateWindowsIdentity(
        bool rootExists,
        string? registeredIdentity,
        string? currentIdentity,
        string? suggestedArchiveRoot = null,
        bool isNetworkPath = false,
        bool registeredVolumeMounted = false)
    {
        // The first matching check wins, in this order: network path, missing registered identity,
        // matching identity, suggested relocation, missing folder, then a mismatched or unreadable
        // identity.
        if (isNetworkPath)
        {
            return rootExists
                ? new ArchiveRootIdentityProbeResult(
                    ArchiveRootIdentityProbeStatus.Available,
                    Message: Main_Archives.EvaluateWindowsIdentity_TheReviewedNetworkArchive_Text)
                : new ArchiveRootIdentityProbeResult(
                    ArchiveRootIdentityProbeStatus.Offline,
                    Message: Main_Archives.EvaluateWindowsIdentity_TheReviewedNetworkArchive_Text_Variant2);
        }

        // Blank values become null and other values are trimmed, so padded identities still
        // compare equal and an empty suggestion is ignored.
        registeredIdentity = NullIfWhiteSpace(registeredIdentity);
        currentIdentity = NullIfWhiteSpace(currentIdentity);
        suggestedArchiveRoot = NullIfWhiteSpace(suggestedArchiveRoot);
        if (registeredIdentity is null)
        {
            return new ArchiveRootIdentityProbeResult(
                ArchiveRootIdentityProbeStatus.IdentityUnconfirmed,
                currentIdentity,
                Message: Main_Archives.EvaluateWindowsIdentity_NoStableIdentityIs_Text);
        }

        if (rootExists && string.Equals(registeredIdentity, currentIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return new ArchiveRootIdentityProbeResult(
                ArchiveRootIdentityProbeStatus.Available,
                currentIdentity,
                Message: Main_Archives.EvaluateWindowsIdentity_StableVolumeIdentityMatches_Text);
        }

        if (suggestedArchiveRoot is not null)
        {
            // A relocation outranks an offline or mismatch verdict; it reports the current
            // identity when the old folder exists and the registered identity otherwise.
            return new ArchiveRootIdentityProbeResult(
                ArchiveRootIdentityProbeStatus.RelocationSuggested,
                rootExists ? currentIdentity : registeredIdentity,
                suggestedArchiveRoot,
                string.Format(CultureInfo.CurrentCulture, Main_Archives.EvaluateWindowsIdentity_RegisteredVolumeMoved_Text, suggestedArchiveRoot));
        }

        if (!rootExists)
        {
            // The message separates two cases: the registered volume is mounted but the folder is
            // not on it, or the volume is not mounted at all.
            return new ArchiveRootIdentityProbeResult(
                ArchiveRootIdentityProbeStatus.Offline,
                Message: registeredVolumeMounted
                    ? Main_Archives.EvaluateWindowsIdentity_ArchiveFolderUnavailable
                    : Main_Archives.EvaluateWindowsIdentity_RegisteredVolumeIsNot_Text);
        }

        // The folder exists on a volume other than the registered one: a readable identity is
        // reported as a mismatch, and an unreadable one stays unconfirmed.
        return currentIdentity is not null
            ? new ArchiveRootIdentityProbeResult(
                ArchiveRootIdentityProbeStatus.IdentityMismatch,
                currentIdentity,
                Message: Main_Archives.EvaluateWindowsIdentity_DifferentVolumeAtRegistered_Text)
            : new ArchiveRootIdentityProbeResult(
                ArchiveRootIdentityProbeStatus.IdentityUnconfirmed,
                Message: Main_Archives.EvaluateWindowsIdentity_CurrentIdentityIsUnavailable_Text);
    }

    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
