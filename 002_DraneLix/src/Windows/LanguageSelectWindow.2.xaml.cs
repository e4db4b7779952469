/*
 * Code-behind for the language selection window. It takes its view model from the host built in
 * the App constructor and uses it as DataContext. The window closes itself when the view model
 * raises CloseRequested, and the user can also drag or close it directly.
 */
using System.Windows;
using System.Windows.Input;
using DraneLix.ViewModels.MainWindow;
using DraneLix.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Windows
{
    /// <summary>
    /// Interaction logic for LanguageSelectWindow.xaml
    /// </summary>
    public partial class LanguageSelectWindow : Window
    {
        public LanguageSelectViewModel ViewModel { get; }
        
        public LanguageSelectWindow()
        {
            InitializeComponent();
                DataContext = App.HostApp.Services.GetRequiredService<LanguageSelectViewModel>();   

            // Commands' functions
            var vm = (LanguageSelectViewModel)DataContext;
            // The view model can end the dialog through this event without holding a reference to
            // the window.
            vm.CloseRequested += delegate
            {
              Close();  
            };
        }
        
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
