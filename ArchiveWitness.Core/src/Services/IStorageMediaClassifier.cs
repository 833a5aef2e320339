/*
 * Classifies the kind of storage media behind a root path.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IStorageMediaClassifier
{
    StorageMediaKind Classify(string rootPath);
}
