using System.Windows.Threading;

namespace DraneLix.utils;

/// <summary>
/// Тонкие typed-обёртки над WPF Dispatcher (InvokeAsync/Task) для единообразного dispatcher.InvokeAsync(...)
/// без разрозненных try/catch.
/// </summary>
public static class DispatcherHelper
{
    /// <summary>
    /// Dispatcher.InvokeAsync(action).Task. Если Dispatcher null — возвращает Task.CompletedTask.
    /// </summary>
    public static Task InvokeAsync(Dispatcher? dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Background)
    {
        // With no dispatcher the action is dropped, not run inline.
        if (dispatcher == null)
            return Task.CompletedTask;

        // Background priority runs after input and rendering work queued at higher priorities.
        return dispatcher.InvokeAsync(action, priority).Task;
    }

    /// <summary>
    /// Dispatcher.InvokeAsync(action) без Task-обертки (fire and forget).
    /// </summary>
    public static void InvokeAsyncFireAndForget(Dispatcher? dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Background)
    {
        if (dispatcher == null)
            return;

        // Не блокируем UI-поток — это асинхронная очередь Dispatcher.
        _ = dispatcher.InvokeAsync(action, priority);
    }
}
