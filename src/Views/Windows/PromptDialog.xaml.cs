/*
 * Asks for one line of text and, on OK, stores the trimmed non-empty value in Result and sets
 * DialogResult to true.
 */
using System.Windows;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class PromptDialog : Window
{
    public string? Result { get; private set; }

    public PromptDialog(string title, string label, string defaultText = "")
    {
        InitializeComponent();
        Title = title;
        LabelBlock.Text = label;
        InputBox.Text = defaultText;
    }

    /// <summary>
    /// Input that is empty or only whitespace shows a warning and keeps the dialog open, with
    /// Result still null.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var val = InputBox.Text.Trim();
        if (string.IsNullOrEmpty(val))
        {
            MessageBox.Show("Isian tidak boleh kosong.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result = val;
        DialogResult = true;
    }
}
