/*
 * Resolves the per-user application data folder and the launcher database path inside it, creating
 * the folder on every lookup.
 */
using System;
using System.IO;

namespace DraneLix.Services;

// Central place for application data paths (APPDATA/DraneLix)
public static class AppPaths
{
    public static string GetDataDir()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "DraneLix");
        // Does nothing if the folder already exists, so callers always receive an existing
        // directory.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetDbPath()
    {
        return Path.Combine(GetDataDir(), "launcher.db");
    }
}
