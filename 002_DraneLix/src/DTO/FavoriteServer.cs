/*
 * Mutable id and address pair; the address defaults to empty.
 */
namespace DraneLix.DTO;

public class FavoriteServer
{
    public long Id { get; set; }
    public string Address { get; set; } = "";
}
