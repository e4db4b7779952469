namespace DraneLix.DTO;

/// <summary>
/// Everything the crosshair overlay draws, plus its monitor and toggle hotkey. Saved as JSON by
/// CrosshairSettingsService; a property missing from the JSON keeps the default set here, and a new
/// config carries the defaults the editor starts with.
/// </summary>
public sealed class CrosshairConfig
{
    public bool IsEnabled { get; set; }

    // Cross
    public bool ShowCross { get; set; } = true;
    public double LineLength { get; set; } = 8;
    public double LineWidth { get; set; } = 2;
    public double LineGap { get; set; } = 4;
    public double LineOpacity { get; set; } = 1.0;
    public string LineColor { get; set; } = "#5BCC57";
    public bool TShape { get; set; }

    // Center dot
    public bool ShowCenterDot { get; set; } = true;
    public double CenterDotSize { get; set; } = 3;
    public double CenterDotOpacity { get; set; } = 1.0;
    public string CenterDotColor { get; set; } = "#5BCC57";
    public string CenterDotShape { get; set; } = "Circle";

    // Outline
    public bool ShowOutline { get; set; } = true;
    public double OutlineThickness { get; set; } = 1;
    public double OutlineOpacity { get; set; } = 0.6;
    public string OutlineColor { get; set; } = "#000000";

    // Circle
    public bool ShowCircle { get; set; }
    public double CircleRadius { get; set; } = 15;
    public double CircleThickness { get; set; } = 1.5;
    public double CircleOpacity { get; set; } = 1.0;
    public string CircleColor { get; set; } = "#5BCC57";

    // Per-arm colors
    public bool UsePerArmColors { get; set; }
    public string TopColor { get; set; } = "#5BCC57";
    public string BottomColor { get; set; } = "#5BCC57";
    public string LeftColor { get; set; } = "#5BCC57";
    public string RightColor { get; set; } = "#5BCC57";

    // Glow
    public bool ShowGlow { get; set; }
    public double GlowRadius { get; set; } = 3;
    public double GlowOpacity { get; set; } = 0.4;
    public string GlowColor { get; set; } = "#5BCC57";

    // Custom image
    public bool UseCustomImage { get; set; }
    public string CustomImagePath { get; set; } = "";
    public double CustomImageScale { get; set; } = 1.0;
    public double CustomImageOpacity { get; set; } = 1.0;

    // Outer lines
    public bool ShowOuterLines { get; set; }
    public double OuterLineLength { get; set; } = 4;
    public double OuterLineWidth { get; set; } = 2;
    public double OuterLineGap { get; set; } = 16;
    public double OuterLineOpacity { get; set; } = 1.0;
    public string OuterLineColor { get; set; } = "#5BCC57";

    // Dashes
    public bool DashedLines { get; set; }
    public double DashLength { get; set; } = 4;
    public double DashGap { get; set; } = 3;
    public bool RoundedLineEnds { get; set; }

    // Inner circle
    public bool ShowInnerCircle { get; set; }
    public double InnerCircleRadius { get; set; } = 6;
    public double InnerCircleThickness { get; set; } = 1;
    public double InnerCircleOpacity { get; set; } = 1.0;
    public string InnerCircleColor { get; set; } = "#5BCC57";

    public bool CircleDashed { get; set; }
    public bool AntiAliasing { get; set; } = true;

    // Position
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public int TargetMonitor { get; set; }

    // Hotkey and transform
    public string ToggleHotkey { get; set; } = "F9";
    public double Scale { get; set; } = 1.0;
    public double Rotation { get; set; }

    /// <summary>
    /// Every member is a value or a string, so a member-wise copy is independent of the original.
    /// </summary>
    public CrosshairConfig Clone() => (CrosshairConfig)MemberwiseClone();
}
