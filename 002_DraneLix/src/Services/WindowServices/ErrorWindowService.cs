/*
 * Reports an exception or ErrorReport to the user in an ErrorWindow, and appends every report to a
 * daily log file under "logs" in the application folder. The _isShowing flag admits one show
 * request at a time; a request arriving while another is pending is only logged, and its closed
 * callback runs at once. The window is built on the UI thread through BeginInvoke. If building it
 * fails, a localized MessageBox is shown instead. The flag is cleared as soon as that UI work
 * finishes; because the window is non-modal, this happens once it is shown, not when it closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using DraneLix.DTO;
using DraneLix.ViewModels.ErrorWindow;
using DraneLix.Windows;

namespace DraneLix.Services.WindowServices
{
    public sealed class ErrorWindowService
    {
        private readonly Func<ErrorWindow> _windowFactory;
        /// <summary>
        /// Kept as an int for Interlocked: 0 means idle, and 1 means a show is in progress.
        /// </summary>
        private int _isShowing;

        public ErrorWindowService(Func<ErrorWindow> windowFactory)
        {
            _windowFactory = windowFactory;
        }

        /// <summary>
        /// An AggregateException is reduced to its first flattened inner exception, so the report
        /// names the real error. <paramref name="closed"/> runs once the window (or the fallback
        /// message box) is closed.
        /// </summary>
        public void Show(Exception ex, string? context = null, Action? closed = null)
        {
            var report = ErrorReport.FromException(Unwrap(ex), context);
            Show(report, closed);
        }

        public void Show(ErrorReport report, Action? closed = null)
        {
            var app = Application.Current;
            // Without a running Application, nothing is logged and closed is not invoked.
            if (app == null) return;

            // Exchange sets 1 and returns the previous value, so a result of 1 means another call
            // already holds the flag.
            if (Interlocked.Exchange(ref _isShowing, 1) == 1)
            {
                SafeLog(report);
                closed?.Invoke();
                return;
            }

            app.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    SafeLog(report);

                    var wnd = _windowFactory();
                    var vm = new ErrorWindowViewModel(report);

                    vm.CloseAction = () =>
                    {
                        wnd.Close();
                    };

                    wnd.DataContext = vm;
                    // closed is tied to the window's Closed event, so it runs however the window
                    // gets closed.
                    if (closed != null) wnd.Closed += (_, _) => closed();

                    // An owner keeps the error window tied to an open application window. With no
                    // candidate, the window is shown without one.
                    var owner = FindOwnerWindow(wnd);
                    if (owner is not null)
                    {
                        wnd.Owner = owner;
                        wnd.Show();
                    }
                    else
                    {
                        wnd.Show();
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        SafeLog(ErrorReport.FromException(e, "ErrorWindowService.Show(fallback)"));
                        // The report itself is formatted into the localized fallback text. A
                        // failure here is swallowed, and closed still runs below.
                        MessageBox.Show(
                            LocalizationManager.GetString("MessageBox_ErrorWindow_Fallback_Body", report),
                            LocalizationManager.GetString("MessageBox_CriticalError_Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    catch { }
                    closed?.Invoke();
                }
                finally
                {
                    Interlocked.Exchange(ref _isShowing, 0);
                }
            });
        }

        private static Window? FindOwnerWindow(Window currentErrorWindow)
        {
            var app = Application.Current;
            if (app == null)
                return null;

            // Candidates must be visible and must be neither this window nor any other
            // ErrorWindow. Preference goes to the active window, then the visible main window,
            // then the first remaining candidate.
            var windows = app.Windows
                .OfType<Window>()
                .Where(w => w is not null && !ReferenceEquals(w, currentErrorWindow))
                .Where(w => w.IsVisible && !ReferenceEquals(w, currentErrorWindow) && w.GetType() != typeof(ErrorWindow))
                .ToList();

            var active = windows.FirstOrDefault(w => w.IsActive);
            if (active is not null)
                return active;

            var main = app.MainWindow;
            if (main is not null
                && !ReferenceEquals(main, currentErrorWindow)
                && main.IsVisible
                && main.GetType() != typeof(ErrorWindow))
            {
                return main;
            }

            return windows.FirstOrDefault();
        }

        private static Exception Unwrap(Exception ex)
        {
            if (ex is AggregateException agg)
            {
                // Flatten collapses nested aggregates, so the first real inner exception is
                // chosen. An aggregate with no inner exceptions is returned as is.
                var flat = agg.Flatten();
                return flat.InnerExceptions.FirstOrDefault() ?? agg;
            }
            return ex;
        }

        private static void SafeLog(ErrorReport report)
        {
            try
            {
                var baseDir = AppContext.BaseDirectory;
                var dir = Path.Combine(baseDir, "logs");
                Directory.CreateDirectory(dir);
                // One file per local day, named errors_yyyyMMdd.log. Each entry is followed by a
                // line of 80 dashes. Any I/O error is swallowed, so logging never throws to the
                // caller.
                var file = Path.Combine(dir, $"errors_{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, report + Environment.NewLine + new string('-', 80) + Environment.NewLine);
            }
            catch { }
        }
    }
}
