// Stand-in for the Steam client library (Facepunch.Steamworks): an image as Steam hands it out,
// RGBA, 4 bytes a pixel.
namespace Steamworks.Data;

public struct Image
{
    public uint Width { get; init; }
    public uint Height { get; init; }
    public byte[] Data { get; init; }
}
