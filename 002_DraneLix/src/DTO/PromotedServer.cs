/*
 * Carries one server address with a numeric rate; equality and hashing use only the address.
 */
using System;

namespace DraneLix.DTO;

public class PromotedServer
{
    public string? Addr { get; set; }
    public double Rate { get; set; }

    public PromotedServer(string addr, double rate)
    {
        Addr = addr;
        Rate = rate;
    }
    
    public bool Equals(PromotedServer? other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Rate is ignored, so two entries for the same address with different rates count as
        // equal.
        return Addr == other.Addr;
    }

    public override bool Equals(object? obj) => Equals(obj as PromotedServer);

    public override int GetHashCode() => HashCode.Combine(Addr);
}
