using System.Windows;
using System.Windows.Input;

namespace DraneLix.utils;

/// <summary>
/// Drag and close for borderless windows that draw their own title bar.
/// </summary>
public static class WindowChromeHelper
{
    /// <summary>
    /// Drags the window while the left button is held; DragMove throws if the button is already
    /// released by the time it runs, which is ignored.
    /// </summary>
    public static void DragMoveIfPressed(Window window, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed)
            return;

        try { window.DragMove(); } catch { }
    }

    /// <summary>
    /// Setting DialogResult throws unless the window was opened with ShowDialog; the catch lets
    /// Close still run.
    /// </summary>
    public static void Close(Window window, bool? dialogResult)
    {
        try { window.DialogResult = dialogResult; } catch { }
        window.Close();
    }
}
