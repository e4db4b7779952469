/*
 * Switches the app-wide accent, danger, warning and ping brushes and colours in the current
 * Application's resources between two fixed palettes, chosen by the flag. Both branches write the
 * same fourteen keys: eleven frozen brushes through ApplyBrush and three raw Color entries for
 * consumers that need a Color rather than a Brush. Because every key is overwritten on each call,
 * toggling back and forth fully replaces the previous palette. Nothing is changed when there is no
 * current Application.
 */
using System.Windows;
using System.Windows.Media;

namespace DraneLix.utils;

/// <summary>
/// Применяет цветовой профиль интерфейса: стандарт и «режим дальтоников» (без красно-зелёного различия).
/// </summary>
public static class ColorBlindModeHelper
{
    /// <summary>
    /// Пересчитывает ресурсы акцента и угроз <c>Dbg_*</c> в root <see cref="Application.Resources"/>.
    /// Вызывать на UI-потоке; рестарт лаунчера не требуется, изменения подхватятся динамически.
    /// </summary>
    public static void Apply(bool enabled)
    {
        // Application.Current is null when no WPF Application object exists, and then the method
        // leaves everything untouched.
        var resources = Application.Current?.Resources;
        if (resources == null)
            return;

        // Each branch must keep the same key set, or toggling would leave brushes from the other
        // palette in place.
        if (enabled)
        {
            // Синий (сине-голубой): акцент UI и «зелёные» состояния — не красно-зелёная ось дальтоников.
            var accent = Color.FromRgb(0x4D, 0xA3, 0xFF);
            // Оранжевый вместо красного: достаточный контраст с синим акцентом.
            var danger = Color.FromRgb(0xF5, 0x9E, 0x0B);
            // This value feeds only the Dbg_DangerColorDark Color entry below; no brush is built
            // from it.
            var dangerDark = Color.FromRgb(0xD4, 0x87, 0x0A);

            ApplyBrush(resources, "Dbg_AccentBrush", accent);
            ApplyBrush(resources, "Dbg_AccentBrushHover", Color.FromRgb(0x6B, 0xB4, 0xFF));
            ApplyBrush(resources, "Dbg_AccentBrushPressed", Color.FromRgb(0x2F, 0x7F, 0xD1));
            // The first argument of FromArgb is alpha: 0x1A is 26 of 255, about 10% opacity, over
            // the same RGB as the accent.
            ApplyBrush(resources, "Dbg_AccentBrushSoft", Color.FromArgb(0x1A, 0x4D, 0xA3, 0xFF));
            ApplyBrush(resources, "Dbg_AccentBrushDisabled", Color.FromRgb(0x2D, 0x3E, 0x57));

            ApplyBrush(resources, "Dbg_DangerBrush", danger);
            ApplyBrush(resources, "Dbg_WarnBrush", Color.FromRgb(0xF6, 0xC2, 0x44));

            // Same RGB as the accent, built as its own Color; change both together to keep
            // ping-good matching the accent.
            ApplyBrush(resources, "Dbg_PingGoodBrush", Color.FromRgb(0x4D, 0xA3, 0xFF));
            ApplyBrush(resources, "Dbg_PingWarnBrush", Color.FromRgb(0xF6, 0xC2, 0x44));
            ApplyBrush(resources, "Dbg_PingBadBrush", Color.FromRgb(0xE6, 0x7E, 0x22));
            // This entry is identical in both palettes.
            ApplyBrush(resources, "Dbg_PingMutedBrush", Color.FromArgb(0x40, 0xD3, 0xD3, 0xD3));

            // Color entries are assigned directly, since resources that expect a Color cannot use
            // the brushes above.
            resources["Dbg_AccentColor"] = accent;
            resources["Dbg_DangerColor"] = danger;
            resources["Dbg_DangerColorDark"] = dangerDark;
        }
        else
        {
            // The default palette writes the same keys as the branch above with its own values.
            var accent = Color.FromRgb(0x5B, 0xCC, 0x57);
            var danger = Color.FromRgb(0xDC, 0x35, 0x45);
            var dangerDark = Color.FromRgb(0xC8, 0x23, 0x33);

            ApplyBrush(resources, "Dbg_AccentBrush", accent);
            ApplyBrush(resources, "Dbg_AccentBrushHover", Color.FromRgb(0x6B, 0xDC, 0x67));
            ApplyBrush(resources, "Dbg_AccentBrushPressed", Color.FromRgb(0x3E, 0xA8, 0x3B));
            ApplyBrush(resources, "Dbg_AccentBrushSoft", Color.FromArgb(0x1A, 0x5B, 0xCC, 0x57));
            ApplyBrush(resources, "Dbg_AccentBrushDisabled", Color.FromRgb(0x3B, 0x5B, 0x39));

            ApplyBrush(resources, "Dbg_DangerBrush", danger);
            ApplyBrush(resources, "Dbg_WarnBrush", Color.FromRgb(0xFA, 0xC9, 0x08));

            ApplyBrush(resources, "Dbg_PingGoodBrush", Color.FromRgb(0x5B, 0xCC, 0x57));
            ApplyBrush(resources, "Dbg_PingWarnBrush", Color.FromRgb(0xFA, 0xC9, 0x08));
            ApplyBrush(resources, "Dbg_PingBadBrush", Color.FromRgb(0xFF, 0x40, 0x2F));
            ApplyBrush(resources, "Dbg_PingMutedBrush", Color.FromArgb(0x40, 0xD3, 0xD3, 0xD3));

            resources["Dbg_AccentColor"] = accent;
            resources["Dbg_DangerColor"] = danger;
            resources["Dbg_DangerColorDark"] = dangerDark;
        }
    }

    /// <summary>
    /// A new brush is created and stored on every call, replacing the dictionary entry rather than
    /// mutating an existing brush.
    /// </summary>
    private static void ApplyBrush(ResourceDictionary resources, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so it cannot be modified after it is stored and can
        // be used from any thread.
        brush.Freeze();
        resources[key] = brush;
    }
}
