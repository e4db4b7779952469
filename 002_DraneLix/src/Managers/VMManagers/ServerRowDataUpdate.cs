/*
 * Carries refreshed ping, player counts, queue and tags for one server row.
 */
using DraneLix.DTO;

namespace DraneLix.Managers.VMManagers;

public sealed record ServerRowDataUpdate(
    ServerRow Row,
    int Ping,
    int MaxPlayers,
    int Players,
    int PlayerQueue,
    List<Tag> Tags);
