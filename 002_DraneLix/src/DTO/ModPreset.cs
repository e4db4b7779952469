/*
 * Holds a mod preset's name and its list of mod ids.
 */
namespace DraneLix.DTO;

public sealed class ModPreset
{
    public string        Name    { get; set; } = string.Empty;
    public List<ulong>   ModIds  { get; set; } = [];
}
