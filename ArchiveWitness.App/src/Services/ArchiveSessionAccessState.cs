/*
 * Keeps per-session write permission for archives in memory, keyed by archive id, and withdraws it
 * once the folder or its volume no longer matches what was recorded. Enable checks the folder and
 * volume, then records the normalized root and the registered volume identity. IsWriteEnabled and
 * Reconcile recheck those facts and drop any grant that fails, while Disable drops one directly.
 * All dictionary access is under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

/// <summary>Holds session-only archive mutation authorization outside mounted archive state.</summary>
public sealed class ArchiveSessionAccessState : IArchiveWriteAccess
{
    /// <summary>
    /// Each grant holds the normalized root and the registered volume identity as they were when
    /// Enable ran.
    /// </summary>
    private readonly Dictionary<Guid, AccessGrant> _enabledRoots = [];
    private readonly object _sync = new();

    /// <summary>Returns whether an archive root is enabled and still resolves to its enabled identity.</summary>
    public bool IsWriteEnabled(Guid archiveId, string rootPath)
    {
        // An empty id or a blank path is refused before the lock is taken.
        if (archiveId == Guid.Empty || string.IsNullOrWhiteSpace(rootPath)) return false;
        string root = NormalizeRoot(rootPath);
        lock (_sync)
        {
            if (!_enabledRoots.TryGetValue(archiveId, out AccessGrant? enabled)) return false;
            // A failed recheck removes the grant, so write mode stays off even if the folder or
            // volume later returns, until Enable is called again.
            if (!Directory.Exists(root) || !string.Equals(enabled.RootPath, root, StringComparison.OrdinalIgnoreCase)
                || !StableIdentityStillMatches(root, enabled.VolumeIdentity))
            {
                _enabledRoots.Remove(archiveId);
                return false;
            }

            return true;
        }
    }

    /// <summary>Captures the archive identity at the moment the local archive owner enables write mode.</summary>
    public void Enable(ArchiveCatalog archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        if (!Directory.Exists(archive.RootPath))
        {
            throw new DirectoryNotFoundException(string.Format(
                CultureInfo.CurrentCulture,
                Main_Archives.Enable_TheArchiveFolderIs_Text,
                archive.RootPath));
        }

        // On Windows with a registered identity, the folder's current volume identity must equal
        // it; a null result from the lookup also fails this check.
        if (OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(archive.VolumeIdentity)
            && !string.Equals(WindowsVolumeIdentity.TryGet(archive.RootPath), archive.VolumeIdentity, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(Main_Archives.Enable_TheConnectedStorageVolume_Text);
        }

        lock (_sync) _enabledRoots[archive.Id] = new AccessGrant(NormalizeRoot(archive.RootPath), archive.VolumeIdentity);
    }

    /// <summary>Removes authorization for one archive session.</summary>
    public void Disable(Guid archiveId)
    {
        lock (_sync) _enabledRoots.Remove(archiveId);
    }

    /// <summary>Removes any stale authorization lost when an archive is closed or deregistered.</summary>
    public void Reconcile(IEnumerable<ArchiveCatalog> archives)
    {
        ArgumentNullException.ThrowIfNull(archives);
        // Duplicate archive ids make ToDictionary throw before the lock is taken, which leaves the
        // grants unchanged.
        Dictionary<Guid, ArchiveCatalog> byId = archives.ToDictionary(archive => archive.Id);
        lock (_sync)
        {
            // The keys are copied first, because removing from the dictionary while enumerating
            // its keys would throw.
            foreach (Guid archiveId in _enabledRoots.Keys.ToArray())
            {
                AccessGrant enabled = _enabledRoots[archiveId];
                // A grant is revoked if its archive is gone, its folder is missing, its root path
                // or registered identity has changed, or the folder's current volume no longer
                // matches.
                if (!byId.TryGetValue(archiveId, out ArchiveCatalog? archive) || !Directory.Exists(archive.RootPath)
                    || !string.Equals(enabled.RootPath, NormalizeRoot(archive.RootPath), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(enabled.VolumeIdentity, archive.VolumeIdentity, StringComparison.OrdinalIgnoreCase)
                    || !StableIdentityStillMatches(archive.RootPath, enabled.VolumeIdentity))
                {
                    _enabledRoots.Remove(archiveId);
                }
            }
        }
    }

    /// <summary>
    /// Off Windows, or with no registered identity, this always passes, so only the path and
    /// existence checks apply.
    /// </summary>
    private static bool StableIdentityStillMatches(string rootPath, string? registeredIdentity)
        => !OperatingSystem.IsWindows()
            || string.IsNullOrWhiteSpace(registeredIdentity)
            ? true
            : string.Equals(
                WindowsVolumeIdentity.TryGet(rootPath),
                registeredIdentity,
                StringComparison.OrdinalIgnoreCase);

    private static string NormalizeRoot(string rootPath) => WindowsVolumeIdentity.NormalizeArchiveRoot(rootPath);

    private sealed record AccessGrant(string RootPath, string? VolumeIdentity);
}
