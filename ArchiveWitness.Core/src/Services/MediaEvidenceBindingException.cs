namespace ArchiveWitness.Core.Services;

/// <summary>
/// Signals that accepting a ledger row would not preserve exact evidence identity.
/// </summary>
public sealed class MediaEvidenceBindingException(string message) : InvalidOperationException(message);
