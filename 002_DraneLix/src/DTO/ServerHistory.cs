/*
 * Tracks a server address, its last connection time and connection count.
 */
namespace DraneLix.DTO;

public class ServerHistory
{
	public string Address { get; set; } = string.Empty;
	public DateTime LastConnected { get; set; }
	public int ConnectCount { get; set; }
	public long Id { get; set; }
}
