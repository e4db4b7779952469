/*
 * Tests a single DayZServer against a filter; the server passes only if every active criterion
 * holds. A name search is a case-insensitive substring test, and a null name fails it. Map and
 * region are trimmed and compared case-insensitively, and a missing value counts as an empty
 * string.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Filter;

public sealed class ServerFilterMatcher : IServerFilterMatcher
{
    public bool Matches(
        DayZServer server,
        HashSet<string> favorites,
        HashSet<string> history,
        DTO.Filter filter)
    {
        var text = filter.FilterText;

        if (!string.IsNullOrWhiteSpace(text))
            if ((server.Name?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                return false;

        var selectedMaps = filter.GetSelectedMaps();
        if (selectedMaps.Count > 0)
        {
            var map = server.Map?.Trim() ?? string.Empty;
            if (!selectedMaps.Contains(map, StringComparer.OrdinalIgnoreCase))
                return false;
        }

        var selectedRegions = filter.GetSelectedRegions();
        if (selectedRegions.Count > 0)
        {
            var region = server.Region?.Trim() ?? string.Empty;
            if (!selectedRegions.Contains(region, StringComparer.OrdinalIgnoreCase))
                return false;
        }

        if (filter.Favourite && !favorites.Contains(server.Address)) return false;
        if (filter.Joined && !history.Contains(server.Address)) return false;
        if (filter.Online && server.Players <= 0) return false;
        if (filter.Password && server.PasswordRequired) return false;
        if (filter.Modded && (server.Mods?.Count ?? 0) <= 0) return false;
        if (filter.Official && !server.Official) return false;
        // FirstPerson requires the value to be true, while ThirdPerson excludes only true. A null
        // FirstPerson therefore passes ThirdPerson but fails FirstPerson.
        if (filter.FirstPerson && !(server.FirstPerson ?? false)) return false;
        if (filter.ThirdPerson && server.FirstPerson == true) return false;
        if (filter.NotFull && server.Players >= server.MaxPlayers) return false;

        if (filter.LowPing)
        {
            // An unknown ping becomes -1 and fails LowPing. A ping of 0 passes here.
            var ping = server.Ping ?? -1;
            if (ping < 0) return false;
            if (ping > filter.MaxPing) return false;
        }

        if (filter.AntiCheat && !server.BattleyeEnabled) return false;

        return true;
    }
}
