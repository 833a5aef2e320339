namespace ArchiveWitness.App.Services;

// An archive-specific setting beside the global value it was resolved
// against. Null is deliberately "inherit"; false remains a true explicit
// "always read-only" rather than "I have not chosen anything yet".
public sealed record ArchiveOpenWritePreference(
    bool Enabled,
    bool? Override,
    bool GlobalEnabled);
