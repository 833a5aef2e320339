/*
 * Returns facet values for a file search query: file extensions, a folder's children, and a
 * folder's descendants.
 */
namespace ArchiveWitness.Core.Services;

public interface IFileFilterFacetStore
{
    Task<IReadOnlyList<string>> GetFileExtensionsAsync(FileSearchQuery query, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> GetFolderChildrenAsync(FileSearchQuery query, string parentFolder, CancellationToken cancellationToken);
    /// <summary>
    /// The levels argument limits how many folder levels below parentFolder are returned.
    /// </summary>
    Task<IReadOnlyList<string>> GetFolderDescendantsAsync(
        FileSearchQuery query,
        string parentFolder,
        int levels,
        CancellationToken cancellationToken);
}
