using System.Windows;

namespace DraneLix.Services.Bootstrap;

/// <summary>
/// Shuts the WPF application down with the given exit code. Callers may be on any thread (an
/// AppDomain exception, the pipe listener), so the call is passed to the UI thread when needed.
/// </summary>
public class WpfAppShoutdown : IAppShoutdown
{
    public void Shutdown(int exitCode = 0)
    {
        var app = Application.Current;
        if (app == null)
            return;

        if (app.Dispatcher.CheckAccess())
            app.Shutdown(exitCode);
        else
            app.Dispatcher.BeginInvoke(() => app.Shutdown(exitCode));
    }
}
