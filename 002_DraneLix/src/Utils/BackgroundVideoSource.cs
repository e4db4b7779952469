using System;
using System.IO;

namespace DraneLix.Utils;

/// <summary>
/// Определяет поддерживаемые форматы фона в Assets:
/// - Fon.mp4 - видео по умолчанию
/// - Fon.pc.mp4 - приоритетная версия видео
/// - Fon.png - статическое изображение
/// </summary>
public static class BackgroundVideoSource
{
    /// <summary>
    /// All three names are looked up in the Assets folder under the application's base directory.
    /// </summary>
    public const string DefaultFileName = "Fon.mp4";
    public const string PcRangeFileName = "Fon.pc.mp4";
    public const string DefaultImageFileName = "Fon.png";
    
    // Типы фона
    public const string ModeDefaultVideo = "DefaultVideo";
    /// <summary>
    /// Mode strings are matched exactly and case-sensitively; any other value, including null,
    /// takes the default video branch.
    /// </summary>
    public const string ModeDefaultImage = "DefaultImage";
    public const string ModeCustom = "Custom";

    /// <summary>
    /// Возвращает URI фона с приоритетом Fon.pc.mp4, затем Fon.mp4.
    /// Без проверки FPS — определяется только наличием файлов.
    /// </summary>
    public static Uri? GetPreferredUri()
    {
        // Looks in the Assets folder under the application's base directory.
        return GetPreferredUri(AppDomain.CurrentDomain.BaseDirectory);
    }

    /// <summary>
    /// Возвращает URI фона для указанной базовой директории.
    /// </summary>
    public static Uri? GetPreferredUri(string baseDirectory)
    {
        // A blank directory yields null instead of a lookup relative to the current directory.
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return null;
        }

        var assetsPath = Path.Combine(baseDirectory, "Assets");
        
        // Приоритет 1: Fon.pc.mp4
        var pcRangePath = Path.Combine(assetsPath, PcRangeFileName);
        if (File.Exists(pcRangePath))
        {
            return new Uri(pcRangePath, UriKind.Absolute);
        }
        
        // Приоритет 2: Fon.mp4
        var defaultPath = Path.Combine(assetsPath, DefaultFileName);
        if (File.Exists(defaultPath))
        {
            return new Uri(defaultPath, UriKind.Absolute);
        }
        
        return null;
    }

    /// <summary>
    /// Определяет фон с учётом типа.
    /// </summary>
    public static (Uri? uri, bool isVideo, bool isCustom) ResolveBackground(string? backgroundMode, string? customBackgroundPath)
    {
        var mode = backgroundMode ?? ModeDefaultVideo;
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var assetsPath = Path.Combine(baseDir, "Assets");

        switch (mode)
        {
            case ModeDefaultImage:
                // Только статическое изображение
                var imagePath = Path.Combine(assetsPath, DefaultImageFileName);
                if (File.Exists(imagePath))
                {
                    return (new Uri(imagePath, UriKind.Absolute), false, false);
                }
                break;

            case ModeCustom:
                // Пользовательский файл
                if (!string.IsNullOrWhiteSpace(customBackgroundPath))
                {
                    var customResult = TryResolveCustomBackground(customBackgroundPath);
                    if (customResult.uri != null)
                    {
                        return customResult;
                    }
                }
                break;

            case ModeDefaultVideo:
            default:
                // Fon.pc.mp4 с fallback на Fon.mp4
                var defaultVideo = GetPreferredUri(baseDir);
                if (defaultVideo != null)
                {
                    return (defaultVideo, true, false);
                }
                break;
        }

        // Fallback: всегда показываем фон, если хоть что-то доступно
        // 1. Сначала пробуем видео
        var fallbackVideo = GetPreferredUri(baseDir);
        if (fallbackVideo != null)
        {
            return (fallbackVideo, true, false);
        }

        // 2. Затем статическое изображение
        var fallbackImage = Path.Combine(assetsPath, DefaultImageFileName);
        if (File.Exists(fallbackImage))
        {
            return (new Uri(fallbackImage, UriKind.Absolute), false, false);
        }
        
        return (null, false, false);
    }

    /// <summary>
    /// Перегрузка для обратной совместимости со старым кодом.
    /// </summary>
    public static (Uri? uri, bool isVideo, bool isCustom) ResolveBackground(string? customBackgroundPath)
    {
        // A non-blank path selects Custom mode; otherwise the default video is used.
        if (!string.IsNullOrWhiteSpace(customBackgroundPath))
        {
            // Если пришёл путь, определяем как Custom
            return ResolveBackground(ModeCustom, customBackgroundPath);
        }
        return ResolveBackground(ModeDefaultVideo, null);
    }

    /// <summary>
    /// For "D:\bg\intro.mkv" the sibling "D:\bg\intro.pc.mp4" is tried first and is used even if
    /// intro.mkv itself is missing.
    /// </summary>
    private static (Uri? uri, bool isVideo, bool isCustom) TryResolveCustomBackground(string customPath)
    {
        // Для видео проверяем дополнительный файл .pc.mp4
        if (IsVideoFile(customPath))
        {
            var pcRangePath = GetPcRangePath(customPath);
            if (File.Exists(pcRangePath))
            {
                return (new Uri(pcRangePath, UriKind.Absolute), true, true);
            }
        }

        // Для изображений или видео без PC Range версии - используем оригинал
        if (File.Exists(customPath))
        {
            // Any existing file is accepted; only the extension decides isVideo, so an unknown
            // extension is treated as an image.
            var isVideo = IsVideoFile(customPath);
            return (new Uri(customPath, UriKind.Absolute), isVideo, true);
        }
        
        return (null, false, false);
    }

    public static bool IsVideoFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Extensions are compared in lowercase, so ".MP4" matches; a path with no extension gives
        // "" and is not a video.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Array.Exists(VideoExtensions, e => e == ext);
    }

    public static bool IsImageFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Array.Exists(ImageExtensions, e => e == ext);
    }

    private static string GetPcRangePath(string sourcePath)
    {
        // A root or bare file name has no usable directory, which gives a bare file name.
        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var nameWithoutExt = Path.GetFileNameWithoutExtension(sourcePath);
        return Path.Combine(directory, nameWithoutExt + ".pc.mp4");
    }

    /// <summary>
    /// Entries must stay lowercase because extensions are lowered before comparison.
    /// </summary>
    private static readonly string[] VideoExtensions = { ".mp4", ".webm", ".avi", ".mov", ".mkv", ".wmv" };
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };
}
