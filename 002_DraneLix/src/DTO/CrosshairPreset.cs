namespace DraneLix.DTO;

/// <summary>
/// A named crosshair look. Built-in presets come from CrosshairPresetProvider; the user's own are
/// saved as a JSON list by CrosshairSettingsService.
/// </summary>
public sealed class CrosshairPreset
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public CrosshairConfig? Config { get; set; }
}
