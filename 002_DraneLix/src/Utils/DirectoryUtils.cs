using System.IO;
using System.Text;
using FileSystemLinks;

namespace DraneLix.utils;

/// <summary>
/// Утилиты для работы с директориями/файловой системой (без UI и JSON-бизнес-логики).
/// Принцип: всё, что только про FS и путь — сюда, чтобы отдельные подпрограммы не размазывали копипасту.
/// </summary>
public static class DirectoryUtils
{
    /// <summary>
    /// Гарантирует, что директория существует. Создаёт (если нужно) и возвращает полный путь.
    /// </summary>
    public static string EnsureDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path is null or empty.", nameof(path));

        Directory.CreateDirectory(path);
        // CreateDirectory does nothing if the folder exists; relative paths resolve against the
        // current working directory.
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Очищает директорию: удаляет все файлы и поддиректории, но сохраняет саму директорию.
    /// </summary>
    public static string EnsureEmptyDirectory(string path)
    {
        path = EnsureDirectory(path);

        var directory = new DirectoryInfo(path);

        // A read-only or locked file makes Delete throw, leaving the directory partly cleared.
        foreach (var file in directory.GetFiles())
            file.Delete();

        foreach (var subDir in directory.GetDirectories())
            subDir.Delete(recursive: true);

        return path;
    }

    /// <summary>
    /// Делает строку безопасной для использования как имя директории (Windows + общие запрещённые символы).
    /// Полезно для installation.name, worldName и т.п. при композиции путей.
    /// </summary>
    /// <param name="name">Исходное имя.</param>
    /// <param name="replaceWith">Чем заменять запрещённые символы.</param>
    /// <param name="maxLength">Ограничение длины (после очистки). Null - без ограничения.</param>
    public static string SafeDirectoryName(string? name, char replaceWith = '_', int? maxLength = 120)
    {
        // Null, empty and whitespace-only names all map to "unnamed".
        if (string.IsNullOrWhiteSpace(name))
            return "unnamed";

        // System.IO.Path.GetInvalidFileNameChars включает запрещённые для имени файла/директории на текущей ОС.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
        
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            if (char.IsControl(ch) || invalid.Contains(ch))
                sb.Append(replaceWith);
            else
                sb.Append(ch);
        }

        // Example on Windows: "My:World. " becomes "My_World"; ':' is replaced, then the trailing
        // space and dot are trimmed.
        var result = sb.ToString().Trim();
        
        // Windows не любит завершение на пробел/точку.
        result = result.TrimEnd(' ', '.');
        if (string.IsNullOrWhiteSpace(result))
            result = "unnamed";

        // Trimming is repeated after the cut, because truncation can expose a trailing space or
        // dot.
        if (maxLength.HasValue && result.Length > maxLength.Value)
            result = result.Substring(0, maxLength.Value).TrimEnd(' ', '.');

        return result;
    }

    /// <summary>
    /// Объединяет части пути через Path.Combine, пропуская пустые куски.
    /// </summary>
    public static string Combine(params string[] parts)
    {
        if (parts is null)
            throw new ArgumentNullException(nameof(parts));

        // Example: Combine("a", "", "b") gives "a\b" on Windows. As with Path.Combine, a rooted
        // part discards the parts before it.
        var cleaned = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (cleaned.Length == 0)
            throw new ArgumentException("No non-empty path parts provided.", nameof(parts));

        return Path.Combine(cleaned);
    }

    public static bool IsPathOccupied(string path)
    {
        if (Directory.Exists(path))
            return true;
        
        return File.Exists(path);
    }
    
    /// <summary>
    /// Создаёт junction (точку соединения) между двумя путями. <br/>
    /// Если link path занят junction/symlink, он будет удалён; если обычной директорией или файлом — будет брошен IOException.
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="DirectoryNotFoundException"></exception>
    /// <exception cref="IOException"></exception>
    public static void EnsureJunction(string linkPath, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(linkPath))
            throw new ArgumentException("Link path is null or empty.", nameof(linkPath));
        if (string.IsNullOrWhiteSpace(targetPath))
            throw new ArgumentException("Target path is null or empty.", nameof(targetPath));

        // The target is checked before anything at linkPath is touched, so a missing target leaves
        // an existing link in place.
        if (!Directory.Exists(targetPath))
            throw new DirectoryNotFoundException("Target directory does not exist: " + targetPath);

        // Если что-то уже занимает linkPath - нужно удалить его перед созданием junction.
        if (Directory.Exists(linkPath) || File.Exists(linkPath))
        {
            // Проверяем, является ли linkPath уже junction/symbolic link.
            var attrs = File.GetAttributes(linkPath);
            var isReparse = (attrs & FileAttributes.ReparsePoint) != 0;
            
            // A non-recursive delete of a reparse point removes only the link, not the target's
            // contents.
            if (isReparse)
            {
                // Для Windows это обычно junction/symlink, для Linux - symlink. 
                Directory.Delete(linkPath);
            }
            else
            {
                // Real directories and files are never removed here, so existing data at linkPath
                // is kept.
                throw new IOException("Path already exists and is not a junction/symlink: " + linkPath);
            }
        }

        var parentDir = Path.GetDirectoryName(linkPath);
        // The parent is created after the old entry is cleared; the junction can only be created
        // inside an existing folder.
        if (!string.IsNullOrWhiteSpace(parentDir))
            Directory.CreateDirectory(parentDir);

        FileSystemLink.CreateJunction(linkPath, targetPath);
    }

    /// <summary>
    /// Returns false both when the folder is missing and on any failure, so callers cannot tell
    /// these apart.
    /// </summary>
    public static bool TryDeleteDirectory(string path, bool recursive = true)
    {
        try
        {
            if (!Directory.Exists(path))
                return false;

            Directory.Delete(path, recursive: recursive);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
