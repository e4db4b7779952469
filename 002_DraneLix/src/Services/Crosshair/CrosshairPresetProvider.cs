/*
 * Builds the fixed catalogue of built-in crosshair presets. Each preset pairs a name, a
 * description and a category with a CrosshairConfig. Each config sets only the fields its look
 * needs, and every other property keeps the CrosshairConfig default. There are 25 presets in five
 * category strings. Colors are written as "#RRGGBB" strings, and opacity values lie between 0 and
 * 1 (0.3 to 0.7 where they are set). The center dot shape is chosen by string ("Diamond",
 * "Square", "Star", "Hexagon", "Circle", "Plus", "Cross"), and presets that set no shape keep the
 * default one.
 */
using System.Collections.Generic;
using DraneLix.DTO;

namespace DraneLix.Services.Crosshair;

/// <summary>
/// The class is static and holds no state; its only output is the list built below.
/// </summary>
public static class CrosshairPresetProvider
{
	/// <summary>
	/// Every call builds a new list with new preset and config objects, so a caller that edits a
	/// returned config changes neither later results nor other callers' copies.
	/// </summary>
	public static IReadOnlyList<CrosshairPreset> GetBuiltInPresets()
	{
		// The list order is the order callers receive, and IsBuiltIn is true for every entry. The
		// Name values are all distinct in this list. The option groups follow one pattern: glow
		// fields appear only with ShowGlow = true, per-arm colors only with UsePerArmColors =
		// true, inner-circle fields only with ShowInnerCircle = true, outer-line fields only with
		// ShowOuterLines = true, and DashLength and DashGap only with DashedLines = true.
		// CircleDashed is set alone, without any dash-length field. AntiAliasing is set explicitly
		// in just two presets, true in one and false in the other.
		return new List<CrosshairPreset>
		{
			new CrosshairPreset
			{
				// This first entry sets each cross, center dot and outline field. Later entries
				// set only what they turn on. Presets with ShowCross = false omit the line fields,
				// and presets with ShowOutline = false omit the outline thickness and color.
				// Presets that use per-arm colors set no LineColor at all. Where outer lines are
				// used, OuterLineGap (12) is larger than LineGap (4), and OuterLineOpacity (0.6)
				// is the only lowered opacity in that config.
				Name = "Classic",
				Description = "Standard green crosshair",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 8.0,
					LineWidth = 2.0,
					LineGap = 4.0,
					LineColor = "#5BCC57",
					ShowCenterDot = true,
					CenterDotSize = 2.0,
					CenterDotColor = "#5BCC57",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Dot Only",
				Description = "Minimal center dot",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = false,
					ShowCenterDot = true,
					CenterDotSize = 4.0,
					CenterDotColor = "#FF3333",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Circle + Dot",
				Description = "Circle with center dot",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = false,
					ShowCenterDot = true,
					CenterDotSize = 3.0,
					CenterDotColor = "#FFFFFF",
					ShowCircle = true,
					CircleRadius = 12.0,
					CircleThickness = 1.5,
					CircleColor = "#FFFFFF",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Pro FPS",
				Description = "T-shape, thin lines, precise",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 5.0,
					LineWidth = 1.0,
					LineGap = 3.0,
					LineColor = "#00FF00",
					TShape = true,
					ShowCenterDot = false,
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Sniper",
				Description = "Circle with cross lines",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 14.0,
					LineWidth = 1.0,
					LineGap = 8.0,
					LineColor = "#5BCC57",
					ShowCenterDot = true,
					CenterDotSize = 2.0,
					CenterDotColor = "#FF3333",
					ShowCircle = true,
					CircleRadius = 18.0,
					CircleThickness = 1.0,
					CircleColor = "#5BCC57",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Minimal",
				Description = "Tiny cross, low profile",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 3.0,
					LineWidth = 1.0,
					LineGap = 2.0,
					LineColor = "#FFFFFF",
					ShowCenterDot = false,
					ShowOutline = false
				}
			},
			new CrosshairPreset
			{
				Name = "Valorant",
				Description = "Valorant-inspired crosshair",
				Category = "Game Style",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 4.0,
					LineWidth = 2.0,
					LineGap = 3.0,
					LineColor = "#00FFAA",
					ShowCenterDot = true,
					CenterDotSize = 2.0,
					CenterDotColor = "#00FFAA",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000",
					OutlineOpacity = 0.5
				}
			},
			new CrosshairPreset
			{
				Name = "CS2",
				Description = "Counter-Strike 2 style",
				Category = "Game Style",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 5.0,
					LineWidth = 1.0,
					LineGap = 5.0,
					LineColor = "#00FF00",
					ShowCenterDot = false,
					ShowOutline = false
				}
			},
			new CrosshairPreset
			{
				Name = "DayZ Tactical",
				Description = "Optimized for DayZ combat",
				Category = "DayZ",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 6.0,
					LineWidth = 2.0,
					LineGap = 5.0,
					LineColor = "#5BCC57",
					TShape = true,
					ShowCenterDot = true,
					CenterDotSize = 2.0,
					CenterDotColor = "#FF4444",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000",
					ShowGlow = true,
					GlowRadius = 2.0,
					GlowOpacity = 0.3,
					GlowColor = "#5BCC57"
				}
			},
			new CrosshairPreset
			{
				Name = "Rainbow",
				Description = "Each arm a different color",
				Category = "Fun",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 8.0,
					LineWidth = 2.0,
					LineGap = 4.0,
					UsePerArmColors = true,
					TopColor = "#FF4444",
					BottomColor = "#44FF44",
					LeftColor = "#4444FF",
					RightColor = "#FFFF44",
					ShowCenterDot = true,
					CenterDotSize = 3.0,
					CenterDotColor = "#FFFFFF",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Circle Only",
				Description = "Clean circle, no cross",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = false,
					ShowCenterDot = false,
					ShowCircle = true,
					CircleRadius = 10.0,
					CircleThickness = 2.0,
					CircleColor = "#5BCC57",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Glow Cross",
				Description = "Cross with neon glow effect",
				Category = "Fun",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 7.0,
					LineWidth = 2.0,
					LineGap = 3.0,
					LineColor = "#00AAFF",
					ShowCenterDot = true,
					CenterDotSize = 3.0,
					CenterDotColor = "#00AAFF",
					ShowGlow = true,
					GlowRadius = 5.0,
					GlowOpacity = 0.6,
					GlowColor = "#00AAFF",
					ShowOutline = false
				}
			},
			new CrosshairPreset
			{
				Name = "Diamond Dot",
				Description = "Diamond-shaped center dot",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = false,
					ShowCenterDot = true,
					CenterDotSize = 4.0,
					CenterDotColor = "#FF6600",
					CenterDotShape = "Diamond",
					ShowOutline = true,
					OutlineThickness = 1.5,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Neon Pink",
				Description = "Hot pink with intense glow",
				Category = "Fun",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 6.0,
					LineWidth = 2.0,
					LineGap = 4.0,
					LineColor = "#FF1493",
					ShowCenterDot = true,
					CenterDotSize = 2.0,
					CenterDotColor = "#FF1493",
					CenterDotShape = "Square",
					ShowGlow = true,
					GlowRadius = 8.0,
					GlowOpacity = 0.7,
					GlowColor = "#FF69B4",
					ShowOutline = false
				}
			},
			new CrosshairPreset
			{
				Name = "Stealth",
				Description = "Barely visible, maximum focus",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 4.0,
					LineWidth = 1.0,
					LineGap = 3.0,
					LineColor = "#CCCCCC",
					LineOpacity = 0.4,
					ShowCenterDot = true,
					CenterDotSize = 1.5,
					CenterDotColor = "#FFFFFF",
					CenterDotOpacity = 0.6,
					ShowOutline = true,
					OutlineThickness = 0.5,
					OutlineColor = "#000000",
					OutlineOpacity = 0.3
				}
			},
			new CrosshairPreset
			{
				Name = "Target",
				Description = "Circle + cross + diamond dot",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 10.0,
					LineWidth = 1.5,
					LineGap = 8.0,
					LineColor = "#FF4444",
					ShowCenterDot = true,
					CenterDotSize = 2.5,
					CenterDotColor = "#FF4444",
					CenterDotShape = "Diamond",
					ShowCircle = true,
					CircleRadius = 16.0,
					CircleThickness = 1.0,
					CircleColor = "#FF4444",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "CS2 Pro",
				Description = "Inner + outer lines like CS2",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 3.0,
					LineWidth = 1.0,
					LineGap = 4.0,
					LineColor = "#00FF00",
					ShowCenterDot = false,
					ShowOutline = false,
					ShowOuterLines = true,
					OuterLineLength = 4.0,
					OuterLineWidth = 1.0,
					OuterLineGap = 12.0,
					OuterLineColor = "#00FF00",
					OuterLineOpacity = 0.6
				}
			},
			new CrosshairPreset
			{
				Name = "Dashed Ops",
				Description = "Dashed cross with rounded ends",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 12.0,
					LineWidth = 2.0,
					LineGap = 4.0,
					LineColor = "#5BCC57",
					ShowCenterDot = true,
					CenterDotSize = 2.0,
					CenterDotColor = "#5BCC57",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000",
					DashedLines = true,
					DashLength = 4.0,
					DashGap = 3.0,
					RoundedLineEnds = true
				}
			},
			new CrosshairPreset
			{
				Name = "Star Sight",
				Description = "Star-shaped center dot",
				Category = "Fun",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = false,
					ShowCenterDot = true,
					CenterDotSize = 5.0,
					CenterDotColor = "#FFD700",
					CenterDotShape = "Star",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000",
					ShowGlow = true,
					GlowRadius = 4.0,
					GlowOpacity = 0.5,
					GlowColor = "#FFD700"
				}
			},
			new CrosshairPreset
			{
				Name = "Hex Tactical",
				Description = "Hexagon dot with circle",
				Category = "DayZ",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 5.0,
					LineWidth = 1.0,
					LineGap = 6.0,
					LineColor = "#00CCAA",
					TShape = true,
					ShowCenterDot = true,
					CenterDotSize = 3.0,
					CenterDotColor = "#00CCAA",
					CenterDotShape = "Hexagon",
					ShowCircle = true,
					CircleRadius = 14.0,
					CircleThickness = 1.0,
					CircleColor = "#00CCAA",
					CircleDashed = true,
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Double Ring",
				Description = "Dual circles with cross",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 6.0,
					LineWidth = 1.0,
					LineGap = 10.0,
					LineColor = "#FFFFFF",
					ShowCenterDot = true,
					CenterDotSize = 2.0,
					CenterDotColor = "#FF3333",
					ShowCircle = true,
					CircleRadius = 18.0,
					CircleThickness = 1.0,
					CircleColor = "#FFFFFF",
					ShowInnerCircle = true,
					InnerCircleRadius = 8.0,
					InnerCircleThickness = 1.0,
					InnerCircleColor = "#FFFFFF",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Rounded Soft",
				Description = "Soft rounded crosshair",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 7.0,
					LineWidth = 3.0,
					LineGap = 4.0,
					LineColor = "#77BBFF",
					ShowCenterDot = true,
					CenterDotSize = 3.0,
					CenterDotColor = "#77BBFF",
					CenterDotShape = "Circle",
					ShowOutline = true,
					OutlineThickness = 1.5,
					OutlineColor = "#000000",
					RoundedLineEnds = true,
					AntiAliasing = true
				}
			},
			new CrosshairPreset
			{
				Name = "Plus Dot",
				Description = "Plus-shaped center marker",
				Category = "Basic",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = false,
					ShowCenterDot = true,
					CenterDotSize = 5.0,
					CenterDotColor = "#FF6600",
					CenterDotShape = "Plus",
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "X Marks",
				Description = "X-shaped center with dashed circle",
				Category = "Fun",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = false,
					ShowCenterDot = true,
					CenterDotSize = 4.0,
					CenterDotColor = "#CC44CC",
					CenterDotShape = "Cross",
					ShowCircle = true,
					CircleRadius = 12.0,
					CircleThickness = 1.5,
					CircleColor = "#CC44CC",
					CircleDashed = true,
					ShowOutline = true,
					OutlineThickness = 1.0,
					OutlineColor = "#000000"
				}
			},
			new CrosshairPreset
			{
				Name = "Pixel Perfect",
				Description = "Crisp pixel-aligned crosshair",
				Category = "Competitive",
				IsBuiltIn = true,
				Config = new CrosshairConfig
				{
					ShowCross = true,
					LineLength = 4.0,
					LineWidth = 1.0,
					LineGap = 3.0,
					LineColor = "#00FF00",
					ShowCenterDot = true,
					CenterDotSize = 1.0,
					CenterDotColor = "#00FF00",
					CenterDotShape = "Square",
					ShowOutline = false,
					AntiAliasing = false
				}
			}
		};
	}
}
