/*
 * Handles the "Connect" pipe command by passing its first argument, the server address, to the
 * auto-connect service on the WPF UI thread. Extra arguments are ignored, and an empty argument
 * list does nothing.
 */
using DraneLix.Steam;
using System.Windows;

namespace DraneLix.Services
{
    public class ConnectCommand : IMutexCommand
    {
        private readonly AutoConnectService _autoConnectService;
        
        public ConnectCommand(AutoConnectService autoConnectService)
        {
            _autoConnectService = autoConnectService;
        }

        public void Execute(string[] args)
        {
            if (args.Length == 0)
            {
                return;
            }

            string addr = args[0];

            // Invoke blocks the calling thread until the UI thread has run the call.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _autoConnectService.ConnectToServer(addr);
            });
        }
    }
}
