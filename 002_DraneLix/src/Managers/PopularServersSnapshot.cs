/*
 * Immutable value-equal record pairing a possibly null server list with server and player totals.
 */
using System.Collections.Generic;
using DraneLix.DTO;
using DraneLix.ViewModels;

namespace DraneLix.Managers
{
    public sealed record PopularServersSnapshot(
        IReadOnlyList<DayZServer>? Servers,
        int TotalServers,
        int TotalPlayersOnline
    );
}
