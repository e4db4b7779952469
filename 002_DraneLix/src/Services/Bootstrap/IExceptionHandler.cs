/*
 * Contract whose handlers match the signatures of the WPF dispatcher, AppDomain and TaskScheduler
 * unhandled exception events, so that one object can serve all three.
 */
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DraneLix.Services.Bootstrap;

public interface IExceptionHandler
{
    void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e);
    void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e);
    void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e);
}
