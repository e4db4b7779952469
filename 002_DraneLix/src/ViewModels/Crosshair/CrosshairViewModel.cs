/*
 * Holds every crosshair setting as an observable property, mirrors edits to a screen overlay, and
 * saves them through the settings service. A property change runs its generated hook, which
 * refreshes the preview, pushes a fresh CrosshairConfig to the overlay when enabled, and restarts
 * a 500 ms timer so a burst of edits ends in one save. Whole configs from presets, imports, share
 * codes or disk go through ApplyConfigToVm, which silences those hooks and leaves the caller to
 * push and save once. LoadAsync restores saved settings and custom presets, and a hotkey plus a
 * messenger permission flag switch the overlay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Managers.Crosshair;
using DraneLix.Messages;
using DraneLix.Services.Crosshair;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DraneLix.ViewModels.Crosshair;

public partial class CrosshairViewModel : ObservableObject
{
    private readonly ILogger<CrosshairViewModel> _logger;
    private readonly IMessenger _messenger;
    private readonly ICrosshairHotkeyManager _hotkeyManager;
    private readonly ICrosshairOverlayService _overlayService;
    private readonly CrosshairSettingsService _settingsService;
    /// <summary>
    /// Debounce timer for saving: DebounceSave restarts it on each change, and its tick stops it so
    /// the save fires once per burst. DispatcherTimer ticks on the UI thread, so BuildConfig reads
    /// the properties there.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveTimer;
    /// <summary>
    /// Clears the share-code feedback text two seconds after the last copy or paste; both commands
    /// restart it rather than stack ticks.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _shareCodeTimer;

    /// <summary>
    /// While true, the property hooks skip preview, overlay, save and hotkey work; only
    /// ApplyConfigToVm sets it, and its finally block always resets it.
    /// </summary>
    private bool _suppressUpdate;
    /// <summary>
    /// Makes LoadAsync run once; it is set before the first await, so a second call made while
    /// loading returns at once instead of adding the custom presets twice.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Changed only by CrosshairAllowed; while false the hotkey callback does nothing, and a false
    /// message also turns the overlay off.
    /// </summary>
    [ObservableProperty] private bool _isAllowed;
    [ObservableProperty] private bool _isEnabled;
    
    // Simple crosshair properties
    [ObservableProperty] private bool _showCross = true;
    [ObservableProperty] private double _lineLength = 8;
    [ObservableProperty] private double _lineWidth = 2;
    [ObservableProperty] private double _lineGap = 4;
    [ObservableProperty] private double _lineOpacity = 1.0;
    [ObservableProperty] private string _lineColor = "#5BCC57";
    [ObservableProperty] private bool _tShape;

    // Center dot
    [ObservableProperty] private bool _showCenterDot = true;
    [ObservableProperty] private double _centerDotSize = 3;
    [ObservableProperty] private double _centerDotOpacity = 1.0;
    [ObservableProperty] private string _centerDotColor = "#5BCC57";
    [ObservableProperty] private string _centerDotShape = "Circle";

    // Outline
    [ObservableProperty] private bool _showOutline = true;
    [ObservableProperty] private double _outlineThickness = 1;
    [ObservableProperty] private double _outlineOpacity = 0.6;
    [ObservableProperty] private string _outlineColor = "#000000";

    // Circle
    [ObservableProperty] private bool _showCircle;
    [ObservableProperty] private double _circleRadius = 15;
    [ObservableProperty] private double _circleThickness = 1.5;
    [ObservableProperty] private double _circleOpacity = 1.0;
    [ObservableProperty] private string _circleColor = "#5BCC57";

    // Per-arm colors
    [ObservableProperty] private bool _usePerArmColors;
    [ObservableProperty] private string _topColor = "#5BCC57";
    [ObservableProperty] private string _bottomColor = "#5BCC57";
    [ObservableProperty] private string _leftColor = "#5BCC57";
    [ObservableProperty] private string _rightColor = "#5BCC57";

    // Glow
    [ObservableProperty] private bool _showGlow;
    [ObservableProperty] private double _glowRadius = 3;
    [ObservableProperty] private double _glowOpacity = 0.4;
    [ObservableProperty] private string _glowColor = "#5BCC57";

    // Custom image overlay
    [ObservableProperty] private bool _useCustomImage;
    [ObservableProperty] private string _customImagePath = "";
    [ObservableProperty] private double _customImageScale = 1.0;
    [ObservableProperty] private double _customImageOpacity = 1.0;

    // Modern crosshair properties
    [ObservableProperty] private bool _showOuterLines;
    [ObservableProperty] private double _outerLineLength = 4;
    [ObservableProperty] private double _outerLineWidth = 2;
    [ObservableProperty] private double _outerLineGap = 16;
    [ObservableProperty] private double _outerLineOpacity = 1.0;
    [ObservableProperty] private string _outerLineColor = "#5BCC57";

    [ObservableProperty] private bool _dashedLines;
    [ObservableProperty] private double _dashLength = 4;
    [ObservableProperty] private double _dashGap = 3;

    [ObservableProperty] private bool _roundedLineEnds;

    [ObservableProperty] private bool _showInnerCircle;
    [ObservableProperty] private double _innerCircleRadius = 6;
    [ObservableProperty] private double _innerCircleThickness = 1;
    [ObservableProperty] private double _innerCircleOpacity = 1.0;
    [ObservableProperty] private string _innerCircleColor = "#5BCC57";

    [ObservableProperty] private bool _circleDashed;

    [ObservableProperty] private bool _antiAliasing = true;

    // Position
    [ObservableProperty] private double _offsetX;
    [ObservableProperty] private double _offsetY;
    /// <summary>
    /// Written to the config as TargetMonitor; its hook pushes and saves but does not invalidate
    /// the preview.
    /// </summary>
    [ObservableProperty] private int _selectedMonitorIndex;

    // Hotkey
    [ObservableProperty] private string _toggleHotkey = "F9";
    /// <summary>
    /// Never saved; StartHotkeyCapture sets it and ApplyCapturedKey or CancelHotkeyCapture clear
    /// it.
    /// </summary>
    [ObservableProperty] private bool _isCapturingHotkey;

    // Scale
    [ObservableProperty] private double _scale = 1.0;

    // Rotation
    [ObservableProperty] private double _rotation;

    // Presets
    [ObservableProperty] private CrosshairPreset? _selectedPreset;

    // Preview background
    [ObservableProperty] private int _previewBackgroundIndex;

    // Share code feedback
    [ObservableProperty] private string _shareCodeText = "";

    /// <summary>Available monitors for the crosshair overlay.</summary>
    public ObservableCollection<MonitorInfo> Monitors { get; } = [];

    public CrosshairViewModel(
        ICrosshairOverlayService overlayService,
        CrosshairSettingsService settingsService,
        ILogger<CrosshairViewModel> logger,
        IMessenger messenger,
        ICrosshairHotkeyManager hotkeyManager)
    {
        _overlayService = overlayService;
        _settingsService = settingsService;
        _logger = logger;
        _messenger = messenger;
        _hotkeyManager = hotkeyManager;

        // A 500 ms window: edits at 0, 200 and 400 ms restart the timer each time, so a single
        // save runs near 900 ms.
        _saveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            // The save task is started and not awaited; the tick handler returns at once.
            _ = SaveAsync();
        };

        _shareCodeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _shareCodeTimer.Tick += (_, _) =>
        {
            _shareCodeTimer.Stop();
            ShareCodeText = "";
        };

        // The messenger passes this instance back as the recipient argument, which
        // CrosshairAllowed ignores.
        _messenger.Register<AllowCrosshairMessage>(this, CrosshairAllowed);

        // Populate built-in presets
        Presets = new ObservableCollection<CrosshairPreset>(
            CrosshairPresetProvider.GetBuiltInPresets());

        // The monitor list is filled once, from the overlay service, when the view model is built.
        RefreshMonitors();
    }

    private void CrosshairAllowed(object recipient, AllowCrosshairMessage message)
    {
        // Turning IsEnabled off when permission is withdrawn runs OnIsEnabledChanged, which hides
        // the overlay and schedules a save.
        IsAllowed = message.IsAllowed;
        if (!IsAllowed)
        {
            IsEnabled = false;
        }
    }

    /// <summary>
    /// Built-in presets are added by the constructor; LoadAsync appends the saved custom ones after
    /// them.
    /// </summary>
    public ObservableCollection<CrosshairPreset> Presets { get; }

    /// <summary>
    /// Values offered for CenterDotShape; the default "Circle" is the first entry.
    /// </summary>
    public static IReadOnlyList<string> AvailableDotShapes { get; } =
    [
        "Circle", "Square", "Diamond", "Triangle", "Star", "Plus", "Cross", "Ring", "Hexagon"
    ];

    /// <summary>
    /// Choices for PreviewBackgroundIndex, picked by position: index 2 is Forest.
    /// </summary>
    public static IReadOnlyList<PreviewBgOption> PreviewBackgrounds { get; } =
    [
        new("Dark", "#0D0D0D"),
        new("Light", "#C8C8C8"),
        new("Forest", "#2A3A1E"),
        new("Urban", "#5A5A5A"),
    ];

    /// <summary>Fired when a preview-relevant property changes.</summary>
    public event Action? PreviewInvalidated;

    /// <summary>Load saved settings and start overlay.</summary>
    public async Task LoadAsync()
    {
        if (_loaded) return;
        _loaded = true;

        // ApplyConfigToVm also registers the saved toggle hotkey, so the key works before
        // IsEnabled is set.
        var config = await _settingsService.LoadAsync();
        ApplyConfigToVm(config);

        // ApplyConfigToVm keeps the on/off state, so the saved one is set here; its hook shows the
        // overlay when it was saved enabled.
        IsEnabled = config.IsEnabled;

        // Load custom presets
        var customPresets = await _settingsService.LoadCustomPresetsAsync();
        // Loaded presets are forced to non-built-in so DeletePreset accepts them and
        // PersistCustomPresets writes them back.
        foreach (var p in customPresets)
        {
            p.IsBuiltIn = false;
            Presets.Add(p);
        }
    }

    #region Commands

    [RelayCommand]
    private void ApplyPreset(CrosshairPreset? preset)
    {
        // A null preset or one without a Config is ignored and the selection stays as it was.
        if (preset?.Config == null) return;
        SelectedPreset = preset;
        // The selection is set before the values are applied; the on/off state is kept, so the
        // overlay only refreshes if it is already on.
        ApplyConfigToVm(preset.Config);
        PushOverlayUpdate();
        DebounceSave();
    }

    [RelayCommand]
    private void ResetToDefault()
    {
        // A fresh CrosshairConfig supplies the defaults; IsEnabled stays as the user has it
        // because ApplyConfigToVm keeps it.
        ApplyConfigToVm(new CrosshairConfig());
        PushOverlayUpdate();
        DebounceSave();
    }

    [RelayCommand]
    private async Task ExportConfig()
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Crosshair Config|*.json",
            FileName = "crosshair-config.json",
            DefaultExt = ".json",
        };
        // Cancelling the dialog returns before any config is built or written.
        if (dlg.ShowDialog() != true) return;

        var config = BuildConfig();
        await _settingsService.ExportAsync(config, dlg.FileName);
        _logger.LogInformation("Crosshair config exported to {Path}", dlg.FileName);
    }

    [RelayCommand]
    private async Task ImportConfig()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Crosshair Config|*.json",
            DefaultExt = ".json",
        };
        if (dlg.ShowDialog() != true) return;

        // A null result leaves every setting unchanged and nothing is logged.
        var config = await _settingsService.ImportAsync(dlg.FileName);
        if (config != null)
        {
            ApplyConfigToVm(config);
            PushOverlayUpdate();
            DebounceSave();
            _logger.LogInformation("Crosshair config imported from {Path}", dlg.FileName);
        }
    }

    [RelayCommand]
    private void CopyShareCode()
    {
        try
        {
            // Any exception from building the code or from the clipboard is logged below and no
            // feedback text is shown.
            var code = _settingsService.GenerateShareCode(BuildConfig());
            Clipboard.SetText(code);
            ShareCodeText = "Copied!";
            _shareCodeTimer.Stop();
            // Stop then Start restarts the two-second countdown, so "Copied!" stays two seconds
            // after the latest click.
            _shareCodeTimer.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy share code");
        }
    }

    [RelayCommand]
    private void PasteShareCode()
    {
        try
        {
            var code = Clipboard.GetText();
            // An empty or whitespace-only clipboard returns quietly, with no feedback text and no
            // timer restart.
            if (string.IsNullOrWhiteSpace(code)) return;

            // A null result means the text could not be read as a config; it shows "Invalid code"
            // and changes no setting.
            var config = _settingsService.ParseShareCode(code);
            if (config != null)
            {
                ApplyConfigToVm(config);
                PushOverlayUpdate();
                DebounceSave();
                ShareCodeText = "Applied!";
            }
            else
            {
                ShareCodeText = "Invalid code";
            }
            _shareCodeTimer.Stop();
            _shareCodeTimer.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to paste share code");
        }
    }

    [RelayCommand]
    private async Task SavePreset()
    {
        // Numbered from the count of custom presets: with two present the new one is "Custom 3".
        // After deleting "Custom 1" from "Custom 1" and "Custom 2", the next name is "Custom 2"
        // again.
        var name = $"Custom {Presets.Count(p => !p.IsBuiltIn) + 1}";
        var preset = new CrosshairPreset
        {
            Name = name,
            Description = "User preset",
            Category = "Custom",
            IsBuiltIn = false,
            Config = BuildConfig().Clone(),
        };
        Presets.Add(preset);
        SelectedPreset = preset;
        // Writes the whole custom list, not just the new entry.
        await PersistCustomPresets();

        _logger.LogInformation("Saved custom preset: {Name}", name);
    }

    [RelayCommand]
    private async Task DeletePreset(CrosshairPreset? preset)
    {
        // Built-in presets and null are ignored, so only user presets can be removed.
        if (preset == null || preset.IsBuiltIn) return;
        Presets.Remove(preset);
        // The selection is cleared when the removed preset was selected, so it never points at a
        // preset missing from the list.
        if (SelectedPreset == preset) SelectedPreset = null;
        await PersistCustomPresets();

        _logger.LogInformation("Deleted custom preset: {Name}", preset.Name);
    }

    [RelayCommand]
    private void SelectCustomImage()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|All Files|*.*",
            DefaultExt = ".png",
        };
        if (dlg.ShowDialog() != true) return;
        // Each of these two assignments runs OnAnyPropertyChanged, so the overlay is pushed twice
        // and the save timer restarted twice.
        CustomImagePath = dlg.FileName;
        UseCustomImage = true;
        // CustomImageFileName is computed from CustomImagePath and has no generated notification,
        // so it is raised by hand.
        OnPropertyChanged(nameof(CustomImageFileName));
    }

    [RelayCommand]
    private void SnapToCenter()
    {
        // Each assignment runs its own hook; a change here pushes the overlay and restarts the
        // save timer, while a value that is already 0 raises nothing.
        OffsetX = 0;
        OffsetY = 0;
        Rotation = 0;
    }

    [RelayCommand]
    private void StartHotkeyCapture()
    {
        IsCapturingHotkey = true;
    }

    /// <summary>Applies a captured key as the toggle hotkey.</summary>
    public void ApplyCapturedKey(string keyName)
    {
        // Setting the key runs OnToggleHotkeyChanged, which registers it with the hotkey manager
        // and schedules a save.
        ToggleHotkey = keyName;
        IsCapturingHotkey = false;
    }

    /// <summary>Cancels hotkey capture mode.</summary>
    public void CancelHotkeyCapture()
    {
        IsCapturingHotkey = false;
    }

    [RelayCommand]
    private void SetPreviewBg(string indexStr)
    {
        // Text that is not an integer leaves the index unchanged; "1" selects Light. The index is
        // not saved and only invalidates the preview.
        if (int.TryParse(indexStr, out var idx))
        {
            PreviewBackgroundIndex = idx;
        }
    }

    [RelayCommand]
    private void ClearCustomImage()
    {
        // The flag is cleared before the path, and each set pushes the overlay and restarts the
        // save timer.
        UseCustomImage = false;
        CustomImagePath = "";
        OnPropertyChanged(nameof(CustomImageFileName));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Only the name part of the path is shown: C:\crosshairs\dot.png gives dot.png; an empty path
    /// gives an empty string.
    /// </summary>
    public string CustomImageFileName => !string.IsNullOrEmpty(CustomImagePath)
        ? System.IO.Path.GetFileName(CustomImagePath) : "";

    /// <summary>
    /// Mouse button names get friendly labels, "MouseX2" shows as "Mouse 5"; any other key name,
    /// such as "F9", is shown unchanged.
    /// </summary>
    public string ToggleHotkeyDisplay => ToggleHotkey switch
    {
        "MouseMiddle" => "Middle Mouse",
        "MouseX1" => "Mouse 4",
        "MouseX2" => "Mouse 5",
        _ => ToggleHotkey,
    };

    /// <summary>Builds current config from VM properties.</summary>
    public CrosshairConfig BuildConfig() => new()
    {
        IsEnabled = IsEnabled,
        ShowCross = ShowCross,
        LineLength = LineLength,
        LineWidth = LineWidth,
        LineGap = LineGap,
        LineOpacity = LineOpacity,
        LineColor = LineColor,
        TShape = TShape,
        ShowCenterDot = ShowCenterDot,
        CenterDotSize = CenterDotSize,
        CenterDotOpacity = CenterDotOpacity,
        CenterDotColor = CenterDotColor,
        CenterDotShape = CenterDotShape,
        ShowOutline = ShowOutline,
        OutlineThickness = OutlineThickness,
        OutlineOpacity = OutlineOpacity,
        OutlineColor = OutlineColor,
        ShowCircle = ShowCircle,
        CircleRadius = CircleRadius,
        CircleThickness = CircleThickness,
        CircleOpacity = CircleOpacity,
        CircleColor = CircleColor,
        UsePerArmColors = UsePerArmColors,
        TopColor = TopColor,
        BottomColor = BottomColor,
        LeftColor = LeftColor,
        RightColor = RightColor,
        ShowGlow = ShowGlow,
        GlowRadius = GlowRadius,
        GlowOpacity = GlowOpacity,
        GlowColor = GlowColor,
        UseCustomImage = UseCustomImage,
        CustomImagePath = CustomImagePath,
        CustomImageScale = CustomImageScale,
        CustomImageOpacity = CustomImageOpacity,
        ShowOuterLines = ShowOuterLines,
        OuterLineLength = OuterLineLength,
        OuterLineWidth = OuterLineWidth,
        OuterLineGap = OuterLineGap,
        OuterLineOpacity = OuterLineOpacity,
        OuterLineColor = OuterLineColor,
        DashedLines = DashedLines,
        DashLength = DashLength,
        DashGap = DashGap,
        RoundedLineEnds = RoundedLineEnds,
        ShowInnerCircle = ShowInnerCircle,
        InnerCircleRadius = InnerCircleRadius,
        InnerCircleThickness = InnerCircleThickness,
        InnerCircleOpacity = InnerCircleOpacity,
        InnerCircleColor = InnerCircleColor,
        CircleDashed = CircleDashed,
        AntiAliasing = AntiAliasing,
        OffsetX = OffsetX,
        OffsetY = OffsetY,
        TargetMonitor = SelectedMonitorIndex,
        ToggleHotkey = ToggleHotkey,
        Scale = Scale,
        Rotation = Rotation,
    };

    /// <summary>
    /// Copies a config into the properties with the hooks silenced, so about sixty assignments
    /// cause no overlay push or save. It then raises one preview invalidation and registers the
    /// hotkey; callers push and save afterwards.
    /// </summary>
    private void ApplyConfigToVm(CrosshairConfig cfg)
    {
        _suppressUpdate = true;
        try
        {
            // IsEnabled is not taken from the config: the on/off state the user has is kept. With
            // the flag set, OnToggleHotkeyChanged does not register the new key; that is done
            // once below.
            ShowCross = cfg.ShowCross;
            LineLength = cfg.LineLength;
            LineWidth = cfg.LineWidth;
            LineGap = cfg.LineGap;
            LineOpacity = cfg.LineOpacity;
            LineColor = cfg.LineColor;
            TShape = cfg.TShape;
            ShowCenterDot = cfg.ShowCenterDot;
            CenterDotSize = cfg.CenterDotSize;
            CenterDotOpacity = cfg.CenterDotOpacity;
            CenterDotColor = cfg.CenterDotColor;
            CenterDotShape = cfg.CenterDotShape;
            ShowOutline = cfg.ShowOutline;
            OutlineThickness = cfg.OutlineThickness;
            OutlineOpacity = cfg.OutlineOpacity;
            OutlineColor = cfg.OutlineColor;
            ShowCircle = cfg.ShowCircle;
            CircleRadius = cfg.CircleRadius;
            CircleThickness = cfg.CircleThickness;
            CircleOpacity = cfg.CircleOpacity;
            CircleColor = cfg.CircleColor;
            UsePerArmColors = cfg.UsePerArmColors;
            TopColor = cfg.TopColor;
            BottomColor = cfg.BottomColor;
            LeftColor = cfg.LeftColor;
            RightColor = cfg.RightColor;
            ShowGlow = cfg.ShowGlow;
            GlowRadius = cfg.GlowRadius;
            GlowOpacity = cfg.GlowOpacity;
            GlowColor = cfg.GlowColor;
            UseCustomImage = cfg.UseCustomImage;
            CustomImagePath = cfg.CustomImagePath;
            CustomImageScale = cfg.CustomImageScale;
            CustomImageOpacity = cfg.CustomImageOpacity;
            ShowOuterLines = cfg.ShowOuterLines;
            OuterLineLength = cfg.OuterLineLength;
            OuterLineWidth = cfg.OuterLineWidth;
            OuterLineGap = cfg.OuterLineGap;
            OuterLineOpacity = cfg.OuterLineOpacity;
            OuterLineColor = cfg.OuterLineColor;
            DashedLines = cfg.DashedLines;
            DashLength = cfg.DashLength;
            DashGap = cfg.DashGap;
            RoundedLineEnds = cfg.RoundedLineEnds;
            ShowInnerCircle = cfg.ShowInnerCircle;
            InnerCircleRadius = cfg.InnerCircleRadius;
            InnerCircleThickness = cfg.InnerCircleThickness;
            InnerCircleOpacity = cfg.InnerCircleOpacity;
            InnerCircleColor = cfg.InnerCircleColor;
            CircleDashed = cfg.CircleDashed;
            AntiAliasing = cfg.AntiAliasing;
            OffsetX = cfg.OffsetX;
            OffsetY = cfg.OffsetY;
            SelectedMonitorIndex = cfg.TargetMonitor;
            ToggleHotkey = cfg.ToggleHotkey;
            Scale = cfg.Scale;
            Rotation = cfg.Rotation;
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave every hook silenced.
            _suppressUpdate = false;
        }

        // Raised here because the suppressed path hooks do not notify the computed file name.
        OnPropertyChanged(nameof(CustomImageFileName));
        PreviewInvalidated?.Invoke();
        // The key that is shown is the key that is hooked.
        RegisterCurrentHotkey();
    }

    private void PushOverlayUpdate()
    {
        // When the overlay is off nothing is sent; turning it on later shows it with BuildConfig
        // taken at that time.
        if (!IsEnabled) return;
        var config = BuildConfig();
        // An overlay that is already showing is updated in place; otherwise Show opens it with the
        // current config.
        if (_overlayService.IsActive)
        {
            _overlayService.UpdateCrosshair(config);
        }
        else
        {
            _overlayService.Show(config);
        }
    }

    private void RegisterCurrentHotkey()
    {
        // Called each time the key changes; the callback toggles the on/off state and saves.
        _hotkeyManager.RegisterHotkey(ToggleHotkey, () =>
        {
            // Without permission the key press is ignored.
            if (!IsAllowed) return;

            // Dispatcher.Invoke runs the toggle on the application's UI thread, where the
            // properties, overlay calls and save timer are used.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Setting IsEnabled here also runs OnIsEnabledChanged, which shows or hides the
                // overlay and schedules a save.
                IsEnabled = !IsEnabled;
                if (IsEnabled)
                {
                    _overlayService.Show(BuildConfig());
                }
                else
                {
                    _overlayService.Hide();
                }
                DebounceSave();
            });
        });
    }

    private void RefreshMonitors()
    {
        // The list is emptied before refilling, so the entries match what GetMonitors returns at
        // that moment.
        Monitors.Clear();
        foreach (var m in _overlayService.GetMonitors())
        {
            Monitors.Add(m);
        }
    }

    private void DebounceSave()
    {
        // Stop before Start restarts the 500 ms interval, so only the last change in a burst leads
        // to a save.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private async Task SaveAsync()
    {
        // Saves a fresh snapshot taken when the timer fires, so later edits in the burst are
        // included.
        await _settingsService.SaveAsync(BuildConfig());
    }

    private async Task PersistCustomPresets()
    {
        // Built-in presets are filtered out; the service is given the full current list of custom
        // ones each time.
        var customs = Presets.Where(p => !p.IsBuiltIn).ToList();
        await _settingsService.SaveCustomPresetsAsync(customs);
    }

    /// <summary>
    /// Shared body of most property hooks: redraw the preview, refresh the overlay when enabled,
    /// then schedule a save.
    /// </summary>
    private void OnAnyPropertyChanged()
    {
        if (_suppressUpdate) return;
        PreviewInvalidated?.Invoke();
        PushOverlayUpdate();
        DebounceSave();
    }

    #endregion

    #region Property change hooks

    partial void OnIsEnabledChanged(bool value)
    {
        // Silenced during ApplyConfigToVm, though that method does not set IsEnabled; LoadAsync
        // sets it afterwards so this hook runs.
        if (_suppressUpdate) return;
        if (value)
        {
            // Shown with the full current config; this hook does not check IsAllowed.
            _overlayService.Show(BuildConfig());
        }
        else
        {
            _overlayService.Hide();
        }
        DebounceSave();
    }

    // Simple crosshair
    partial void OnShowCrossChanged(bool value) => OnAnyPropertyChanged();
    partial void OnLineLengthChanged(double value) => OnAnyPropertyChanged();
    partial void OnLineWidthChanged(double value) => OnAnyPropertyChanged();
    partial void OnLineGapChanged(double value) => OnAnyPropertyChanged();
    partial void OnLineOpacityChanged(double value) => OnAnyPropertyChanged();
    partial void OnLineColorChanged(string value) => OnAnyPropertyChanged();
    partial void OnTShapeChanged(bool value) => OnAnyPropertyChanged();

    // Center dot
    partial void OnShowCenterDotChanged(bool value) => OnAnyPropertyChanged();
    partial void OnCenterDotSizeChanged(double value) => OnAnyPropertyChanged();
    partial void OnCenterDotOpacityChanged(double value) => OnAnyPropertyChanged();
    partial void OnCenterDotColorChanged(string value) => OnAnyPropertyChanged();
    partial void OnCenterDotShapeChanged(string value) => OnAnyPropertyChanged();

    // Outline
    partial void OnShowOutlineChanged(bool value) => OnAnyPropertyChanged();
    partial void OnOutlineThicknessChanged(double value) => OnAnyPropertyChanged();
    partial void OnOutlineOpacityChanged(double value) => OnAnyPropertyChanged();
    partial void OnOutlineColorChanged(string value) => OnAnyPropertyChanged();

    // Circle
    partial void OnShowCircleChanged(bool value) => OnAnyPropertyChanged();
    partial void OnCircleRadiusChanged(double value) => OnAnyPropertyChanged();
    partial void OnCircleThicknessChanged(double value) => OnAnyPropertyChanged();
    partial void OnCircleOpacityChanged(double value) => OnAnyPropertyChanged();
    partial void OnCircleColorChanged(string value) => OnAnyPropertyChanged();

    // Per-arm
    partial void OnUsePerArmColorsChanged(bool value) => OnAnyPropertyChanged();
    partial void OnTopColorChanged(string value) => OnAnyPropertyChanged();
    partial void OnBottomColorChanged(string value) => OnAnyPropertyChanged();
    partial void OnLeftColorChanged(string value) => OnAnyPropertyChanged();
    partial void OnRightColorChanged(string value) => OnAnyPropertyChanged();

    // Glow
    partial void OnShowGlowChanged(bool value) => OnAnyPropertyChanged();
    partial void OnGlowRadiusChanged(double value) => OnAnyPropertyChanged();
    partial void OnGlowOpacityChanged(double value) => OnAnyPropertyChanged();
    partial void OnGlowColorChanged(string value) => OnAnyPropertyChanged();

    // Custom image
    partial void OnUseCustomImageChanged(bool value) => OnAnyPropertyChanged();
    partial void OnCustomImagePathChanged(string value) => OnAnyPropertyChanged();
    partial void OnCustomImageScaleChanged(double value) => OnAnyPropertyChanged();
    partial void OnCustomImageOpacityChanged(double value) => OnAnyPropertyChanged();

    // Modern
    partial void OnShowOuterLinesChanged(bool value) => OnAnyPropertyChanged();
    partial void OnOuterLineLengthChanged(double value) => OnAnyPropertyChanged();
    partial void OnOuterLineWidthChanged(double value) => OnAnyPropertyChanged();
    partial void OnOuterLineGapChanged(double value) => OnAnyPropertyChanged();
    partial void OnOuterLineOpacityChanged(double value) => OnAnyPropertyChanged();
    partial void OnOuterLineColorChanged(string value) => OnAnyPropertyChanged();
    partial void OnDashedLinesChanged(bool value) => OnAnyPropertyChanged();
    partial void OnDashLengthChanged(double value) => OnAnyPropertyChanged();
    partial void OnDashGapChanged(double value) => OnAnyPropertyChanged();
    partial void OnRoundedLineEndsChanged(bool value) => OnAnyPropertyChanged();
    partial void OnShowInnerCircleChanged(bool value) => OnAnyPropertyChanged();
    partial void OnInnerCircleRadiusChanged(double value) => OnAnyPropertyChanged();
    partial void OnInnerCircleThicknessChanged(double value) => OnAnyPropertyChanged();
    partial void OnInnerCircleOpacityChanged(double value) => OnAnyPropertyChanged();
    partial void OnInnerCircleColorChanged(string value) => OnAnyPropertyChanged();
    partial void OnCircleDashedChanged(bool value) => OnAnyPropertyChanged();
    partial void OnAntiAliasingChanged(bool value) => OnAnyPropertyChanged();

    // Position
    partial void OnOffsetXChanged(double value) => OnAnyPropertyChanged();
    partial void OnOffsetYChanged(double value) => OnAnyPropertyChanged();
    /// <summary>
    /// The monitor choice is not drawn in the preview, so this hook skips PreviewInvalidated.
    /// </summary>
    partial void OnSelectedMonitorIndexChanged(int value)
    {
        if (_suppressUpdate) return;
        PushOverlayUpdate();
        DebounceSave();
    }

    partial void OnToggleHotkeyChanged(string value)
    {
        // The display label is raised before the suppression check, so it also updates when a
        // config is applied.
        OnPropertyChanged(nameof(ToggleHotkeyDisplay));
        if (_suppressUpdate) return;
        // A key the user sets is registered here; keys applied from a config are registered by
        // ApplyConfigToVm.
        RegisterCurrentHotkey();
        DebounceSave();
    }

    // Scale
    partial void OnScaleChanged(double value) => OnAnyPropertyChanged();

    // Rotation
    partial void OnRotationChanged(double value) => OnAnyPropertyChanged();

    // Preview bg
    partial void OnPreviewBackgroundIndexChanged(int value) => PreviewInvalidated?.Invoke();

    #endregion
}

/// <summary>
/// One preview background choice: a display name and a hex color string.
/// </summary>
public record PreviewBgOption(string Name, string Color);
