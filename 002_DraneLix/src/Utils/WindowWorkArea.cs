using System.Windows;

namespace DraneLix.Utils;

/// <summary>
/// Keeps a window of a fixed design size on a smaller screen.
/// </summary>
public static class WindowWorkArea
{
    /// <summary>
    /// Shrinks the window to the work area where it is larger, and centres it there.
    /// </summary>
    public static void FitToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(window.Width, area.Width);
        window.Height = Math.Min(window.Height, area.Height);
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }
}
