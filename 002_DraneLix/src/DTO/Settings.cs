using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.DTO;

/// <summary>
/// The launcher settings. SettingsService stores each property as a string under its own name.
/// Language and the four launch options the top bar toggles in place raise PropertyChanged; the
/// initialisers are the defaults.
/// </summary>
public partial class Settings : ObservableObject
{
	public string GameClientPath { get; set; } = string.Empty;
	[ObservableProperty]
	private bool _noSplash = true;
	[ObservableProperty]
	private bool _noBenchmark = true;
	public bool NoPause { get; set; }
	[ObservableProperty]
	private bool _windowMode;
	public bool ScriptDebug { get; set; }
	public string AdditionalParameters { get; set; } = string.Empty;
	public ObservableCollection<string> AdditionalMods { get; set; } = new();

	/// <summary>
	/// Paths of AdditionalMods folders that are not loaded with the game.
	/// </summary>
	public List<string> DisabledLocalMods { get; set; } = new();

	public string Nickname { get; set; } = string.Empty;
	[ObservableProperty]
	private bool _disableBattlEye;
	public bool RunAsAdmin { get; set; }
	public bool DiscordWidget { get; set; } = true;

	[ObservableProperty]
	private string _language = "en-US";

	public bool MinimizeLauncherToTray { get; set; }
	public bool UseSteamClientInsteadWebBrowser { get; set; }
	public bool DisableUiHardwareAcceleration { get; set; }
	public bool UseOldSystemDialog { get; set; }
	public bool WindowDragFromAnywhere { get; set; } = true;

	/// <summary>
	/// "Do nothing", "Close launcher" or "Minimize to tray".
	/// </summary>
	public string ActionAfterGameStart { get; set; } = "Do nothing";

	public int QueryThreads { get; set; } = 3;

	/// <summary>
	/// "DefaultVideo", "DefaultImage" or "Custom".
	/// </summary>
	public string BackgroundMode { get; set; } = "DefaultVideo";

	public string CustomBackgroundPath { get; set; } = string.Empty;
	public bool WindowIsMaximized { get; set; }
	public bool ClearLogsOnLaunch { get; set; }

	public static Settings Defaults() => new();
}
