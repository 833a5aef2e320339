/*
 * Holds the application's saved settings as one immutable record and turns any loaded shape into
 * the current one. Normalize fills missing values with defaults and replaces enum values that are
 * not defined. It applies migrations gated on the incoming schema version and strips empty or
 * duplicate archive ids. The per-archive query helpers use the null-forgiving operator on the
 * override collections, so they expect an instance from Normalize or Defaults. A per-archive
 * override or membership in a "use global policy" list takes precedence over the archive's own
 * setting or the global default.
 */
namespace ArchiveWitness.Core.Services;

/// <summary>
/// When the optional parameters after Logging are omitted, the collection and preference values
/// stay null until Normalize replaces them.
/// </summary>
public sealed record ApplicationSettings(
    int SchemaVersion,
    StartupRefreshBehavior StartupRefresh,
    ArchiveRegistrationPolicy RegistrationPolicy,
    ReadPolicySettings NormalReadPolicy,
    ReadPolicySettings DelicateReadPolicy,
    IReadOnlyList<FileDigestAlgorithm> DefaultHashAlgorithms,
    DisplayPreferences Display,
    LoggingPreferences Logging,
    FileDigestAlgorithm DefaultPrimaryHashAlgorithm = FileDigestAlgorithm.Sha256,
    DigestPreferenceMode DefaultDigestPreferenceMode = DigestPreferenceMode.Automatic,
    FileScopePolicy? DefaultFileScopePolicy = null,
    string? FfmpegDirectoryOverride = null,
    WorkspacePreferences? Workspace = null,
    bool SuppressExactPeerMappingConfirmation = false,
    DisplayPreferences? SingleArchiveDisplay = null,
    UsageTipsPreferences? UsageTips = null,
    bool ChecksumFileAssociationPromptCompleted = false,
    int FileTablePageSize = 5000,
    IReadOnlyDictionary<Guid, bool>? ArchiveStartupRefreshOverrides = null,
    bool DefaultReadGently = false,
    IReadOnlyList<Guid>? ArchivesUsingGlobalDigestPolicy = null,
    IReadOnlyList<Guid>? ArchivesUsingGlobalFileScopePolicy = null,
    IReadOnlyList<Guid>? ArchivesUsingGlobalReadPolicy = null,
    ArchiveSyncWorkspacePreferences? ArchiveSyncWorkspace = null,
    bool DefaultOpenWriteEnabled = false,
    IReadOnlyDictionary<Guid, bool>? ArchiveOpenWriteOverrides = null,
    ApplicationTheme Theme = ApplicationTheme.Dark,
    InterfaceDensity Density = InterfaceDensity.Comfortable,
    IReadOnlyList<ManifestImportProfile>? ManifestImportProfiles = null,
    ArchiveSyncWorkspacePreferences? ManifestImportWorkspace = null)
{
    // Normalize stamps this on its result, and its version checks (13, 14, 16, 17) compare the
    // incoming value before it is overwritten.
    public const int CurrentSchemaVersion = 19;
    // Normalize falls back to this value when the stored page size is not positive or the schema
    // is older than 16.
    public const int DefaultFileTablePageSize = 5000;

    // Every collection here is non-null, so the query helpers work on this instance without
    // Normalize. ArchiveSyncWorkspace, ManifestImportProfiles and ManifestImportWorkspace remain
    // null.
    public static ApplicationSettings Defaults { get; } = new(
        CurrentSchemaVersion,
        StartupRefreshBehavior.RefreshOnlineArchives,
        ArchiveRegistrationPolicy.AskEveryTime,
        ReadPolicySettings.NormalDefaults,
        ReadPolicySettings.DelicateDefaults,
        new[] { FileDigestAlgorithm.Sha256 },
        DisplayPreferences.Defaults,
        LoggingPreferences.Defaults,
        FileDigestAlgorithm.Sha256,
        DigestPreferenceMode.Automatic,
        FileScopePolicy.Default,
        null,
        WorkspacePreferences.Defaults,
        false,
        DisplayPreferences.SingleArchiveDefaults,
        UsageTipsPreferences.Defaults,
        ChecksumFileAssociationPromptCompleted: false,
        FileTablePageSize: DefaultFileTablePageSize,
        new Dictionary<Guid, bool>(),
        false,
        Array.Empty<Guid>(),
        Array.Empty<Guid>(),
        Array.Empty<Guid>(),
        null,
        DefaultOpenWriteEnabled: false,
        new Dictionary<Guid, bool>(),
        ApplicationTheme.Dark,
        InterfaceDensity.Comfortable,
        null,
        null);

    /// <summary>
    /// 将较旧或宽容的设置形状归一为当前规范化形式。
    /// </summary>
    /// <remarks>
    /// 语义契约：缺失或向前兼容的值应由此方法产生稳定的默认值，而非语义混乱的自动关闭。
    /// </remarks>
    public ApplicationSettings Normalize()
    {
        // Display is declared non-nullable, but a null can still arrive at runtime, so it is
        // replaced before use.
        var display = Display ?? DisplayPreferences.Defaults;
        // Settings saved before version 13 get all six table columns switched on, whatever they
        // held.
        if (SchemaVersion < 13)
            display = display with
            {
                ShowArchiveColumn = true,
                ShowFolderColumn = true,
                ShowFileColumn = true,
                ShowSizeColumn = true,
                ShowIntegrityColumn = true,
                ShowActionColumn = true,
            };
        // The stored single-archive layout is used only from version 14 on. Otherwise it is
        // derived from the main display with the archive column hidden, so a version 12 file shows
        // every column except Archive.
        var originalSingleDisplay = SchemaVersion >= 14 && SingleArchiveDisplay is not null
            ? SingleArchiveDisplay
            : display with { ShowArchiveColumn = false };

        // The policy is normalized before filtering and again when stored in the result.
        var defaultFileScope = (DefaultFileScopePolicy ?? FileScopePolicy.Default).Normalize();
        // Only rules that exclude desktop.ini (matched case-insensitively) are removed; rules
        // giving it any other treatment survive.
        defaultFileScope = defaultFileScope with
        {
            Rules = defaultFileScope.Rules
                .Where(rule => !rule.Pattern.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || rule.Treatment != FileScopeTreatment.Excluded)
                .ToArray()
        };
        // An undefined primary algorithm or preference mode falls back to Sha256 or Automatic
        // instead of failing.
        var primary = Enum.IsDefined(DefaultPrimaryHashAlgorithm) ? DefaultPrimaryHashAlgorithm : FileDigestAlgorithm.Sha256;
        var preferenceMode = Enum.IsDefined(DefaultDigestPreferenceMode) ? DefaultDigestPreferenceMode : DigestPreferenceMode.Automatic;
        // Undefined values are dropped, the primary is put first, and Distinct keeps the first
        // occurrence. With primary Sha256 and a stored list [A, Sha256, A, undefined], the result
        // is [Sha256, A].
        var selected = (DefaultHashAlgorithms ?? Array.Empty<FileDigestAlgorithm>())
            .Where(Enum.IsDefined)
            .Prepend(primary)
            .Distinct()
            .ToArray();
        // The stored algorithm list, primary and preference mode are all read back from the policy
        // after its own Normalize, not from the locals above.
        var digestPolicy = new DigestAlgorithmPolicy(
            primary,
            selected.Where(algorithm => algorithm != primary).ToArray(),
            preferenceMode).Normalize();
        // A value of 0 or -1 becomes 5000, and so does any value saved under schema 15 or older.
        var fileTablePageSize = SchemaVersion >= 16 && FileTablePageSize > 0
            ? FileTablePageSize
            : DefaultFileTablePageSize;
        // Overrides saved before version 17 are discarded entirely, and entries keyed by an empty
        // Guid are dropped.
        var startupOverrides = SchemaVersion >= 17 && ArchiveStartupRefreshOverrides is not null
            ? ArchiveStartupRefreshOverrides.Where(static pair => pair.Key != Guid.Empty)
                .ToDictionary(static pair => pair.Key, static pair => pair.Value)
            : new Dictionary<Guid, bool>();
        // The per-archive "use global policy" lists are kept whatever schema version they were
        // saved at. A missing list becomes empty, so every archive keeps its own policy.
        var digestOverrides = NormalizeArchiveIds(ArchivesUsingGlobalDigestPolicy);
        var fileScopeOverrides = NormalizeArchiveIds(ArchivesUsingGlobalFileScopePolicy);
        var readPolicyOverrides = NormalizeArchiveIds(ArchivesUsingGlobalReadPolicy);

        // Members not listed here, such as SuppressExactPeerMappingConfirmation, DefaultReadGently
        // and DefaultOpenWriteEnabled, are copied unchanged. Open-write overrides are kept at any
        // schema version, unlike startup overrides. Manifest profiles need both Ids non-empty, and
        // the first profile with each Id wins.
        return this with
        {
            SchemaVersion = CurrentSchemaVersion,
            Theme = Enum.IsDefined(Theme) ? Theme : ApplicationTheme.Dark,
            Density = Enum.IsDefined(Density) ? Density : InterfaceDensity.Comfortable,
            StartupRefresh = Enum.IsDefined(StartupRefresh) ? StartupRefresh : StartupRefreshBehavior.RefreshOnlineArchives,
            RegistrationPolicy = Enum.IsDefined(RegistrationPolicy) ? RegistrationPolicy : ArchiveRegistrationPolicy.AskEveryTime,
            NormalReadPolicy = (NormalReadPolicy ?? ReadPolicySettings.NormalDefaults).Normalize(false),
            DelicateReadPolicy = (DelicateReadPolicy ?? ReadPolicySettings.DelicateDefaults).Normalize(true),
            DefaultHashAlgorithms = digestPolicy.AllAlgorithms,
            DefaultPrimaryHashAlgorithm = digestPolicy.Primary,
            DefaultDigestPreferenceMode = digestPolicy.PreferenceMode,
            Display = display.Normalize(),
            SingleArchiveDisplay = originalSingleDisplay.Normalize(),
            Logging = Logging ?? LoggingPreferences.Defaults,
            Workspace = (Workspace ?? WorkspacePreferences.Defaults).Normalize(),
            UsageTips = (UsageTips ?? UsageTipsPreferences.Defaults).Normalize(),
            DefaultFileScopePolicy = defaultFileScope.Normalize(),
            FfmpegDirectoryOverride = string.IsNullOrWhiteSpace(FfmpegDirectoryOverride) ? null : FfmpegDirectoryOverride.Trim(),
            FileTablePageSize = fileTablePageSize,
            ArchiveStartupRefreshOverrides = startupOverrides,
            ArchiveOpenWriteOverrides = ArchiveOpenWriteOverrides is null
                ? new Dictionary<Guid, bool>()
                : ArchiveOpenWriteOverrides.Where(static pair => pair.Key != Guid.Empty).ToDictionary(static pair => pair.Key, static pair => pair.Value),
            ArchivesUsingGlobalDigestPolicy = digestOverrides,
            ArchivesUsingGlobalFileScopePolicy = fileScopeOverrides,
            ArchivesUsingGlobalReadPolicy = readPolicyOverrides,
            ArchiveSyncWorkspace = ArchiveSyncWorkspace?.Normalize(),
            ManifestImportWorkspace = ManifestImportWorkspace?.Normalize(),
            ManifestImportProfiles = (ManifestImportProfiles ?? Array.Empty<ManifestImportProfile>())
                .Where(static profile => profile.Id != Guid.Empty && profile.ArchiveId != Guid.Empty)
                .DistinctBy(static profile => profile.Id)
                .ToArray(),
        };
    }

    // Sorting makes equal id sets produce identical arrays, regardless of the order or duplicates
    // in which they were saved.
    private static Guid[] NormalizeArchiveIds(IReadOnlyList<Guid>? archiveIds) =>
        (archiveIds ?? Array.Empty<Guid>()).Where(static id => id != Guid.Empty).Distinct().Order().ToArray();

    /// <summary>
    /// 返回某归档在应用启动时的在线刷新策略：存在单独覆盖时优先采用其值，否则采用全局默认策略。
    /// </summary>
    public bool ShouldRefreshArchiveAtStartup(Guid archiveId) =>
        ArchiveStartupRefreshOverrides!.TryGetValue(archiveId, out var overridden)
            ? overridden
            : StartupRefresh == StartupRefreshBehavior.RefreshOnlineArchives;

    // The same flag chooses the policy and is passed to its conversion, so the delicate policy is
    // always converted in delicate mode.
    public HashingOptions GetHashingOptions(bool delicateDrive) =>
        delicateDrive ? DelicateReadPolicy.ToHashingOptions(true) : NormalReadPolicy.ToHashingOptions(false);

    /// <summary>
    /// 全局请求剖面默认值。
    /// </summary>
    public DigestAlgorithmPolicy DefaultDigestPolicy => new DigestAlgorithmPolicy(
        DefaultPrimaryHashAlgorithm,
        DefaultHashAlgorithms.Where(algorithm => algorithm != DefaultPrimaryHashAlgorithm).ToArray(),
        DefaultDigestPreferenceMode).Normalize();

    // Membership means the archive follows the global policy. These lookups assume Normalize or
    // Defaults has filled the lists.
    public bool UsesGlobalDigestPolicy(Guid archiveId) => ArchivesUsingGlobalDigestPolicy!.Contains(archiveId);
    public bool UsesGlobalFileScopePolicy(Guid archiveId) => ArchivesUsingGlobalFileScopePolicy!.Contains(archiveId);
    public bool UsesGlobalReadPolicy(Guid archiveId) => ArchivesUsingGlobalReadPolicy!.Contains(archiveId);
}
