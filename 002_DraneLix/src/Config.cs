namespace DraneLix;

using System;
using System.IO;

/// <summary>
/// Configuration settings for the launcher application.
/// </summary>
public class Config
{
    /// <summary>
    /// Nickname for the current session.
    /// </summary>
    public string? Nickname { get; set; }

    /// <summary>
    /// Directory for application data.
    /// </summary>
    public string DataDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraneLix");

    /// <summary>
    /// Path for log files. Default: logs/app_yyyy-MM-dd.log inside DataDirectory.
    /// </summary>
    public string LogFilePath { get; set; } = Path.Combine(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraneLix", "logs"),
        $"app_{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>
    /// Base API URL.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://api.launcher-service.example";

    /// <summary>
    /// Maximum log file size in MB before rotation.
    /// </summary>
    public int MaxLogFileSizeMb { get; set; } = 10;

    /// <summary>
    /// Maximum number of log files to keep.
    /// </summary>
    public int MaxLogFiles { get; set; } = 7;

    /// <summary>
    /// Steam AppID of DayZ (221100).
    /// </summary>
    public uint DayzAppId { get; set; } = 221100;

    /// <summary>
    /// Steam AppID used for probing Steam.
    /// </summary>
    public uint SteamProbeAppId { get; set; } = 480;

    /// <summary>
    /// Default interface language.
    /// </summary>
    public string Language { get; set; } = "en-US";
}
