/*
 * Handles a forwarded connect request by bringing the main window forward and connecting to the
 * address given as the first argument.
 */
using System.Windows;
using DraneLix.Windows;

namespace DraneLix.Services.Mutex;

public class ConnectCommand : IMutexCommand
{
    private readonly AutoConnectService _autoConnectService;

    public ConnectCommand(AutoConnectService autoConnectService)
    {
        _autoConnectService = autoConnectService;
    }

    public void Execute(string[] args)
    {
        // An empty argument list does nothing, and any arguments after the first are ignored.
        if (args.Length == 0) return;
        var addr = args[0];
        // Invoke runs the work on the UI thread and blocks the calling thread until it finishes.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Application.Current.MainWindow is MainWindow mw) mw.BringToForeground();

            _autoConnectService.ConnectToServer(addr);
        });
    }
}
