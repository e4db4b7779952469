/*
 * Code-behind for a borderless window. It can be dragged with the left mouse button and closed
 * with its close button, and it keeps no state of its own.
 */
using System.Windows;
using System.Windows.Input;

namespace DraneLix.Windows;

public partial class DayzLaunchingWindow : Window
{
    public DayzLaunchingWindow()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
