/*
 * Code-behind that only loads the window's XAML and has no logic of its own.
 */
using System.Windows;

namespace DraneLix.Windows;

public partial class ErrorWindow : Window
{
    public ErrorWindow()
    {
        InitializeComponent();
    }
}
