/*
 * Supplies a resumable-job control for runs with nobody present: it never pauses, never skips an
 * item, and ends items with no work.
 */
using ArchiveWitness.Core.Data;
using ArchiveWitness.Core.Models;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Microsoft.Win32.SafeHandles;

namespace ArchiveWitness.App.Services;

public static class ManifestCommandLine
{
    private sealed class UnattendedControl : IResumableJobControl
    {
        public bool IsPauseRequested => false;
        /// <summary>
        /// Hands back the caller's token unchanged, so only outside cancellation can stop the
        /// current item.
        /// </summary>
        public CancellationToken BeginCurrentItem(CancellationToken token) => token;
        public void EndCurrentItem() { }
        public bool ConsumeSkipCurrentItemRequest() => false;
    }
}
