/*
 * Declares how code asks whether a tip category should show, marks it completed, or turns every
 * tip off, plus the known category keys.
 */
namespace ArchiveWitness.App.Services;

public interface IUsageTipsHost
{
    bool ShouldShowUsageTips(string category);
    Task CompleteUsageTipsAsync(string category);
    Task DisableAllUsageTipsAsync();
}

/// <summary>
/// Stable string keys for the category parameter.
/// </summary>
public static class UsageTipCategories
{
    public const string InitialArchive = "initial-archive";
    public const string PeerComparison = "peer-comparison";
    public const string ManifestImport = "manifest-import";
    public const string ChecksumTools = "checksum-tools";
}
