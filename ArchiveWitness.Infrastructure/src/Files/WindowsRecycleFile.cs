using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ArchiveWitness.Infrastructure.Files;

/// <summary>
/// Moves a file to the Windows recycle bin through the shell, so it can be restored from there.
/// Only called on Windows; SystemArchiveFileOperations refuses recycling elsewhere.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsRecycleFile
{
    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOperation
    {
        public IntPtr Window;
        public uint Function;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOperation operation);

    public static Task RecycleAsync(string fullPath, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The shell reads a list of paths ended by an empty string, hence the two NULs.
            var operation = new ShFileOperation
            {
                Function = FoDelete,
                From = fullPath + "\0\0",
                Flags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi,
            };
            var result = SHFileOperation(ref operation);
            if (result != 0 || operation.AnyOperationsAborted)
                throw new IOException($"The file could not be moved to the recycle bin (shell error {result}).");
        }, cancellationToken);
}
