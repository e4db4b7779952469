/*
 * Notice dialog with no inputs, draggable by holding the left mouse button, closed with a false
 * result.
 */
using System.Windows;
using System.Windows.Input;

namespace DraneLix.Windows;

public partial class SteamNotRunningWindow : Window
{
    public SteamNotRunningWindow()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult can only be set on a window shown with ShowDialog; the empty catch keeps
        // Close reachable otherwise.
        try { DialogResult = false; } catch { }
        Close();
    }
}
