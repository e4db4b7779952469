// Stand-in for the Steam client library (Facepunch.Steamworks): a Steam user's 64-bit id.
namespace Steamworks;

public struct SteamId
{
    public ulong Value { get; init; }

    public override string ToString() => Value.ToString();
}
