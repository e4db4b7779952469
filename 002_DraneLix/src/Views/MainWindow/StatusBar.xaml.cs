/*
 * Status bar control whose constructor only loads its XAML-defined component.
 */
using System.Windows.Controls;

namespace DraneLix.Views.MainWindow;

public partial class StatusBar : UserControl
{
    public StatusBar()
    {
        InitializeComponent();
    }
}
