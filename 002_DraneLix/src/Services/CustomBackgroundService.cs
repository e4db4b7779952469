using System.IO;
using DraneLix.Utils;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services;

/// <summary>
/// Keeps the user's own background image or video as a copy in the launcher's data folder, so the
/// saved setting survives the original file being moved or deleted.
/// </summary>
public sealed class CustomBackgroundService
{
    /// <summary>
    /// The same extensions BackgroundVideoSource recognises as images and videos.
    /// </summary>
    public const string FileFilter =
        "Images and videos|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.mp4;*.webm;*.avi;*.mov;*.mkv;*.wmv";

    private readonly ILogger<CustomBackgroundService> _logger;

    public CustomBackgroundService(ILogger<CustomBackgroundService> logger)
    {
        _logger = logger;
    }

    private static string BackgroundsDir => Path.Combine(AppPaths.GetDataDir(), "Backgrounds");

    public bool IsValidCustomBackground(string path) =>
        File.Exists(path) && (BackgroundVideoSource.IsImageFile(path) || BackgroundVideoSource.IsVideoFile(path));

    public string GetDisplayName(string path) => Path.GetFileName(path);

    /// <summary>
    /// Copies the file into the backgrounds folder under its own name and returns the copy's path.
    /// A file that is not an existing image or video, or a failed copy, gives null.
    /// </summary>
    public async Task<string?> ImportBackgroundAsync(string sourceFile)
    {
        if (!IsValidCustomBackground(sourceFile))
        {
            _logger.LogWarning("Not a supported background file: {Path}", sourceFile);
            return null;
        }

        try
        {
            Directory.CreateDirectory(BackgroundsDir);
            var target = Path.Combine(BackgroundsDir, Path.GetFileName(sourceFile));
            await using (var source = File.OpenRead(sourceFile))
            await using (var copy = File.Create(target))
            {
                await source.CopyToAsync(copy);
            }
            return target;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import background {Path}", sourceFile);
            return null;
        }
    }

    /// <summary>
    /// Deletes every imported copy. A file still held open (the background being shown) stays and
    /// is tried again at the next clear.
    /// </summary>
    public void ClearCustomBackgrounds()
    {
        if (!Directory.Exists(BackgroundsDir)) return;

        foreach (var file in Directory.GetFiles(BackgroundsDir))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete background {Path}", file);
            }
        }
    }
}
