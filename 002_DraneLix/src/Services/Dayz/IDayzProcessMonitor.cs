/*
 * Contract to start the monitor and to ask DayzRunning for the current state.
 */
namespace DraneLix.Services.Dayz;

public interface IDayzProcessMonitor
{
    void StartDayZRunningMonitor();
    bool DayzRunning();
}
