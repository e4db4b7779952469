/*
 * Code-behind for a user control that does nothing beyond loading its XAML-defined content through
 * InitializeComponent.
 */
namespace DraneLix.Views.MainWindow
{
    /// <summary>
    /// PlayerHistoryChart.xaml 的交互逻辑
    /// </summary>
    public partial class PlayerHistoryChart : System.Windows.Controls.UserControl
    {
        public PlayerHistoryChart()
        {
            InitializeComponent();
        }
    }
}
