/*
 * Accepts "host:port" with a non-blank host and a port from 1 to 65535; empty segments are dropped
 * first, so "host::27016" passes.
 */
namespace DraneLix.utils;

public static class ServerAddressValidator
{
    public static bool IsValidAddress(string address)
    {
        var parts = address.Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            return false;
        
        if (string.IsNullOrWhiteSpace(parts[0]))
            return false;
        
        if (!int.TryParse(parts[1], out var v))
            return false;
        
        return v is > 0 and <= 65535;
    }
}
