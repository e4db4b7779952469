/*
 * Declares immutable result records: FacetsResult bundles a fixed set of aggregate Counts with
 * per-map and per-region counts keyed by string.
 */
namespace DraneLix.DTO;

public sealed record FacetsResult(
    Counts Counts,
    IReadOnlyDictionary<string, int> MapCounts,
    IReadOnlyDictionary<string, int> RegionCounts);

public sealed record Counts(
    int TotalServers,
    int FilteredServers,
    int FavoriteServers,
    int PreviouslyPlayed,
    int NoPassword,
    int Modded,
    int Official,
    int FirstPerson,
    int ThirdPerson,
    int NotFull,
    int LowPing,
    int AntiCheat,
    int Online
);
