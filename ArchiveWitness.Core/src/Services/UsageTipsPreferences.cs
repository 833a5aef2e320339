namespace ArchiveWitness.Core.Services;

/// <summary>
/// Stores persistent onboarding preferences for category-specific usage tips.
/// </summary>
/// <param name="NeverShowAgain">Whether all usage tips should no longer be shown.</param>
/// <param name="CompletedCategories">Categories that the author has already viewed.</param>
public sealed record UsageTipsPreferences(
    bool NeverShowAgain,
    IReadOnlyList<string> CompletedCategories)
{
    /// <summary>
    /// Gets the default preference set for first-time launch.
    /// </summary>
    public static UsageTipsPreferences Defaults { get; } = new(false, Array.Empty<string>());

    /// <summary>
    /// Removes invalid names and sorts category names consistently.
    /// </summary>
    /// <returns>A normalized preference snapshot.</returns>
    public UsageTipsPreferences Normalize()
    {
        // The null fallback handles a deserialized record whose list came back null. Entries are
        // trimmed before de-duplication, so " tips " and "tips" collapse to one; ordinal ordering
        // keeps the saved list stable across cultures.
        return this with
        {
            CompletedCategories = (CompletedCategories ?? Array.Empty<string>())
                .Where(category => !string.IsNullOrWhiteSpace(category))
                .Select(category => category.Trim())
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray()
        };
    }

    /// <summary>
    /// Returns whether the overlay should show the requested category.
    /// </summary>
    /// <param name="category">The internal category name to test.</param>
    /// <returns><see langword="true"/> when the category should be shown.</returns>
    public bool ShouldShow(string category) =>
        !NeverShowAgain &&
        !CompletedCategories.Contains(category, StringComparer.Ordinal);

    /// <summary>
    /// Records that a category has been viewed.
    /// </summary>
    /// <param name="category">The internal category name to mark as viewed.</param>
    /// <returns>An updated preference snapshot.</returns>
    public UsageTipsPreferences Complete(string category)
    {
        // Blank names are rejected here rather than silently dropped by Normalize.
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        // Normalize runs after appending, so completing an already-seen category leaves the list
        // unchanged and surrounding spaces are trimmed away.
        return (this with
        {
            CompletedCategories = CompletedCategories.Append(category).ToArray()
        }).Normalize();
    }
}
