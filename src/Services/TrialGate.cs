using System.Windows;
using Torrerio.Arsip.App.Localization;

namespace Torrerio.Arsip.App.Services;

/// <summary>Fitur yang hanya aktif setelah mesin ini diaktivasi (bukan arti "versi penuh" beda rilis).</summary>
public static class TrialGate
{
    /// <summary>
    /// Read on every access, so a change to App.Settings.IsActivated applies immediately.
    /// </summary>
    public static bool IsTrial => !App.Settings.IsActivated;

    /// <summary>Return true if activated; show a short notice when still in trial.</summary>
    public static bool EnsureActivatedOrWarn(Window? owner)
    {
        if (App.Settings.IsActivated)
        {
            return true;
        }

        // Shows the notice and returns false, so the caller skips the feature.
        MessageBox.Show(
            owner,
            Loc.Trial_FeatureRequiresActivation,
            Loc.Trial_Title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }
}
