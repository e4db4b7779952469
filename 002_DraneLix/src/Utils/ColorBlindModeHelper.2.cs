/*
 * Swaps eleven brush resources in the application's resource dictionary between two fixed
 * palettes. Both branches write the same keys, so each toggle replaces every one of them. Nothing
 * happens when there is no Application.
 */
using System.Windows.Media;

namespace DraneLix.Utils
{
    public static class ColorBlindModeHelper
    {
        public static void Apply(bool enabled)
        {
            var res = System.Windows.Application.Current?.Resources;
            if (res is null)
                return;

            // In the enabled palette the accent and good-ping brushes share one blue value. The
            // danger and bad-ping brushes use orange-amber values instead of red, so states differ
            // by more than red against green.
            if (enabled)
            {
                ApplyBrush(res, "Dbg_AccentBrush", System.Windows.Media.Color.FromRgb(77, 163, 255));
                ApplyBrush(res, "Dbg_AccentBrushHover", System.Windows.Media.Color.FromRgb(107, 180, 255));
                ApplyBrush(res, "Dbg_AccentBrushPressed", System.Windows.Media.Color.FromRgb(47, 127, 209));
                // Alpha 26 of 255 makes the soft accent about 10% opaque over the same colour as
                // the accent brush.
                ApplyBrush(res, "Dbg_AccentBrushSoft", System.Windows.Media.Color.FromArgb(26, 77, 163, 255));
                ApplyBrush(res, "Dbg_AccentBrushDisabled", System.Windows.Media.Color.FromRgb(45, 62, 87));

                ApplyBrush(res, "Dbg_DangerBrush", System.Windows.Media.Color.FromRgb(245, 158, 11));
                ApplyBrush(res, "Dbg_WarnBrush", System.Windows.Media.Color.FromRgb(246, 194, 68));

                ApplyBrush(res, "Dbg_PingGoodBrush", System.Windows.Media.Color.FromRgb(77, 163, 255));
                ApplyBrush(res, "Dbg_PingWarnBrush", System.Windows.Media.Color.FromRgb(246, 194, 68));
                ApplyBrush(res, "Dbg_PingBadBrush", System.Windows.Media.Color.FromRgb(230, 126, 34));
                // The muted ping brush has the same value in both palettes.
                ApplyBrush(res, "Dbg_PingMutedBrush", System.Windows.Media.Color.FromArgb(64, 211, 211, 211));
            }
            else
            {
                ApplyBrush(res, "Dbg_AccentBrush", System.Windows.Media.Color.FromRgb(91, 204, 87));
                ApplyBrush(res, "Dbg_AccentBrushHover", System.Windows.Media.Color.FromRgb(107, 220, 103));
                ApplyBrush(res, "Dbg_AccentBrushPressed", System.Windows.Media.Color.FromRgb(62, 168, 59));
                ApplyBrush(res, "Dbg_AccentBrushSoft", System.Windows.Media.Color.FromArgb(26, 91, 204, 87));
                ApplyBrush(res, "Dbg_AccentBrushDisabled", System.Windows.Media.Color.FromRgb(59, 91, 57));

                ApplyBrush(res, "Dbg_DangerBrush", System.Windows.Media.Color.FromRgb(220, 53, 69));
                ApplyBrush(res, "Dbg_WarnBrush", System.Windows.Media.Color.FromRgb(250, 201, 8));

                ApplyBrush(res, "Dbg_PingGoodBrush", System.Windows.Media.Color.FromRgb(91, 204, 87));
                ApplyBrush(res, "Dbg_PingWarnBrush", System.Windows.Media.Color.FromRgb(250, 201, 8));
                ApplyBrush(res, "Dbg_PingBadBrush", System.Windows.Media.Color.FromRgb(255, 64, 47));
                ApplyBrush(res, "Dbg_PingMutedBrush", System.Windows.Media.Color.FromArgb(64, 211, 211, 211));
            }
        }

        private static void ApplyBrush(System.Windows.ResourceDictionary resources, string key, System.Windows.Media.Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            // Freezing makes the brush immutable, so it can be shared and used from any thread.
            brush.Freeze();
            // The indexer adds the key if it is absent and otherwise replaces the entry.
            // DynamicResource references pick up the new brush; StaticResource lookups keep the
            // old one.
            resources[key] = brush;
        }
    }
}
