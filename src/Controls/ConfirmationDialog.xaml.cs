using System.Windows;

namespace PishuVsluh.Controls;

/// <summary>A modal message with one button that closes it.</summary>
public partial class ConfirmationDialog : Window
{
    public ConfirmationDialog(string title, string message, string buttonText)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        CloseButton.Content = buttonText;
    }
}
