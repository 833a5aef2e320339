/*
 * Lists the actions a two-sided comparison can take on a file pair and the columns of the
 * comparison view, where left columns mirror right ones.
 */
namespace ArchiveWitness.Core.Services;

public enum ComparisonAction
{
    Skip,
    Review,
    CopyLeftToRight,
    CopyRightToLeft,
    ReplaceLeft,
    ReplaceRight,
    RemoveLeft,
    RemoveRight,
    UpdateEvidenceLeft,
    UpdateEvidenceRight,
    RenameLeft,
    RenameRight,
    SaveManifestReference,
    RecordExternalObservation,
    MarkUnexpected,
    CreateExpectedMissing,
    RecordMissing,
    CheckFile,
    RecordAndSaveManifestReference,
    AcceptManifestRemoval,
    RemoveUnexpectedRecord
}

public enum ComparisonColumn
{
    LeftPath,
    LeftProtection,
    LeftLocation,
    LeftChecksum,
    Comparison,
    Action,
    RightChecksum,
    RightLocation,
    RightProtection,
    RightPath,
    Evidence,
    RestoreSource,
    /// <summary>
    /// The extension columns come after RestoreSource rather than beside their paths, so values 0
    /// to 11 keep the earlier columns' numbers.
    /// </summary>
    LeftExtension,
    RightExtension
}
