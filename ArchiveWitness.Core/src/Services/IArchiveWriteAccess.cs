/*
 * Answers whether writing is enabled for an archive at a given root path.
 */
namespace ArchiveWitness.Core.Services;

public interface IArchiveWriteAccess
{
    bool IsWriteEnabled(Guid archiveId, string rootPath);
}
