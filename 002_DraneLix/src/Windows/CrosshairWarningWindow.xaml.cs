/*
 * Shows a crosshair warning dialog whose text and buttons depend on whether the server forbids
 * crosshairs, and reports the choice through WindowChromeHelper.Close. The window binds to itself,
 * so its read-only properties supply the title, message and button layout.
 */
using System.Windows;
using System.Windows.Input;
using DraneLix.utils;

namespace DraneLix.Windows
{
    public partial class CrosshairWarningWindow : Window
    {
        public CrosshairWarningWindow(bool isForbidden)
        {
            InitializeComponent();

            // In the forbidden case the message says the crosshair will be turned off, the cancel
            // button is hidden and OK spans all three grid columns; otherwise the message advises
            // reading the server rules, and both buttons are shown with OK in column 2.
            if (isForbidden)
            {
                WindowTitle = "CROSSHAIR ЗАПРЕЩЁН";               
                MessageText = $"Вы пытаетесь подключиться к серверу, на котором использование CROSSHAIR запрещено администрацией.\n\nВ связи с этим прицел будет автоматически отключён, и играть с ним на данном сервере невозможно.\n\nСпасибо за понимание.";
                CancelVisibility = Visibility.Collapsed;
                OkButtonColumn = 0;
                OkButtonColumnSpan = 3;
            }
            else
            {
                WindowTitle = "ВНИМАНИЕ: CROSSHAIR";
                MessageText = $"Вы пытаетесь подключиться к серверу с включённым CROSSHAIR. Обратите внимание: на данном сервере использование прицелов может быть запрещено.\n\nПеред входом обязательно ознакомьтесь с правилами проекта, чтобы избежать возможных проблем с администрацией. Все действия вы совершаете на свой страх и риск.";
                CancelVisibility = Visibility.Visible;
                OkButtonColumn = 2;
                OkButtonColumnSpan = 1;
            }

            // The properties are set before this line and never change, so binding once to the
            // window itself is enough without change notification.
            DataContext = this;
        }

        public string WindowTitle { get; }
        public string MessageText { get; }
        public Visibility CancelVisibility { get; }
        public int OkButtonColumn { get; }
        public int OkButtonColumnSpan { get; }        
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => WindowChromeHelper.DragMoveIfPressed(this, e);
        /// <summary>
        /// Both the close and cancel buttons pass false, and only the open button passes true.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => WindowChromeHelper.Close(this, false);
        private void CancelButton_Click(object sender, RoutedEventArgs e) => WindowChromeHelper.Close(this, false);
        private void OpenButton_Click(object sender, RoutedEventArgs e) => WindowChromeHelper.Close(this, true);
    }
}
