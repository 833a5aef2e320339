/*
 * Pairs a device binding string with the source it was derived from.
 */
namespace ArchiveWitness.Core.Licensing;

public sealed record DeviceIdentity(string DeviceBinding, DeviceIdentitySource Source);
