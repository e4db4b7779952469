/*
 * Shows exceptions and error reports in a non-modal error window and logs each report to a daily
 * file. Show(Exception) unwraps aggregates, builds an ErrorReport and passes it to
 * Show(ErrorReport). That method uses _isShowing to let one window request through at a time and
 * only logs the others. The window is built on the dispatcher and given an owner when one is
 * found. A message box is the fallback if building it fails.
 */
using System.IO;
using System.Linq;
using System.Threading;

using DraneLix.DTO;
using DraneLix.ViewModels.ErrorWindow;
using DraneLix.Windows;

namespace DraneLix.Services
{
    using System.Windows; // Application/Window/MessageBox всегда из WPF

    public sealed class ErrorWindowService
    {
        private readonly Func<ErrorWindow> _windowFactory;
        /// <summary>
        /// Holds 1 while a window request is queued or running, 0 otherwise. It is an int so
        /// Interlocked can swap it atomically.
        /// </summary>
        private int _isShowing;

        public ErrorWindowService(Func<ErrorWindow> windowFactory)
        {
            _windowFactory = windowFactory;
        }

        public void Show(Exception ex, string? context = null)
        {
            // AggregateException распаковываем, чтобы не показывать мусорный тип
            var realEx = Unwrap(ex);
            var report = ErrorReport.FromException(realEx, context);
            Show(report);
        }

        public void Show(ErrorReport report)
        {
            var app = System.Windows.Application.Current;
            // Without an Application the report is dropped before it is logged.
            if (app == null) return;

            // Если уже показываем окно ошибки — не плодим новые
            if (Interlocked.Exchange(ref _isShowing, 1) == 1)
            {
                // A report that arrives while another is pending is written to the log but gets no
                // window.
                SafeLog(report);
                return;
            }

            // BeginInvoke returns at once, so Show can be called from any thread. The flag is
            // cleared in finally once the non-modal Show returns, not when the window closes.
            app.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    SafeLog(report);

                    var wnd = _windowFactory();

                    var vm = new ErrorWindowViewModel(report);
                    vm.CloseAction = () => wnd.Close();
                    wnd.DataContext = vm;

                    var owner = FindOwnerWindow(wnd);
                    if (owner != null)
                    {
                        wnd.Owner = owner;
                        wnd.Show(); // владелец не блочит показ
                    }
                    else
                    {
                        wnd.Show();
                    }
                }
                catch (Exception ex)
                {
                    // Последний рубеж
                    try
                    {
                        // The failure to show is logged under its own context, then a message box
                        // shows the original report text.
                        SafeLog(ErrorReport.FromException(ex, "ErrorWindowService.Show(fallback)"));
                        System.Windows.MessageBox.Show(
                            "Не удалось показать окно ошибки.\n\n" + report?.ToString(),
                            "Критическая ошибка",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    catch { }
                }
                finally
                {
                    Interlocked.Exchange(ref _isShowing, 0);
                }
            });
        }

        /// <summary>
        /// Prefers a visible active window, then a visible main window, then any visible window,
        /// and otherwise returns null. ErrorWindow instances are excluded, so one error window
        /// never owns another.
        /// </summary>
        private static System.Windows.Window? FindOwnerWindow(System.Windows.Window currentErrorWindow)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return null;

            // Берём все окна, кроме самого окна ОШИБКИ и кроме уже закрывающихся
            var candidates = app.Windows
                .OfType<System.Windows.Window>()
                .Where(w => w != null
                            && w != currentErrorWindow
                            && w.IsVisible                      // видимые
                            && !w.Equals(currentErrorWindow)
                            && w.GetType() != typeof(ErrorWindow)); // на всякий случай ещё раз фильтрануть

            // 1) любое активное
            var active = candidates.FirstOrDefault(w => w.IsActive);
            if (active != null) return active;

            // 2) главное окно
            var main = app.MainWindow;
            if (main != null
                && main != currentErrorWindow
                && main.IsVisible
                && main.GetType() != typeof(ErrorWindow))
                return main;

            // 3) любое оставшееся видимое
            return candidates.FirstOrDefault();
        }

        /// <summary>
        /// Flatten merges nested aggregates and the first inner exception is used. An aggregate
        /// with no inner exceptions is returned as is.
        /// </summary>
        private static Exception Unwrap(Exception ex)
            => ex is AggregateException ae ? ae.Flatten().InnerExceptions.FirstOrDefault() ?? ae : ex;

        /// <summary>
        /// Appends to logs/errors_yyyyMMdd.log under the application folder, using the local date,
        /// and follows each entry with a line of 80 dashes. Any failure is ignored.
        /// </summary>
        private static void SafeLog(ErrorReport report)
        {
            try
            {
                var logsDir = Path.Combine(AppContext.BaseDirectory, "logs");
                Directory.CreateDirectory(logsDir);

                var file = Path.Combine(logsDir, $"errors_{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, report?.ToString() + Environment.NewLine + new string('-', 80) + Environment.NewLine);
            }
            catch { }
        }
    }
}
