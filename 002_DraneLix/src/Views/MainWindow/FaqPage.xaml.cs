/*
 * Hosts the FAQ content. Hyperlink clicks are passed to ExternalLink.TryOpen together with the
 * window that contains this page.
 */
using DraneLix.utils;   // ExternalLink
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DraneLix.Views.MainWindow
{
    public partial class FaqPage : UserControl
    {
        public FaqPage()
        {
            this.InitializeComponent();
        }

        private void LinksHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                ExternalLink.TryOpen(e.Uri, Window.GetWindow(this), false);
            }
            finally
            {
                // This runs in finally, so the click is marked handled even when opening the link
                // throws, and that exception still propagates.
                e.Handled = true;
            }
        }
    }
}
