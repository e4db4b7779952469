/*
 * Shows an error report in a window on the UI thread and appends each shown report to a daily log
 * file. Show(Exception) builds a report from the unwrapped exception and hands it to
 * Show(ErrorReport). That method uses the _isShowing flag so only one call at a time queues a
 * window; a call that finds the flag set is only logged. The window is created and shown
 * asynchronously through the dispatcher, and if that fails a message box is tried instead.
 */
using DraneLix.DTO;
using DraneLix.ViewModels.ErrorWindow;
using DraneLix.Windows;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace DraneLix.Services
{
    public sealed class ErrorWindowService
    {
        /// <summary>
        /// Called once per report, so each report gets a fresh window instance.
        /// </summary>
        private readonly Func<ErrorWindow> _windowFactory;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically; it stays 1 from the call until the dispatched
        /// callback finishes.
        /// </summary>
        private int _isShowing;

        public ErrorWindowService(Func<ErrorWindow> windowFactory)
        {
            _windowFactory = windowFactory;
        }

        public void Show(Exception ex, string? context = null)
        {
            var report = ErrorReport.FromException(Unwrap(ex), context);
            Show(report);
        }

        public void Show(ErrorReport report)
        {
            // Without a running application there is no dispatcher, so the report is dropped
            // without being logged.
            var app = Application.Current;
            if (app is null)
                return;

            // Если уже показываем окно ошибки — не открываем второе сверху
            if (Interlocked.Exchange(ref _isShowing, 1) == 1)
            {
                // На всякий: логируем, чтобы не потерять “вторую” ошибку
                SafeLog(report);
                return;
            }

            // BeginInvoke returns at once, so Show can be called from any thread and returns
            // before the window exists.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    SafeLog(report);

                    var wnd = _windowFactory();
                    var vm = new ErrorWindowViewModel(report);
                    // Lets the view model close its own window without holding a reference to it.
                    vm.CloseAction = () =>
                    {
                        wnd.Close();
                    };
                    wnd.DataContext = vm;

                    // With no suitable owner the window is shown unowned. Either way Show returns
                    // at once, so the finally block below clears the flag while the window is
                    // still open.
                    var owner = FindOwnerWindow(wnd);
                    if (owner is not null)
                    {
                        // An owned window stays in front of its owner and is closed together with
                        // it.
                        wnd.Owner = owner;
                        wnd.Show(); // ключевой момент: не ShowDialog
                    }
                    else
                    {
                        wnd.Show();
                    }
                }
                catch (Exception ex)
                {
                    // Последняя аварийная: если даже окно не открылось
                    try
                    {
                        SafeLog(ErrorReport.FromException(ex, "ErrorWindowService.Show(fallback)"));
                        MessageBox.Show(
                            LocalizationManager.GetString("MessageBox_ErrorWindow_Fallback_Body", report),
                            LocalizationManager.GetString("MessageBox_CriticalError_Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    catch
                    {
                        // Игнорируем, иначе уйдём в бесконечный цикл
                    }
                }
                finally
                {
                    // Разрешаем следующий показ
                    Interlocked.Exchange(ref _isShowing, 0);
                }
            }));
        }

        /// <summary>
        /// Picks the owner in this order: the active visible window, then the main window if it is
        /// visible, then the first other visible window. ErrorWindow instances are never chosen, so
        /// one error window cannot own another.
        /// </summary>
        private static Window? FindOwnerWindow(Window currentErrorWindow)
        {
            var app = Application.Current;
            if (app is null)
                return null;

            var windows = app.Windows.OfType<Window>()
                .Where(w => w is not null
                         && !ReferenceEquals(w, currentErrorWindow)  // Исключаем само ErrorWindow
                         && w.IsVisible
                         && !w.Equals(currentErrorWindow)  // Дополнительная проверка на всякий случай
                         && w.GetType() != typeof(ErrorWindow))  // Исключаем другие экземпляры ErrorWindow
                .ToList();

            var active = windows.FirstOrDefault(w => w.IsActive);
            if (active is not null)
                return active;

            var main = app.MainWindow;
            if (main is not null
                && !ReferenceEquals(main, currentErrorWindow)  // Не используем ErrorWindow как owner
                && main.IsVisible
                && main.GetType() != typeof(ErrorWindow))  // Дополнительная проверка
                return main;

            return windows.FirstOrDefault();
        }

        /// <summary>
        /// Flatten merges nested AggregateExceptions and the first leaf is reported; an aggregate
        /// with no inner exceptions is reported as itself.
        /// </summary>
        private static Exception Unwrap(Exception ex)
        {
            if (ex is AggregateException ae)
                return ae.Flatten().InnerExceptions.FirstOrDefault() ?? ae;
            return ex;
        }

        /// <summary>
        /// Writes to a logs folder under the app directory, one file per local day named with
        /// yyyyMMdd, and follows each entry with a line of 80 dashes. Any I/O failure is swallowed,
        /// so logging cannot raise a second error from inside the error path.
        /// </summary>
        private static void SafeLog(ErrorReport report)
        {
            try
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "logs");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, $"errors_{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, report?.ToString() + Environment.NewLine + new string('-', 80) + Environment.NewLine);
            }
            catch
            {
                // ignore
            }
        }
    }
}
