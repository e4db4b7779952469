/*
 * Persists the crosshair configuration and a list of custom presets as indented JSON under the
 * DraneLix folder in the user's application data. It also moves configurations through external
 * files and Base64 share codes. The load and import methods report failures as defaults, empty
 * lists or null, logging a warning instead of throwing. The two save methods share one semaphore,
 * so only one save runs at a time across both files, while reads take no lock. Export is the
 * exception: its errors reach the caller.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DraneLix.DTO;

namespace DraneLix.Services.Crosshair;

public sealed class CrosshairSettingsService
{
    private readonly string _filePath;
    private readonly string _presetsPath;
    private readonly ILogger<CrosshairSettingsService> _logger;
    /// <summary>
    /// Held only by SaveAsync and SaveCustomPresetsAsync.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraneLix");

    public CrosshairSettingsService(ILogger<CrosshairSettingsService> logger)
    {
        _logger = logger;
        _filePath = Path.Combine(DataDir, "crosshair.json");
        _presetsPath = Path.Combine(DataDir, "custom-presets.json");
    }

    public async Task<CrosshairConfig> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file or a JSON literal null both yield a default CrosshairConfig.
            if (!File.Exists(_filePath))
                return new CrosshairConfig();

            var json = await File.ReadAllTextAsync(_filePath, ct);
            return JsonSerializer.Deserialize<CrosshairConfig>(json, JsonOpts) ?? new CrosshairConfig();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load crosshair config, using defaults");
            return new CrosshairConfig();
        }
    }

    public async Task SaveAsync(CrosshairConfig config, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancellation while waiting reaches the caller and
        // skips Release. A failure during the write is only logged.
        await _lock.WaitAsync(ct);
        try
        {
            // Creates the DraneLix folder on first save, since the load methods never create it.
            var dir = Path.GetDirectoryName(_filePath);
            if (dir is not null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(config, JsonOpts);
            await File.WriteAllTextAsync(_filePath, json, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save crosshair config");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Has no catch, so I/O and serialization errors propagate. The given path is returned
    /// unchanged.
    /// </summary>
    public async Task<string> ExportAsync(CrosshairConfig config, string path, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(config, JsonOpts);
        await File.WriteAllTextAsync(path, json, ct);
        return path;
    }

    /// <summary>
    /// Returns null both when reading or parsing fails and when the file holds JSON null.
    /// </summary>
    public async Task<CrosshairConfig?> ImportAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            return JsonSerializer.Deserialize<CrosshairConfig>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to import crosshair config from {Path}", path);
            return null;
        }
    }

    public async Task<List<CrosshairPreset>> LoadCustomPresetsAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file or any failure yields a fresh empty list, never null.
            if (!File.Exists(_presetsPath))
                return [];

            var json = await File.ReadAllTextAsync(_presetsPath, ct);
            return JsonSerializer.Deserialize<List<CrosshairPreset>>(json, JsonOpts) ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load custom presets");
            return [];
        }
    }

    public async Task SaveCustomPresetsAsync(List<CrosshairPreset> presets, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var dir = Path.GetDirectoryName(_presetsPath);
            if (dir is not null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(presets, JsonOpts);
            await File.WriteAllTextAsync(_presetsPath, json, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save custom presets");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Works on a clone, so the caller's config is left untouched. Before encoding, the clone is
    /// reset to disabled, monitor 0, hotkey F9 and no custom image. That keeps the receiver's
    /// machine-specific choices out of the code.
    /// </summary>
    public string GenerateShareCode(CrosshairConfig config)
    {
        var clone = config.Clone();
        clone.IsEnabled = false;
        clone.TargetMonitor = 0;
        clone.ToggleHotkey = "F9";
        clone.UseCustomImage = false;
        clone.CustomImagePath = "";

        // Output is "OBNOVEL:" followed by Base64 of the UTF-8 JSON.
        var json = JsonSerializer.Serialize(clone, JsonOpts);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        return "OBNOVEL:" + Convert.ToBase64String(bytes);
    }

    public CrosshairConfig? ParseShareCode(string code)
    {
        try
        {
            // The prefix is optional, so bare Base64 is accepted too. Bad Base64 or JSON is logged
            // and returns null.
            if (code.StartsWith("OBNOVEL:", StringComparison.Ordinal))
                code = code["OBNOVEL:".Length..];

            var bytes = Convert.FromBase64String(code);
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<CrosshairConfig>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse share code");
            return null;
        }
    }
}
