/*
 * Produces the two text lines of the main window's top status bar. While mods update,
 * UpdateModsUpdatingInfo keeps the progress numbers and builds localized primary and secondary
 * texts, which win over the plain status message until ClearModsUpdatingInfo drops them. Each
 * rebuild or clear raises StatusBarTextChanged so listeners read the texts again. Otherwise a
 * message starting with "UPDATING MODS" is split after its first count token such as 3/10, and any
 * other message is shown whole as primary.
 */
using System.Globalization;
using DraneLix.Services;

namespace DraneLix.Managers.VMManagers;

public sealed class MainWindowStatusBarManager : IMainWindowStatusBarManager
{
    /// <summary>
    /// Last progress values, kept so the texts can be rebuilt in a new language.
    /// </summary>
    private int _modsUpdatingCompletedMods;
    private double _modsUpdatingMbDownloaded;
    private double _modsUpdatingMbTotal;
    private int _modsUpdatingPercent;
    /// <summary>
    /// Cached localized texts; null when no update progress is shown.
    /// </summary>
    private string? _modsUpdatingPrimaryText;
    private string? _modsUpdatingSecondaryText;
    private int _modsUpdatingTotalMods;

    public event EventHandler? StatusBarTextChanged;

    public string GetPrimaryText(string? statusMessage, bool isModsUpdating)
    {
        if (isModsUpdating && !string.IsNullOrWhiteSpace(_modsUpdatingPrimaryText))
        {
            return _modsUpdatingPrimaryText;
        }

        // When splitting fails, the whole trimmed message, or an empty string for null, is the
        // primary text.
        return TrySplitStatusMessageForTopBar(statusMessage, out var primary, out _) ? primary : statusMessage?.Trim() ?? string.Empty;
    }

    public string? GetSecondaryText(string? statusMessage, bool isModsUpdating)
    {
        if (isModsUpdating && !string.IsNullOrWhiteSpace(_modsUpdatingSecondaryText))
        {
            return _modsUpdatingSecondaryText;
        }

        return TrySplitStatusMessageForTopBar(statusMessage, out _, out var secondary) ? secondary : null;
    }

    public bool HasSecondaryText(string? statusMessage, bool isModsUpdating)
    {
        return !string.IsNullOrWhiteSpace(GetSecondaryText(statusMessage, isModsUpdating));
    }

    public string GetModsLoadedText()
    {
        return LocalizationManager.GetString("MainWindow_TopBar_ModsLoaded");
    }

    public void RefreshLocalization(bool isModsUpdating)
    {
        // Only the cached progress texts need rebuilding, so nothing happens when no update runs.
        if (!isModsUpdating)
        {
            return;
        }

        // Any exception from rebuilding is discarded, and then no change event is raised.
        try
        {
            RebuildModsUpdatingTexts();
        }
        catch
        {
        }
    }

    public void UpdateModsUpdatingInfo(int totalMods, int completedMods, int percent, double mbDownloaded, double mbTotal)
    {
        _modsUpdatingTotalMods = totalMods;
        _modsUpdatingCompletedMods = completedMods;
        _modsUpdatingPercent = percent;
        _modsUpdatingMbDownloaded = mbDownloaded;
        _modsUpdatingMbTotal = mbTotal;

        RebuildModsUpdatingTexts();
    }

    public void ClearModsUpdatingInfo()
    {
        _modsUpdatingPrimaryText = null;
        _modsUpdatingSecondaryText = null;

        OnStatusBarTextChanged();
    }

    private void RebuildModsUpdatingTexts()
    {
        // Megabyte values get one decimal using the fixed ru-RU culture, not the selected
        // language.
        CultureInfo culture = CultureInfo.GetCultureInfo("ru-RU");
        var mbDownloaded = _modsUpdatingMbDownloaded.ToString("0.0", culture);
        var mbTotal = _modsUpdatingMbTotal.ToString("0.0", culture);

        _modsUpdatingPrimaryText = LocalizationManager.GetString(
            "MainWindow_TopBar_ModsUpdating_Primary",
            _modsUpdatingCompletedMods,
            _modsUpdatingTotalMods);
        _modsUpdatingSecondaryText = LocalizationManager.GetString(
            "MainWindow_TopBar_ModsUpdating_Secondary",
            _modsUpdatingPercent,
            mbDownloaded,
            mbTotal);

        OnStatusBarTextChanged();
    }

    private void OnStatusBarTextChanged()
    {
        StatusBarTextChanged?.Invoke(this, EventArgs.Empty);
    }

    private static bool TrySplitStatusMessageForTopBar(string? statusMessage, out string primary, out string? secondary)
    {
        primary = statusMessage?.Trim() ?? string.Empty;
        secondary = null;

        if (string.IsNullOrWhiteSpace(statusMessage))
        {
            return false;
        }

        var normalized = statusMessage.Trim();
        // Example: "Updating mods 3/10 45% - 12.5/40.0" splits into six parts; the count 3/10 sits
        // at index 2, so primary is "Updating mods 3/10" and secondary "45% - 12.5/40.0", shown as
        // "45% — 12.5/40.0".
        if (!normalized.StartsWith("UPDATING MODS", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than four space-separated parts cannot hold the prefix words, a count and trailing
        // text.
        if (parts.Length < 4)
        {
            return false;
        }

        var fractionIndex = Array.FindIndex(parts, part =>
        {
            var slashIndex = part.IndexOf('/');
            // A count needs integers on both sides of its slash; "1/", "/5" and 12.5/40.0 are
            // rejected.
            if (slashIndex <= 0 || slashIndex >= part.Length - 1)
            {
                return false;
            }

            var leftPart = part[..slashIndex];
            var rightPart = part[(slashIndex + 1)..];
            return int.TryParse(leftPart, out _) && int.TryParse(rightPart, out _);
        });

        // The count must be followed by at least one part, otherwise there is no secondary text.
        if (fractionIndex < 0 || fractionIndex >= parts.Length - 1)
        {
            return false;
        }

        primary = string.Join(' ', parts.Take(fractionIndex + 1));
        secondary = string.Join(' ', parts.Skip(fractionIndex + 1));
        if (!string.IsNullOrWhiteSpace(secondary))
        {
            // Spaced hyphens become em dashes for display.
            secondary = secondary.Replace(" - ", " — ");
        }

        if (string.IsNullOrWhiteSpace(secondary))
        {
            secondary = null;
        }

        return true;
    }
}
