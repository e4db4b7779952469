/*
 * Code-behind for a window the user can drag with the left mouse button and dismiss with a close
 * button.
 */
using System.Windows;
using System.Windows.Input;
using System.Media;
using System.Windows.Threading;

namespace DraneLix.Windows
{
    /// <summary>
    /// Interaction logic for DayzLaunchingWindow.xaml
    /// </summary>
    public partial class DayzLaunchingWindow : Window
    {
        public DayzLaunchingWindow()
        {
            InitializeComponent();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so presses of any other button are
            // ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
