/*
 * Brings the main window to the foreground on the UI thread, and ignores any arguments.
 */
using System.Windows;
using DraneLix.Windows;

namespace DraneLix.Services.Mutex;

public class RestoreWindowCommand : IMutexCommand
{
    public void Execute(string[] args)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Application.Current.MainWindow is MainWindow mw) mw.BringToForeground();
        });
    }
}
