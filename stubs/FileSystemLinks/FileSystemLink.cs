// Stand-in for the FileSystemLinks library (not served by any package registry here): the one call
// the launcher makes, done with a directory symbolic link, which works on Windows and Linux alike.
namespace FileSystemLinks;

public static class FileSystemLink
{
    /// <summary>
    /// Makes <paramref name="linkPath"/> a link to the directory <paramref name="targetPath"/>.
    /// </summary>
    public static void CreateJunction(string linkPath, string targetPath)
    {
        Directory.CreateSymbolicLink(linkPath, targetPath);
    }
}
