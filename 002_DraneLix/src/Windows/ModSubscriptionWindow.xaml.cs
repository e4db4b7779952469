/*
 * Borderless dialog that, once loaded, asks the injected ModSubscriptionViewModel to load the mods
 * for the given missing IDs. The view model can end the dialog by raising CloseRequested, which
 * leaves a false DialogResult. That handler is detached when the window closes. Title-bar handlers
 * drag, minimize, toggle maximize and close the window.
 */
using DraneLix.Utils;
using DraneLix.ViewModels.SubsribeMods;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DraneLix.Windows
{
    public partial class ModSubscriptionWindow : Window
    {
        private readonly ModSubscriptionViewModel _viewModel;

        public ModSubscriptionWindow(ModSubscriptionViewModel viewModel, IEnumerable<ulong> missingModIds)
        {
            this.InitializeComponent();
            WindowMaximizeToWorkArea.Enable(this);
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            this.DataContext = _viewModel;
            _viewModel.CloseRequested += OnCloseRequested;

            // Load mods once the window is loaded
            Loaded += async (s, e) =>
            {
                // A default token is passed, so closing the window does not cancel this load.
                await _viewModel.LoadModsByIdsAsync(missingModIds, default(CancellationToken));
            };
        }

        private void OnCloseRequested(object? sender, EventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog; it throws if the window
            // was opened with Show.
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaching stops the view model's event from keeping a reference to this closed
            // window.
            _viewModel.CloseRequested -= OnCloseRequested;
            base.OnClosed(e);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, so it only runs while the button
                // is pressed.
                this.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // No DialogResult is set here, so ShowDialog returns false.
            Close();
        }
    }
}
