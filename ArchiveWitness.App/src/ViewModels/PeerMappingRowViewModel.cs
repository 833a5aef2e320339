/*
 * Shows the base mapping row's source and target prefixes under left and right names. A change is
 * raised only when the new value differs under ordinal comparison.
 */
namespace ArchiveWitness.App.ViewModels;

public sealed class PeerMappingRowViewModel(
    Guid id,
    string leftPrefix,
    string rightPrefix)
    : OrderedPathMappingRowViewModel(id, leftPrefix, rightPrefix)
{
    public string LeftPrefix
    { get => SourcePrefix; set
    {
        if (!string.Equals(SourcePrefix, value, StringComparison.Ordinal))
        { SourcePrefix = value; OnPropertyChanged(); }
    }}

    public string RightPrefix
    { get => TargetPrefix; set
    {
        if (!string.Equals(TargetPrefix, value, StringComparison.Ordinal))
        { TargetPrefix = value; OnPropertyChanged(); }
    }}
}
