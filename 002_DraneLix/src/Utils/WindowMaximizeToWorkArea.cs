using System.Windows;

namespace DraneLix.Utils;

/// <summary>
/// A borderless window (WindowStyle None) maximises over the whole screen, taskbar included.
/// </summary>
public static class WindowMaximizeToWorkArea
{
    /// <summary>
    /// Caps the window at the size of the work area, so maximised it leaves the taskbar free.
    /// Call right after InitializeComponent.
    /// </summary>
    public static void Enable(Window window)
    {
        window.MaxWidth = SystemParameters.WorkArea.Width;
        window.MaxHeight = SystemParameters.WorkArea.Height;
    }
}
