/*
 * Runs the licensing dialog from start to finish. Without a license manager it only shows an
 * unavailable message. Otherwise it may refresh the license options, prompts with actions that
 * depend on the current license state, and runs the chosen trial, activation or deactivation
 * through the manager. It then applies the returned state and shows the summary.
 */
using System.Reflection;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using Avalonia.Threading;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    private enum ArchiveInheritanceCategory
    {
        Digest,
        FileScope,
        Read
    }

    [RelayCommand]
    private async Task ShowLicensingAsync()
    {
        if (_licenseManager is null)
        {
            await _interaction.ShowMessageAsync(
                App_Licensing.Licensing_ShowLicensingAsync_LicensingUnavailable_Text,
                App_Licensing.Licensing_ShowLicensingAsync_ThisApplicationCompositionDoes_Text);
            return;
        }

        // Falls back to "0.0.0" when the entry assembly or its version is missing. The trial and
        // activation calls below receive this string.
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        // The refresh is attempted only when not fully licensed, before the options are read for
        // the online and trial flags.
        if (!_licenseState.IsFullyLicensed)
        {
            await TryRefreshLicenseOptionsAsync(version);
        }

        var result = await _interaction.PromptLicenseAsync(new LicenseDialogRequest(
            LicenseSummary,
            LicenseDetail,
            !_licenseState.IsFullyLicensed && _licenseOptions?.Mode == LicenseServiceMode.Online,
            _licenseOptions?.TrialAvailable == true,
            ShowActivation: !_licenseState.IsFullyLicensed,
            ShowDeactivation: _licenseState.Kind == LicenseStateKind.ActivePerpetual));

        // A null result means the dialog was dismissed: the state and the message are left
        // untouched.
        if (result is null)
        {
            return;
        }

        LicenseState state;
        if (result.Action == LicenseDialogAction.StartTrial)
        {
            state = await _licenseManager.StartTrialAsync(version, CancellationToken.None);
        }
        else if (result.Action == LicenseDialogAction.Activate)
        {
            state = await _licenseManager.ActivateAsync(result.LicenseKey, version, CancellationToken.None);
        }
        else
        {
            // Any action other than trial or activation is handled as deactivation.
            var deactivation = await _licenseManager.DeactivateAsync(result.LicenseKey, CancellationToken.None);
            // With no error code the state becomes Unlicensed. Otherwise the stored state is
            // reloaded and given a notice carrying the error message, or the status when the
            // message is null.
            state = deactivation.ErrorCode is null
                ? LicenseState.Unlicensed
                : await _licenseManager.LoadAsync(CancellationToken.None) with
                {
                    DetailNotice = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        App_Licensing.Licensing_ShowLicensingAsync_DeactivationWasNotAccepted_Detail,
                        deactivation.ErrorMessage ?? deactivation.Status)
                };
        }

        // This runs before the confirmation, which reads LicenseSummary and LicenseDetail
        // afterwards.
        UpdateLicenseState(state);
        await _interaction.ShowMessageAsync(LicenseSummary, LicenseDetail);
    }
}
