/*
 * Yes/no confirmation dialog: Yes sets DialogResult to true, while No and the close button set it
 * to false. ShowDialog returns that value to the caller.
 */
using System.Windows;

namespace DraneLix.Windows
{
    public partial class UnsubscribeAllModsWindow : Window
    {
        public UnsubscribeAllModsWindow()
        {
            InitializeComponent();
        }

        // Window chrome (DragMove requires Window, so lives here)
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it only runs while the button is
            // still pressed.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }
    }
}
