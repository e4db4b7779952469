/*
 * Describes a display with a short label for selection lists.
 */
namespace DraneLix.Services.Crosshair;
public record MonitorInfo(int Index, string Name, int Width, int Height, bool IsPrimary)
{
    /// <summary>
    /// Example: index 1, 1920 by 1080, primary gives "1: 1920x1080 (Primary)". Name is not used.
    /// </summary>
    public string DisplayName => $"{Index}: {Width}x{Height}{(IsPrimary ? " (Primary)" : "")}";
}
