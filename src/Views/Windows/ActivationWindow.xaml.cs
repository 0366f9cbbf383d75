/*
 * Window for activating this machine. It shows the machine ID from VaultKeyManager for copying and
 * checks a typed registration code against that ID. On success it records the activation flag and
 * a UTC timestamp in the settings and saves them; removing activation clears both and saves again.
 * TampilkanStatus re-reads the settings after each change, so the activated panel and its date
 * match what was just saved.
 */
using System;
using System.Globalization;
using System.Windows;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.Licensing;
using Torrerio.Arsip.Vault.Services;

namespace Torrerio.Arsip.App.Views.Windows;

/// <summary>Aktivasi PC ini dengan kode registrasi untuk ID mesinnya, atau hapus aktivasi.</summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        Title = Loc.Activation_Title;
        IntroBlock.Text = Loc.Activation_Intro;
        MachineIdLabel.Text = Loc.Activation_MachineIdLabel;
        CopyButton.Content = Loc.Activation_CopyMachineId;
        CodeLabel.Text = Loc.Activation_CodeLabel;
        ActivateButton.Content = Loc.Activation_Activate;
        CloseButton.Content = Loc.Activation_Close;
        AlreadyActivatedBlock.Text = Loc.Activation_AlreadyActivated;
        RemoveButton.Content = Loc.Activation_RemoveActivation;
        MachineIdBox.Text = VaultKeyManager.GetMachineId();
        TampilkanStatus();
    }

    void TampilkanStatus()
    {
        ActivatedPanel.Visibility = App.Settings.IsActivated ? Visibility.Visible : Visibility.Collapsed;
        // The timestamp is stored as round-trip text. When it parses, it is shown in local time;
        // otherwise the raw stored value, possibly null, goes to the format string unchanged.
        var at = App.Settings.ActivatedAtUtc;
        ActivatedAtBlock.Text = string.Format(Loc.Activation_ActivatedAt,
            DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var utc)
                ? utc.ToLocalTime()
                : (object?)at);
    }

    void Salin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting the clipboard can throw while another program holds the clipboard, so any
            // exception becomes a warning message instead of a crash.
            Clipboard.SetText(MachineIdBox.Text);
            MessageBox.Show(this, Loc.Activation_CopyOk, Loc.Activation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            MessageBox.Show(this, Loc.Activation_CopyFail, Loc.Activation_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void Aktifkan_Click(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            MessageBox.Show(this, Loc.Activation_ErrEmpty, Loc.Activation_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The code is checked against the ID in the box, which the constructor filled from
        // GetMachineId.
        if (!RegistrationCodeVerifier.IsValid(MachineIdBox.Text, code))
        {
            MessageBox.Show(this, Loc.Activation_ErrInvalid, Loc.Activation_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        App.Settings.IsActivated = true;
        // Format "o" with the invariant culture gives round-trip text that TampilkanStatus parses
        // back with RoundtripKind.
        App.Settings.ActivatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        SettingsService.Save(App.Settings);
        TampilkanStatus();
        MessageBox.Show(this, Loc.Activation_Success, Loc.Activation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    void HapusAktivasi_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, Loc.Activation_RemoveConfirm, Loc.Activation_Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        App.Settings.IsActivated = false;
        App.Settings.ActivatedAtUtc = null;
        SettingsService.Save(App.Settings);
        TampilkanStatus();
        MessageBox.Show(this, Loc.Activation_RemoveSuccess, Loc.Activation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
