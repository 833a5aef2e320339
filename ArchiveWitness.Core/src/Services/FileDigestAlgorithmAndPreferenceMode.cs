/*
 * Lists supported file digest algorithms and automatic or manual digest preference.
 */
namespace ArchiveWitness.Core.Services;

public enum FileDigestAlgorithm
{
    Sha256,
    Sha512,
    Sha1,
    Md5,
    Blake3
}

public enum DigestPreferenceMode
{
    Automatic,
    Manual
}
