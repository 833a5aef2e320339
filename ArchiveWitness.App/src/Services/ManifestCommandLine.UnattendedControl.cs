/*
 * Job control for runs without an operator, where pause and skip requests are never reported.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

public static partial class ManifestCommandLine
{
    private sealed class UnattendedControl : IResumableJobControl
    {
        public bool IsPauseRequested => false;
        /// <summary>
        /// Hands back the caller's token unchanged, so only outside cancellation can stop an item.
        /// </summary>
        public CancellationToken BeginCurrentItem(CancellationToken token) => token;
        public void EndCurrentItem() { }
        public bool ConsumeSkipCurrentItemRequest() => false;
    }
}
