/*
 * Holds one editable source-to-target prefix pair and classifies it as a specific mapping or a
 * root fallback for the editor policy. A blank id is replaced with a new version-7 GUID, and null
 * prefixes become empty strings. Changing either prefix re-raises both classification properties,
 * since each depends on both values.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public class OrderedPathMappingRowViewModel : ViewModelBase
{
    private string _sourcePrefix;
    private string _targetPrefix;

    public OrderedPathMappingRowViewModel(Guid id, string sourcePrefix, string targetPrefix)
    {
        Id = id == Guid.Empty ? Guid.CreateVersion7() : id;
        _sourcePrefix = sourcePrefix ?? string.Empty;
        _targetPrefix = targetPrefix ?? string.Empty;
    }

    public Guid Id { get; }

    public string SourcePrefix
    {
        get => _sourcePrefix;
        set
        {
            // The classification notifications fire only when SetProperty reports that the value
            // changed.
            if (SetProperty(ref _sourcePrefix, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsSpecificMapping));
                OnPropertyChanged(nameof(IsRootFallback));
            }
        }
    }

    public string TargetPrefix
    {
        get => _targetPrefix;
        set
        {
            if (SetProperty(ref _targetPrefix, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsSpecificMapping));
                OnPropertyChanged(nameof(IsRootFallback));
            }
        }
    }

    /// <summary>
    /// A row is specific only when both prefixes are non-blank and at least one of them is not an
    /// archive-root pattern; a blank prefix or two root patterns make it a fallback.
    /// </summary>
    public bool IsSpecificMapping =>
        !string.IsNullOrWhiteSpace(SourcePrefix)
        && !string.IsNullOrWhiteSpace(TargetPrefix)
        && (!OrderedPathMappingPolicy.IsArchiveRootPattern(SourcePrefix)
            || !OrderedPathMappingPolicy.IsArchiveRootPattern(TargetPrefix));

    public bool IsRootFallback => !IsSpecificMapping;
}
