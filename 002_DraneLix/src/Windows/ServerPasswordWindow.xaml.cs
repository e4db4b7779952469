/*
 * Modal dialog asking for a server's password. It shows the server's name and address, and Connect
 * returns the typed text in Password with a true dialog result. Close and Cancel return false.
 */
using System.Windows;
using System.Windows.Input;
using DraneLix.DTO;

namespace DraneLix.Windows;

public partial class ServerPasswordWindow : Window
{
    public string ServerName { get; }
    public string ServerAddress { get; }

    public string Password { get; private set; } = string.Empty;

    public ServerPasswordWindow(DayZServer server)
    {
        InitializeComponent();
        ServerName = server.Name;
        ServerAddress = server.Address;
        // Bindings resolve against this window, so the markup can read ServerName and
        // ServerAddress.
        DataContext = this;

        Loaded += (_, _) =>
        {
            PasswordInput.Focus();
            PasswordInput.SelectAll();
        };
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void PasswordInput_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Connect stays disabled while the box is empty.
        ConnectButton.IsEnabled = PasswordInput.Password.Length > 0;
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

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        var password = PasswordInput.Password;
        // Text of only spaces still enables the button but is refused here, leaving the dialog
        // open.
        if (string.IsNullOrWhiteSpace(password))
        {
            return;
        }

        Password = password;
        DialogResult = true;
        Close();
    }
}
