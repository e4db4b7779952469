/*
 * Contract to show, hide and update a crosshair overlay from a config, list monitors, and dispose.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Crosshair;

public interface ICrosshairOverlayService : IDisposable
{
    bool IsActive { get; }

    void Show(CrosshairConfig config);
    void Hide();
    void UpdateCrosshair(CrosshairConfig config);
    IReadOnlyList<MonitorInfo> GetMonitors();
}
