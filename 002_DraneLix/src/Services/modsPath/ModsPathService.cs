using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using DraneLix.DTO;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;
using FileSystemLinks;

namespace DraneLix.Services.modsPath;

/// <summary>
/// This class is responsible for accessing and managing the paths of mods.
/// </summary>
public class ModsPathService : IModsPathService
{
    
    private readonly SettingsStore _settingsStore;
    private readonly ISteamWorkshopService _steamWorkshop;

    /// <summary>
    /// Initializes a new instance of the <see cref="ModsPathService"/> class.
    /// </summary>
    /// <param name="settingsStore">Settings store providing the configured paths.</param>
    /// <param name="steamWorkshop">Service used to query workshop items.</param>
    public ModsPathService(SettingsStore settingsStore, ISteamWorkshopService steamWorkshop)
    {
        _settingsStore = settingsStore;
        _steamWorkshop = steamWorkshop;
    }

    /// <inheritdoc />
    public async Task<List<string>> GetModsPaths(DayZServer server)
    {
        // Mods without a workshop id are skipped; only the remaining ids are looked up.
        var allWorkshopIds = server.Mods.Select(x => x.WorkshopId).Where(x => x.HasValue).Select(x => x!.Value);
 
        var allModsInfo = await _steamWorkshop.GetWorkshopItemsByIdsAsync(allWorkshopIds);
        return CombinePaths(allModsInfo);
    }

    public async Task<List<string>> GetModsPaths()
    {
        // Items still downloading or lacking an install directory are dropped, so each one passed
        // on has a link target.
        var allModsInfo = (await _steamWorkshop.GetLocalSubscriptionsWithDetailsAsync())
            .Where(x => x != null && !x.IsDownloading && x.InstallDirectory != null)
            .ToList();
        return CombinePaths(allModsInfo);
    }

    /// <summary>
    /// Each mod gets a junction GameClientPath\!dzal\@&lt;sanitized title&gt;; the full link paths
    /// are returned in input order.
    /// </summary>
    private List<string> CreateSimLinks(List<WorkshopItem> modsinfo)
    {
        // Create simlinks .../DayZClient/!dzal/@modname
        var targetRoot = Path.Combine(_settingsStore.Settings.GameClientPath, "!dzal");
        Directory.CreateDirectory(targetRoot);

        var targetRelative = new List<string>();
        foreach (var modInfo in modsinfo)
        {
            // need to sanitize folder name to remove invalid characters
            string safeModName = SanitizeDirectoryName(modInfo.Title);
            var modLinkPath = Path.Combine(targetRoot, "@" + safeModName);
            // Items from the server lookup are not filtered, so one without an install directory
            // throws here.
            var target = modInfo.InstallDirectory ?? throw new ArgumentException("No mod target path for link.");

            // An existing entry at that path is kept as it is, so titles that sanitize to the same
            // name share the first link.
            if (!Directory.Exists(modLinkPath) && !File.Exists(modLinkPath))
                FileSystemLink.CreateJunction(modLinkPath, target);
            
            targetRelative.Add(modLinkPath);
        }
        return targetRelative;
    }
    /// <summary>
    /// Example: "Mod: A/B. " becomes "Mod_ A_B"; trailing spaces and dots are trimmed because
    /// Windows rejects folder names ending in them.
    /// </summary>
    private string SanitizeDirectoryName(string name)
    {
        char[] invalidChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        var sb = new StringBuilder();

        foreach (var ch in name)
        {
            sb.Append(Array.IndexOf(invalidChars, ch) >= 0 ? '_' : ch);
        }

        return sb.ToString().TrimEnd(' ', '.');
    }

    private List<string> CombinePaths(List<WorkshopItem> modsinfo)
    {
        var modsWorkshopPath = CreateSimLinks(modsinfo);
        var targetRelative   = new List<string>();
        targetRelative.AddRange(modsWorkshopPath);
        // Configured additional mods come after the workshop links and are passed through
        // unchanged, apart from those the user disabled for launch.
        var settings = _settingsStore.Settings;
        targetRelative.AddRange(settings.AdditionalMods
            .Where(m => !settings.DisabledLocalMods.Contains(m, StringComparer.OrdinalIgnoreCase)));  // load other mods from the list of additional mods

        return targetRelative;
    }
}
