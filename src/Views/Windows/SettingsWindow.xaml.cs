/*
 * Settings dialog that changes three things on the shared App.Settings object: the UI language,
 * the vault folder and a factory reset. Save and factory reset both persist the combo's language
 * first. Each then checks that its target folder can be created and written with a throwaway probe
 * file, asks for confirmation where needed and calls App.ReinitializeDataLayer. The window closes
 * only when a step succeeds and sets DialogResult to true; a failed step shows a message and
 * leaves the window open.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>True once a factory reset has completed.</summary>
    public bool PerformedFactoryReset { get; private set; }

    public SettingsWindow()
    {
        InitializeComponent();
        PathBox.Text = App.Settings.VaultRootPath;
        SelectLanguageComboFromSettings();
        ApplyLocalization();
    }

    void SelectLanguageComboFromSettings()
    {
        // Only a case-insensitive match with Loc.LangEn selects that language; a null, empty or
        // any other stored value falls back to Loc.LangId.
        var code = string.Equals(App.Settings.UiLanguage, Loc.LangEn, StringComparison.OrdinalIgnoreCase) ? Loc.LangEn : Loc.LangId;
        foreach (var obj in LanguageCombo.Items)
        {
            if (obj is ComboBoxItem { Tag: string tag } && tag == code)
            {
                LanguageCombo.SelectedItem = obj;
                return;
            }
        }

        // If no item carries the expected string tag, the first item is selected so the combo is
        // never left empty.
        LanguageCombo.SelectedIndex = 0;
    }

    void ApplyLocalization()
    {
        Title = Loc.Settings_Title;
        LanguageLabelBlock.Text = Loc.Settings_LanguageLabel;
        VaultIntroBlock.Text = Loc.Settings_VaultIntro;
        VaultCurrentLabelBlock.Text = Loc.Settings_VaultCurrentLabel;
        BrowseButton.Content = Loc.Settings_Browse;
        FactoryResetIntroBlock.Text = Loc.Settings_FactoryResetIntro;
        FactoryResetButton.Content = Loc.Settings_FactoryResetButton;
        CancelButton.Content = Loc.Settings_Cancel;
        SaveButton.Content = Loc.Settings_Save;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var current = PathBox.Text.Trim();
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.Settings_FolderDialogTitle,
        };
        if (Directory.Exists(current))
            dlg.InitialDirectory = current;

        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            PathBox.Text = dlg.FolderName;
    }

    /// <summary>
    /// Writes the selected item's tag through Loc.SetLanguage into App.Settings, or Loc.LangId when
    /// no item with a string tag is selected, then relabels the window so later labels and message
    /// boxes use that language.
    /// </summary>
    void PersistLanguageFromCombo()
    {
        if (LanguageCombo.SelectedItem is ComboBoxItem { Tag: string code })
            Loc.SetLanguage(code, App.Settings);
        else
            Loc.SetLanguage(Loc.LangId, App.Settings);
        ApplyLocalization();
    }

    void FactoryReset_Click(object sender, RoutedEventArgs e)
    {
        // Because this runs first, the reset's prompts appear in the language chosen in the combo,
        // and that language stays saved even if the reset is later cancelled.
        PersistLanguageFromCombo();

        string vaultTarget;
        try
        {
            // The reset always targets the suggested default vault path, not the text in PathBox;
            // if resolving it throws, the reset stops before anything is changed.
            vaultTarget = Path.GetFullPath(VaultPathHelper.GetSuggestedVaultPath().Trim());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.Settings_FactoryResetFail + ex.Message, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // Probe write: create the folder, then write and delete a small file; any exception
            // stops the reset before the confirmation prompt.
            Directory.CreateDirectory(vaultTarget);
            var testFile = Path.Combine(vaultTarget, ".torrerio_write_test");
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.Settings_CannotWrite + ex.Message, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var ask = MessageBox.Show(
            this,
            Loc.Settings_FactoryResetConfirm1,
            Loc.Settings_Confirm,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (ask != MessageBoxResult.Yes)
            return;

        try
        {
            // Defaults are applied first and the vault path and flag are set afterwards, so those
            // two values win over the defaults; only then is everything saved.
            SettingsService.ApplyFactoryAccountDefaults(App.Settings);
            App.Settings.VaultRootPath = vaultTarget;
            App.Settings.VaultConfigured = true;
            SettingsService.Save(App.Settings);
            Loc.SetLanguageFromSettings(App.Settings);
            // A false result returns with the settings already saved, the window open, no success
            // message and PerformedFactoryReset still false.
            if (!App.ReinitializeDataLayer(vaultTarget))
                return;
            PathBox.Text = vaultTarget;
            ApplyLocalization();
            MessageBox.Show(this, Loc.Settings_FactoryResetOk, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            PerformedFactoryReset = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.Settings_FactoryResetFail + ex.Message, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void Simpan_Click(object sender, RoutedEventArgs e)
    {
        PersistLanguageFromCombo();

        var chosen = PathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(chosen))
        {
            MessageBox.Show(this, Loc.Settings_PickTargetFolder, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // PathsEqual treats a path that differs only in case, surrounding spaces or relative form
        // as unchanged, so the window closes without reloading the data layer.
        if (PathsEqual(App.Settings.VaultRootPath, chosen))
        {
            DialogResult = true;
            return;
        }

        try
        {
            Directory.CreateDirectory(chosen);
            var testFile = System.IO.Path.Combine(chosen, ".torrerio_write_test");
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.Settings_CannotWrite + ex.Message, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A folder that already has content needs an explicit Yes; an empty or missing folder goes
        // ahead without asking.
        if (!VaultFolderDefaults.IsDirectoryEmptyOrMissing(chosen))
        {
            var ask = MessageBox.Show(
                this,
                Loc.Settings_TargetNotEmpty,
                Loc.Settings_Confirm,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes)
                return;
        }

        try
        {
            if (!App.ReinitializeDataLayer(chosen))
                return;
            MessageBox.Show(this, Loc.Settings_VaultLocationOk, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.Settings_VaultLocationFail + ex.Message, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Trims both paths, resolves them to full paths and compares them ignoring case, so "
    /// C:\Vault" and "c:\vault" are equal. If GetFullPath throws for either path, it compares the
    /// trimmed strings ignoring case instead.
    /// </summary>
    static bool PathsEqual(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(a.Trim()),
                Path.GetFullPath(b.Trim()),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
