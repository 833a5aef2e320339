/*
 * Lists the two job result facets, extension and detail.
 */
namespace ArchiveWitness.Core.Services;

public enum JobResultFacet
{
    Extension = 0,
    Detail = 1,
}
