/*
 * Names the three actions a license dialog can request: start trial, activate, deactivate.
 */
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace ArchiveWitness.App.Services;

public enum LicenseDialogAction
{
    StartTrial,
    Activate,
    Deactivate
}
