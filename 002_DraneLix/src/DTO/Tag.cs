/*
 * Pairs a tag kind with a flag; the default is NoCrosshair with false.
 */
namespace DraneLix.DTO;

public struct Tag
{
    public TagType Property { get; init; }
    public bool Value { get; init; }
}
