/*
 * One sample of player count and capacity at a timestamp.
 */
namespace DraneLix.DTO;

public record PlayerHistoryPoint(DateTime Timestamp, int Players, int MaxPlayers);
