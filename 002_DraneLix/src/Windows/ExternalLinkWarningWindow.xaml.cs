/*
 * Confirmation dialog that shows a given URL and reports the user's choice through DialogResult.
 * Open sets true, while Cancel and the close button set false. The window is its own DataContext,
 * so the markup can bind to the read-only Url.
 */
using System.Windows;
using System.Windows.Input;

namespace DraneLix.Windows;

public partial class ExternalLinkWarningWindow : Window
{
    public string Url { get; }

    public ExternalLinkWarningWindow(string url)
    {
        InitializeComponent();
        Url = url;
        DataContext = this;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
