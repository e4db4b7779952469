/*
 * Contract to refresh the Discord activity, either in general or for a given server.
 */
using DraneLix.DTO;

namespace DraneLix.Managers;

public interface IDiscordManager
{
    void UpdateDiscordActivity();
    void UpdateDiscordActivity(DayZServer server);
}
