/*
 * Decides whether a named action may run while other jobs hold claims on resources. It checks each
 * active claim against the action's dependencies and blocks on the first one that matches by
 * resource kind, overlapping key and at least one shared effect flag. Relative paths ending in '/'
 * are treated as folders that cover everything beneath them.
 */
using System.Globalization;

namespace ArchiveWitness.Core.Services;

public static class ResourceClaimPolicy
{
    public static ActionAvailability Evaluate(
        IEnumerable<ResourceClaim> claims,
        IEnumerable<ActionResourceDependency> dependencies,
        string actionName)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(dependencies);
        ArgumentException.ThrowIfNullOrWhiteSpace(actionName);
        // Materialized once because the dependency list is searched again for every active claim.
        var dependencyList = dependencies.ToArray();

        foreach (var claim in claims.Where(IsActive))
        {
            // Device claims never block an action here, even when a dependency names them.
            if (claim.ResourceKind is ResourceKind.PhysicalDevice)
            {
                continue;
            }

            // Only the first matching dependency is reported, so the order of the dependencies
            // decides which fact appears in the message.
            var dependency = dependencyList.FirstOrDefault(candidate =>
                candidate.ResourceKind == claim.ResourceKind
                && ResourcesOverlap(claim.ResourceKind, candidate.ResourceKey, claim.ResourceKey)
                && (candidate.InvalidatedBy & claim.Effects) != 0);
            if (dependency is null)
            {
                continue;
            }

            // Only the effects that both the claim and the dependency share are reported, not all
            // of the claim's effects.
            var effects = dependency.InvalidatedBy & claim.Effects;
            // A claim on RelativePath "docs/" with no display name is shown as
            // "RelativePath/docs/".
            var displayName = claim.DisplayName ?? $"{claim.ResourceKind}/{claim.ResourceKey}";
            var template = LegacyOperationText.Template(OperationReason.Jobs_ResourceClaimPolicy_Evaluate_IsUnavailableBecauseMay_Text, false);
            var message = string.Format(
                CultureInfo.CurrentCulture,
                template,
                actionName,
                claim.JobName,
                dependency.FactDescription,
                displayName);
            return new ActionAvailability(
                false,
                claim.JobId,
                claim.JobName,
                claim.ResourceKind,
                displayName,
                effects,
                dependency.FactDescription,
                message);
        }

        // Also reached when there are no claims at all, or when every claim is inactive or a
        // device claim.
        return ActionAvailability.Allowed;
    }

    /// <summary>
    /// This relies on the numeric order of the enum, so every state declared at or before
    /// Cancelling counts as active, as does Interrupted.
    /// </summary>
    public static bool IsActive(ResourceClaim claim) =>
        claim.JobState is <= PersistentJobState.Cancelling or PersistentJobState.Interrupted;

    public static bool ResourcesOverlap(ResourceKind kind, string left, string right)
    {
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (kind != ResourceKind.RelativePath)
        {
            return false;
        }

        // "docs/" and "docs" count as the same folder.
        if ((left.EndsWith('/') || right.EndsWith('/'))
            && string.Equals(left.TrimEnd('/'), right.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // "docs/" covers "docs/a.txt" in either argument position, while "docs/" and "docsx/a" do
        // not overlap.
        return (left.EndsWith('/') && right.StartsWith(left, StringComparison.OrdinalIgnoreCase))
            || (right.EndsWith('/') && left.StartsWith(right, StringComparison.OrdinalIgnoreCase));
    }
}
