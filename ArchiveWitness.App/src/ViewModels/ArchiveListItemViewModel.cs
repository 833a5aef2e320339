/*
 * Presents one entry in the archive list, which is either a real archive, the all-archives
 * aggregate or the accepted-deletions history, and derives every badge, tooltip, status text,
 * action flag and summary from a catalog, an online flag and a fixed statistics snapshot. Kind is
 * fixed at construction, so the aggregate rows never gain archive-only actions or write access.
 * SetWriteEnabled, SetOnline, SetEffectiveReadGently and UpdateCatalog are the only mutators, and
 * each raises change notifications for the computed properties that depend on what it altered.
 * Statistics never changes for an instance, so the counts and the texts built from them stay
 * constant for its lifetime.
 */
using System.Globalization;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed class ArchiveListItemViewModel : ViewModelBase
{
    /// <summary>
    /// Stays false unless SetWriteEnabled is called while the item is an online archive, so every
    /// item starts read-only.
    /// </summary>
    private bool _isWriteEnabled;
    /// <summary>
    /// Stored separately from the catalog so the caller can override the catalog's setting; it only
    /// affects ReadGently for archive items.
    /// </summary>
    private bool _effectiveReadGently;

    public ArchiveListItemViewModel(
        ArchiveCatalog? catalog,
        string name,
        string rootPath,
        bool isOnline,
        ArchiveStatistics statistics,
        ArchiveListItemKind? kind = null,
        bool? effectiveReadGently = null)
    {
        Catalog = catalog;
        Name = name;
        RootPath = rootPath;
        IsOnline = isOnline;
        Statistics = statistics;
        // With no explicit kind, a missing catalog means the all-archives row and a present one
        // means a normal archive; accepted-deletions must be passed in explicitly.
        Kind = kind ?? (catalog is null
            ? ArchiveListItemKind.AllArchives
            : ArchiveListItemKind.Archive);
        // An explicit value wins; otherwise the catalog's flag is used, and false when there is no
        // catalog.
        _effectiveReadGently = effectiveReadGently ?? catalog?.ReadGently == true;
    }

    public ArchiveCatalog? Catalog { get; private set; }
    public Guid? Id => Catalog?.Id;
    public ArchiveListItemKind Kind { get; }
    public bool IsAllArchives => Kind == ArchiveListItemKind.AllArchives;
    public bool IsAcceptedDeletions => Kind == ArchiveListItemKind.AcceptedDeletions;
    public bool IsArchive => Kind == ArchiveListItemKind.Archive;
    public bool IsAggregateView => IsAllArchives || IsAcceptedDeletions;
    public bool HasActions => IsArchive || IsAllArchives;
    public bool CanDelete => IsArchive;
    public bool CanRename => IsArchive;
    public bool CanReconnect => IsArchive;
    public string? SuggestedRootPath => Catalog?.SuggestedRootPath;
    /// <summary>
    /// Rows without a catalog report Available, so aggregate rows never show a root problem.
    /// </summary>
    public ArchiveRootState RootState => Catalog?.RootState ?? ArchiveRootState.Available;
    public bool IsWriteEnabled => IsArchive && _isWriteEnabled;
    public bool IsReadOnly => IsArchive && !_isWriteEnabled;
    public bool ShowAccessBadge => IsArchive;
    public bool ReadGently => IsArchive && _effectiveReadGently;
    public string ReadGentlyTooltip =>
        Main_Archives.ReadGentlyTooltip_ArchiveWitnessReadsOne_Text;
    public string RootStatusTooltip => IsOnline
        ? Main_Archives.RootStatusTooltip_CheckThisArchiveS_Text
        : Main_Archives.RootStatusTooltip_RetryTheSavedLocation_Text;

    public string AccessBadge => IsWriteEnabled
        ? Main_Archives.AccessBadge_Rw_Text
        : Main_Archives.AccessBadge_Ro_Text;
    /// <summary>
    /// Checks write access first, then offline root problems, so an online archive gets the inspect
    /// text whatever its RootState is.
    /// </summary>
    public string AccessTooltip
    {
        get
        {
            if (IsWriteEnabled)
            {
                return Main_Archives.AccessTooltip_FileChangesAreEnabled_Text;
            }

            if (!IsOnline)
            {
                return RootState switch
                {
                    ArchiveRootState.IdentityMismatch =>
                        Main_Archives.AccessTooltip_ADifferentVolumeIs_Text,
                    ArchiveRootState.IdentityUnconfirmed =>
                        Main_Archives.AccessTooltip_ArchiveWitnessCannotConfirm_Text,
                    _ =>
                        Main_Archives.AccessTooltip_ThisArchiveIsOffline_Text
                };
            }

            return Main_Archives.AccessTooltip_ArchiveWitnessCanInspect_Text;
        }
    }

    /// <summary>
    /// Write access is forced off for aggregate rows and offline archives, so asking to enable it
    /// there leaves the item read-only. Notifications are raised only when the effective value
    /// changes.
    /// </summary>
    public void SetWriteEnabled(bool enabled)
    {
        var effective = IsArchive && IsOnline && enabled;
        if (_isWriteEnabled == effective)
        {
            return;
        }

        _isWriteEnabled = effective;
        OnPropertyChanged(nameof(IsWriteEnabled));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(AccessBadge));
        OnPropertyChanged(nameof(AccessTooltip));
    }

    /// <summary>
    /// Replaces the catalog and the values copied from it, and always drops write access so the
    /// caller must re-enable it for the new catalog. Kind, Statistics and the read-gently override
    /// are kept, which is why only catalog- and online-dependent properties are notified.
    /// </summary>
    public void UpdateCatalog(ArchiveCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        Catalog = catalog;
        Name = catalog.Name;
        RootPath = catalog.RootPath;
        IsOnline = catalog.IsOnline;
        SetWriteEnabled(false);
        OnPropertyChanged(nameof(Catalog));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(RootPath));
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(RootStatusTooltip));
        OnPropertyChanged(nameof(SuggestedRootPath));
        OnPropertyChanged(nameof(RootState));
        OnPropertyChanged(nameof(AccessTooltip));
        OnPropertyChanged(nameof(ReadGently));
        OnPropertyChanged(nameof(ReadGentlyTooltip));
        OnPropertyChanged(nameof(CanCreateReferences));
        OnPropertyChanged(nameof(CanHashUnexpected));
        OnPropertyChanged(nameof(CanVerifyAll));
    }

    /// <summary>
    /// Returns early on no change, so bindings refresh only on a real toggle.
    /// </summary>
    public void SetEffectiveReadGently(bool enabled)
    {
        if (_effectiveReadGently == enabled)
        {
            return;
        }

        _effectiveReadGently = enabled;
        OnPropertyChanged(nameof(ReadGently));
        OnPropertyChanged(nameof(ReadGentlyTooltip));
    }

    /// <summary>
    /// Ignored for aggregate rows. Going offline also revokes write access, while going online
    /// leaves it off until SetWriteEnabled is called.
    /// </summary>
    public void SetOnline(bool online)
    {
        if (!IsArchive || IsOnline == online)
        {
            return;
        }

        IsOnline = online;
        if (Catalog is not null)
        {
            // Keeps the stored catalog's online flag in step with IsOnline by replacing it with an
            // updated copy.
            Catalog = Catalog with { IsOnline = online };
        }

        if (!online)
        {
            SetWriteEnabled(false);
        }

        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(RootStatusTooltip));
        OnPropertyChanged(nameof(AccessTooltip));
        OnPropertyChanged(nameof(CanCreateReferences));
        OnPropertyChanged(nameof(CanHashUnexpected));
        OnPropertyChanged(nameof(CanVerifyAll));
    }
    public long FilesWithoutReferenceCount => Statistics.UntrackedFiles;
    public long ExpectedFilesWithoutReferenceCount =>
        Statistics.ExpectedFilesWithoutReference;
    public long UnexpectedFileCount => Statistics.UnexpectedFiles;
    /// <summary>
    /// When the statistics give no protected count, every unexpected file is treated as protected.
    /// </summary>
    public long ProtectedUnexpectedFileCount =>
        Statistics.ProtectedUnexpectedFiles ?? Statistics.UnexpectedFiles;
    public long HashedUnexpectedFileCount => Statistics.IdentifiedUnexpectedFiles;
    /// <summary>
    /// Missing files that may be the source of a probable move are hidden from the missing and
    /// total counts. Example: 5 missing and 3 probable moves give 3 pending sources, 2 visible
    /// missing and, with 100 total files, 97 visible files; with 8 moves the minimum caps it at 5.
    /// </summary>
    public long VisiblePendingMoveSourceCount =>
        Math.Min(Statistics.MissingFiles, Statistics.ProbableMoves);
    public long VisibleMissingFileCount =>
        Math.Max(0, Statistics.MissingFiles - VisiblePendingMoveSourceCount);
    public long VisibleFileCount =>
        Math.Max(0, Statistics.TotalFiles - VisiblePendingMoveSourceCount);
    /// <summary>
    /// Falls back to totals minus unexpected, expected-without-reference and missing files, clamped
    /// at zero: 100 total, 10 unexpected, 5 without reference and 5 missing give 80.
    /// </summary>
    public long ReferencedFileCount =>
        Statistics.ExpectedPresentFilesWithAnyReference
        ?? Math.Max(0, Statistics.TotalFiles - Statistics.UnexpectedFiles -
            Statistics.ExpectedFilesWithoutReference - Statistics.MissingFiles);
    /// <summary>
    /// Falls back to files needing verification minus those that have no reference, are protected
    /// unexpected or are missing, clamped at zero: 20 − 5 − 4 − 3 gives 8.
    /// </summary>
    public long FlaggedReferenceCount =>
        Statistics.FlaggedReferenceFiles
        ?? Math.Max(0, Statistics.NeedsVerificationFiles -
            Statistics.ExpectedFilesWithoutReference -
            ProtectedUnexpectedFileCount -
            Statistics.MissingFiles);
    /// <summary>
    /// This, CanHashUnexpected and CanVerifyAll need an online archive; CanVerifyFlagged also
    /// allows the all-archives row and does not check IsOnline.
    /// </summary>
    public bool CanCreateReferences =>
        IsArchive && IsOnline && ExpectedFilesWithoutReferenceCount > 0;
    public bool CanHashUnexpected =>
        IsArchive && IsOnline && ProtectedUnexpectedFileCount > 0;
    public bool CanVerifyFlagged => (IsArchive || IsAllArchives)
                                    && FlaggedReferenceCount > 0;
    public bool CanVerifyAll => IsArchive && IsOnline && ReferencedFileCount > 0;
    public string RefreshActionText =>
        IsAllArchives
            ? Main_Window.RefreshActionText_RefreshAllOnlineFile_Text
            : Main_Window.RefreshActionText_RefreshFileList_Text;
    /// <summary>
    /// Exactly one file uses the singular text; any other count, zero included, is formatted into
    /// the plural text.
    /// </summary>
    public string CreateReferencesActionText => ExpectedFilesWithoutReferenceCount == 1
        ? Main_FileInspector.CreateReferencesActionText_SaveChecksum1_Text
        : string.Format(CultureInfo.CurrentCulture,
            Main_FileInspector
                .CreateReferencesActionText_SaveChecksums_Text,
            ExpectedFilesWithoutReferenceCount);
    public string HashUnexpectedActionText =>
        string.Format(CultureInfo.CurrentCulture,
            Main_FileInspector.HashUnexpectedActionText_CheckUnexpectedFiles_Text,
            ProtectedUnexpectedFileCount);
    public string VerifyFlaggedActionText =>
        string.Format(CultureInfo.CurrentCulture,
            Main_FileInspector.VerifyFlaggedActionText_CheckIntegrityForFlagged_Text,
            FlaggedReferenceCount);
    public string Name { get; private set; }
    public string RootPath { get; private set; }
    public bool IsOnline { get; private set; }

    /// <summary>
    /// Aggregate rows get fixed labels. For archives, a RootState other than Available decides the
    /// text whatever IsOnline is, and Available reads as online only when IsOnline is true.
    /// </summary>
    public string StatusText => Kind switch
    {
        ArchiveListItemKind.AllArchives => Main_Archives.StatusText_All_Text,
        ArchiveListItemKind.AcceptedDeletions => Main_Archives.StatusText_History_Text,
        _ => RootState switch
        {
            ArchiveRootState.RelocationSuggested => Main_Archives.StatusText_Relocated_Text,
            ArchiveRootState.IdentityUnconfirmed => Main_Archives.StatusText_NotFound_Text,
            ArchiveRootState.IdentityMismatch => Main_Archives.StatusText_WrongVolume_Text,
            ArchiveRootState.Available when IsOnline => Main_Archives.StatusText_Online_Text,
            _ => Main_Archives.StatusText_Offline_Text
        }
    };
    public ArchiveStatistics Statistics { get; }

    /// <summary>
    /// The history row shows the accepted-missing count with a plural suffix unless it is exactly
    /// 1; other rows show the visible file count, which excludes pending move sources, beside the
    /// formatted total bytes, which are not reduced.
    /// </summary>
    public string Summary => IsAcceptedDeletions
        ? string.Format(CultureInfo.CurrentCulture,
            Main_Archives.Summary_AcceptedDeletion_Text,
            Statistics.AcceptedMissingFiles,
            Statistics.AcceptedMissingFiles == 1
                ? string.Empty
                : Main_Archives.Summary_S_Text)
        : string.Format(CultureInfo.CurrentCulture,
            Main_Archives.Summary_Files_Text,
        VisibleFileCount,
            DisplayFormatting.Bytes(Statistics.TotalBytes));

    /// <summary>
    /// Lists each nonzero finding in a fixed order. The missing entry uses the visible count, so
    /// files matched to probable moves appear only under the location-review entry.
    /// </summary>
    public string AttentionSummary
    {
        get
        {
            if (IsAcceptedDeletions)
            {
                return Main_Archives.AttentionSummary_HiddenFromNormalArchive_Text;
            }

            var issues = new List<string>();
            if (VisibleMissingFileCount > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_Missing_Text,
                    VisibleMissingFileCount));
            }

            if (Statistics.RemovedDuplicateCopies > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_RemovedDuplicateCopies_Text,
                    Statistics.RemovedDuplicateCopies));
            }

            if (Statistics.ProbableMoves > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_LocationReviews_Text,
                Statistics.ProbableMoves));
            }

            if (UnexpectedFileCount > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_Unexpected_Text,
                UnexpectedFileCount));
            }

            if (FlaggedReferenceCount > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_IntegrityChecksNeeded_Text,
                FlaggedReferenceCount));
            }

            if (ExpectedFilesWithoutReferenceCount > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_ExpectedFilesNeedA_Text,
                ExpectedFilesWithoutReferenceCount));
            }

            if (Statistics.MismatchedFiles > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_Mismatches_Text,
                Statistics.MismatchedFiles));
            }

            if (Statistics.UnreadableFiles > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_Unreadable_Text,
                Statistics.UnreadableFiles));
            }

            if (Statistics.UnauthorizedDuplicateFiles > 0)
            {
                issues.Add(string.Format(CultureInfo.CurrentCulture,
                    Main_Archives.AttentionSummary_DuplicateMembers_Text,
                Statistics.UnauthorizedDuplicateFiles));
            }

            // With no findings a single all-clear text is shown; otherwise the entries are joined
            // with a bullet separator.
            return issues.Count == 0
                ? Main_Archives.AttentionSummary_NoUnresolvedFindings_Text
                : string.Join(" • ", issues);
        }
    }
}
