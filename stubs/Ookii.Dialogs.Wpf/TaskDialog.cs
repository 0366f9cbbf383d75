// Stand-in for the Ookii.Dialogs.Wpf package, which no registry here serves: a plain WPF window
// with only the members this app calls, not the native Windows task dialog.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Ookii.Dialogs.Wpf;

public enum ButtonType
{
    Custom,
    Cancel
}

public enum TaskDialogIcon
{
    None,
    Warning
}

public class TaskDialogButton
{
    public TaskDialogButton(string text)
    {
        Text = text;
    }

    /// <summary>
    /// Here a standard button's caption is just the enum name, such as "Cancel"; the real Ookii
    /// task dialog shows standard buttons with the system's own caption.
    /// </summary>
    public TaskDialogButton(ButtonType buttonType)
    {
        ButtonType = buttonType;
        Text = buttonType.ToString();
    }

    public ButtonType ButtonType { get; } = ButtonType.Custom;
    public string Text { get; set; }
    /// <summary>Shown under the button text.</summary>
    public string? CommandLinkNote { get; set; }
}

public class TaskDialog
{
    public string? WindowTitle { get; set; }
    public string? MainInstruction { get; set; }
    public string? Content { get; set; }
    public TaskDialogIcon MainIcon { get; set; }
    public Collection<TaskDialogButton> Buttons { get; } = new();

    /// <summary>Returns the clicked button, or the Cancel-type button when the window is closed.</summary>
    public TaskDialogButton? ShowDialog()
    {
        TaskDialogButton? clicked = null;
        var window = new Window
        {
            Title = WindowTitle ?? "",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        // The warning icon is drawn as a ⚠ character before the heading, not as the native task
        // dialog icon.
        var heading = (MainIcon == TaskDialogIcon.Warning ? "\u26A0 " : "") + MainInstruction;
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = Content ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        foreach (var b in Buttons)
        {
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = b.Text, FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(b.CommandLinkNote))
                body.Children.Add(new TextBlock { Text = b.CommandLinkNote, TextWrapping = TextWrapping.Wrap });
            var button = new Button
            {
                Content = body,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 6),
            };
            button.Click += (_, _) =>
            {
                clicked = b;
                window.Close();
            };
            panel.Children.Add(button);
        }

        window.Content = panel;
        window.ShowDialog();
        return clicked ?? Buttons.FirstOrDefault(b => b.ButtonType == ButtonType.Cancel);
    }
}
