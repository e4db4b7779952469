/*
 * Contract to initialize, toggle and update an activity display, with or without a DayZServer.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Social
{
    public interface IDiscordWidgetService
    {
        void Initialize();
        void UpdateActivity(DayZServer server);
        void UpdateActivity();
        void SetEnabled(bool enabled);
    }
}
