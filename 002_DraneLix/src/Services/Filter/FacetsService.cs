using DraneLix.DTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneLix.Services.Filter
{
    /// <summary>
    /// Service for computing facets/counters from filtered server lists.
    /// </summary>
    public sealed class FacetsService : IFacetsService
    {
        private readonly IServerFilterMatcher _matcher;

        /// <summary>
        /// Creates new FacetsService instance.
        /// </summary>
        /// <param name="matcher">Server filter matcher</param>
        public FacetsService(IServerFilterMatcher matcher)
        {
            _matcher = matcher;
        }

        /// <summary>
        /// Computes facets from server list.
        /// </summary>
        /// <param name="servers">All servers</param>
        /// <param name="favorites">Favorite server addresses</param>
        /// <param name="history">History server addresses</param>
        /// <param name="filter">Current filter</param>
        /// <returns>Computed facets result</returns>
        public FacetsResult Compute(
            IReadOnlyList<DayZServer> servers,
            IReadOnlyCollection<string> favorites,
            IReadOnlyCollection<string> history,
            DTO.Filter filter)
        {
            // Reuses the caller's set when it is already a HashSet; any other collection is copied
            // once so the per-server lookups below stay constant time.
            var favSet = favorites as HashSet<string> ?? new HashSet<string>(favorites);
            var histSet = history as HashSet<string> ?? new HashSet<string>(history);

            // Every counter except TotalServers is taken over this filtered list, so the counts reflect
            // the current filter rather than the full server list.
            var filtered = servers.Where(s => _matcher.Matches(s, favSet, histSet, filter)).ToList();

            var counts = new Counts(
                TotalServers: servers.Count,
                FilteredServers: filtered.Count,
                FavoriteServers: filtered.Count(s => favSet.Contains(s.Address)),
                PreviouslyPlayed: filtered.Count(s => histSet.Contains(s.Address)),
                NoPassword: filtered.Count(s => !s.PasswordRequired),
                Modded: filtered.Count(s => s.Mods is { Count: > 0 }),
                Official: filtered.Count(s => s.Official),
                FirstPerson: filtered.Count(s => s.FirstPerson == true),
                ThirdPerson: filtered.Count(s => s.FirstPerson != true),
                NotFull: filtered.Count(s => s.Players < s.MaxPlayers),
                LowPing: filtered.Count(s => s.Ping is int ping && ping >= 0 && ping <= filter.MaxPing),
                AntiCheat: filtered.Count(s => s.BattleyeEnabled),
                Online: filtered.Count(s => s.Players > 0)
            );

            var byMap = ComputeFacetCounts(filtered, s => s.Map);
            var byRegion = ComputeFacetCounts(filtered, s => s.Region);

            return new FacetsResult(counts, byMap, byRegion);
        }

        private IReadOnlyDictionary<string, int> ComputeFacetCounts(
            IEnumerable<DayZServer> filtered,
            Func<DayZServer, string?> selector)
        {
            // Values are trimmed, blank or null ones are dropped, and keys ignore case. The first
            // spelling seen becomes the key. Example: "Livonia", "livonia ", null gives
            // {"Livonia": 2}.
            return filtered
                .Select(selector)
                .Select(v => v?.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v!)
                .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
