/*
 * Value-equality record holding archive ids and file digest algorithms, both as read-only lists.
 */
using ArchiveWitness.Core.Domain;


namespace ArchiveWitness.Core.Services;

public sealed record DigestPolicySearchContext(
    IReadOnlyList<Guid> ArchivesUsingGlobalPolicy,
    IReadOnlyList<FileDigestAlgorithm> GlobalAlgorithms);
