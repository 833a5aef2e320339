/*
 * Names how a file in scope is treated: protected, inventoried or excluded.
 */
namespace ArchiveWitness.Core.Services;

public enum FileScopeTreatment
{
    Protected,
    InventoryOnly,
    Excluded
}
