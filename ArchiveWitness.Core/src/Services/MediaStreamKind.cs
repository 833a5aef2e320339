/*
 * Kinds of media stream, with Unknown as the zero default value.
 */
namespace ArchiveWitness.Core.Services;

public enum MediaStreamKind
{
    Unknown = 0,
    Audio = 1,
    Video = 2,
    Subtitle = 3,
    Data = 4,
    Attachment = 5,
}
