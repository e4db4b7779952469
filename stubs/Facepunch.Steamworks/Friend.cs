// Stand-in for the Steam client library (Facepunch.Steamworks): a Steam user as a friend, for the
// avatar. The stand-in Steam keeps no avatars, so there is none to give.
using Steamworks.Data;

namespace Steamworks;

public readonly struct Friend(SteamId id)
{
    public SteamId Id { get; } = id;

    public Task<Image?> GetLargeAvatarAsync() => Task.FromResult<Image?>(null);
}
