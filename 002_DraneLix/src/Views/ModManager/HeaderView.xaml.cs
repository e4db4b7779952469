/*
 * Mod manager header view; it sets no DataContext, so its bindings inherit one.
 */
using System.Windows.Controls;

namespace DraneLix.Views.ModManager
{
    public partial class HeaderView : UserControl
    {
        public HeaderView()
        {
            this.InitializeComponent();
        }
    }
}
