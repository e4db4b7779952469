/*
 * Backs the settings page: it copies the shared SettingsStore's Settings object into observable
 * properties and turns edits back into a new Settings object that is persisted and put into the
 * store. Each change of this object's own properties, apart from a list of transient ones,
 * restarts a 650 ms DispatcherTimer, so a burst of edits ends in one background save. It also
 * weakly watches the store: when the Settings object is replaced it re-subscribes, follows
 * language changes made elsewhere, and copies four launch flags toggled outside the page.
 * Background choices skip the debounce: they are written into the store's object at once and
 * announced with BackgroundChangedMessage. Autosave stays off from construction until Load has run
 * once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.stores;
using DraneLix.Services.Social;
using DraneLix.Messages;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Utils;
using Lucene.Net.Util;

namespace DraneLix.ViewModels.Settings
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Changes to these names never restart the save timer: they are transient page state or
        /// derived display values. SelectedBackgroundMode can be listed because ApplyBackgroundMode
        /// also sets BackgroundMode, which is not listed and so still triggers a save.
        /// </summary>
        private static readonly HashSet<string> AutoSaveIgnoredProperties = new(StringComparer.Ordinal)
        {
            "IsBusy",
            "NewModEntry",
            "SelectedMod",
            "LocalizationTick",
            "CustomBackgroundDisplayName",
            "HasCustomBackground",
            "IsImportingBackground",
            "IsCustomMode",
            "SelectedBackgroundMode"
        };

        private readonly IFolderPicker _folderPicker;
        private readonly ISettingsService _settingsService;
        private readonly SettingsStore _settingsStore;
        private readonly CustomBackgroundService _customBackgroundService;
        private readonly IDiscordWidgetService _discordWidgetService;
        /// <summary>
        /// The Settings instance that currently has the weak handler attached, compared by
        /// reference so a handler is attached to each new instance only once.
        /// </summary>
        private DTO.Settings? _observedSettings;
        /// <summary>
        /// Set only while SyncLanguageFromStore assigns SelectedLanguage, so that method cannot run
        /// again inside itself.
        /// </summary>
        private bool _suppressStoreLanguageSync;
        private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer;

        [ObservableProperty] private bool _disableBattlEye;
        [ObservableProperty] private bool _discordWidget;
        [ObservableProperty] private bool _isBusy;
        /// <summary>
        /// Snapshot read by Load. It is the store's own object when one exists, and it is the
        /// fallback when a language change finds the store empty.
        /// </summary>
        private DTO.Settings _model;
        [ObservableProperty] private string _newModEntry;
        [ObservableProperty] private bool _noBenchmark;
        [ObservableProperty] private bool _noPause;
        [ObservableProperty] private bool _noSplash;
        [ObservableProperty] private bool _runAsAdmin;
        [ObservableProperty] private bool _scriptDebug;
        [ObservableProperty] private string _selectedMod;
        [ObservableProperty] private bool _windowMode;
        [ObservableProperty] private LanguageInfo _selectedLanguage;
        /// <summary>
        /// Incremented each time a language is applied. It is listed in AutoSaveIgnoredProperties,
        /// so the increments never cause a save.
        /// </summary>
        [ObservableProperty] private int _localizationTick;
        [ObservableProperty] private bool _minimizeLauncherToTray;
        [ObservableProperty] private bool _useSteamClientInsteadWebBrowser;
        [ObservableProperty] private bool _disableUiHardwareAcceleration;
        [ObservableProperty] private bool _useOldSystemDialog;
        [ObservableProperty] private bool _hasCustomBackground;
        [ObservableProperty] private bool _isImportingBackground;
        [ObservableProperty] private bool _isCustomMode;
        /// <summary>
        /// True only while RefreshBackgroundModeOptions rebuilds the option list, so reselecting an
        /// option there neither writes the store nor sends a message.
        /// </summary>
        private bool _suppressBackgroundModeApply;
        [ObservableProperty] private BackgroundModeOption _selectedBackgroundMode;

        public bool IsNicknameInvalid
        {
            get
            {
                // An empty result after normalizing counts as not invalid, so a blank box shows no
                // error. BuildModel still refuses to save a blank nickname.
                var normalized = NicknameRules.Normalize(Nickname);
                return !string.IsNullOrEmpty(normalized) && !NicknameRules.IsValid(normalized);
            }
        }

        partial void OnNicknameChanged(string value)
        {
            // IsNicknameInvalid is computed, so it gets no change notification of its own. This
            // hook raises one each time Nickname changes.
            OnPropertyChanged(nameof(IsNicknameInvalid));
        }

        partial void OnDiscordWidgetChanged(bool value)
        {
            // Off clears the Discord presence at once, on sets it; the debounced save follows.
            _discordWidgetService.SetEnabled(value);
        }

        [RelayCommand]
        private void SelectBackgroundMode(BackgroundModeOption option)
        {
            // A null option, for example a command parameter that is not bound, leaves the current
            // selection unchanged.
            if (option == null) return;
            
            SelectedBackgroundMode = option;
        }

        partial void OnSelectedBackgroundModeChanged(BackgroundModeOption value)
        {
            // Skipping here keeps option-list rebuilds and null selections from writing
            // BackgroundMode, the store or a message.
            if (_suppressBackgroundModeApply) return;
            if (value == null) return;

            ApplyBackgroundMode(value);
        }

        /// <summary>
        /// Sets BackgroundMode, which restarts the save timer, and then writes the mode into the
        /// store's object so other listeners see it before the save. The message carries a path
        /// only for "Custom". For example, picking "DefaultImage" sends (null, "DefaultImage"),
        /// while "Custom" sends (CustomBackgroundPath, "Custom").
        /// </summary>
        private void ApplyBackgroundMode(BackgroundModeOption value)
        {
            BackgroundMode = value.Value;
            // IsCustomMode must be set before UpdateCustomBackgroundDisplay runs, because that
            // method chooses its text from it.
            IsCustomMode = value.Value == "Custom";
            UpdateCustomBackgroundDisplay();
            
            // Update the store immediately so UI can react
            if (_settingsStore.Settings != null)
            {
                _settingsStore.Settings.BackgroundMode = value.Value;
            }
            
            // Send message to update background
            WeakReferenceMessenger.Default.Send(new BackgroundChangedMessage(
                value.Value == "Custom" ? CustomBackgroundPath : null,
                value.Value));
        }

        [ObservableProperty]
        private string _additionalParameters = string.Empty;

        /// <summary>
        /// Starts true, so property assignments made during construction and before the first Load
        /// finish never start the save timer.
        /// </summary>
        private bool _suppressAutoSave = true;
        [ObservableProperty]
        private string _additionalModsText = string.Empty;

        public ObservableCollection<LanguageInfo> AvailableLanguages { get; } = new();

        [ObservableProperty]
        private string _gameClientPath = string.Empty;

        [ObservableProperty]
        private string _nickname = string.Empty;

        /// <summary>
        /// ApplyFromModel replaces a stored value of zero or less with this same default of 3.
        /// </summary>
        [ObservableProperty]
        private int _queryThreads = 3;

        [ObservableProperty]
        private bool _windowDragFromAnywhere = true;

        /// <summary>
        /// ActionAfterGameStart must hold one of these strings. ApplyFromModel falls back to the
        /// first one, "Do nothing", for any other stored value.
        /// </summary>
        public ObservableCollection<string> ActionAfterGameStartOptions { get; } = new(new[] { "Do nothing", "Close launcher", "Minimize to tray" });

        [ObservableProperty]
        private string _actionAfterGameStart = "Do nothing";

        // Background settings
        [ObservableProperty]
        private string _backgroundMode = "DefaultVideo";

        [ObservableProperty]
        private string _customBackgroundPath = string.Empty;

        [ObservableProperty]
        private string _customBackgroundDisplayName = string.Empty;

        public ObservableCollection<BackgroundModeOption> BackgroundModeOptions { get; } = new();

        public ObservableCollection<string> AdditionalMods { get; } = new();

        public SettingsViewModel(
            ISettingsService settingsService,
            IFolderPicker folderPicker,
            SettingsStore settingsStore,
            CustomBackgroundService customBackgroundService,
            IDiscordWidgetService discordWidgetService)
        {
            _settingsService = settingsService;
            _folderPicker = folderPicker;
            _settingsStore = settingsStore;
            _customBackgroundService = customBackgroundService;
            _discordWidgetService = discordWidgetService;
            // Built here so that a selection exists before any load. BackgroundMode is still
            // "DefaultVideo" at this point, so the first option is selected.
            RefreshBackgroundModeOptions();
            // Background dispatcher priority lets the tick wait behind input and rendering work on
            // the UI thread.
            _autoSaveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(650)
            };
            _autoSaveTimer.Tick += AutoSaveTimerOnTick;
            // Each Add, Remove or Clear rewrites the joined text. That text property is not in the
            // ignore list, so a list change restarts the save timer like any other edit.
            AdditionalMods.CollectionChanged += (_, _) => AdditionalModsText = string.Join(";", AdditionalMods);

            PropertyChanged += OnSelfPropertyChanged;
            // The store is held weakly and only its Settings property is followed. A replaced
            // Settings object, as after each save, is re-attached in
            // SettingsStoreOnPropertyChanged.
            System.ComponentModel.PropertyChangedEventManager.AddHandler(_settingsStore, SettingsStoreOnPropertyChanged, nameof(SettingsStore.Settings));
            // Runs SyncLanguageFromStore at once, which may load the language list and select the
            // store's language before Load is ever called.
            AttachObservedSettings(_settingsStore.Settings);
        }

        public event EventHandler? CloseRequested;

        /// <summary>
        /// This is the single entry point for autosave. Every generated property setter of this
        /// class raises PropertyChanged, and the filters below decide whether that change restarts
        /// the debounce.
        /// </summary>
        private void OnSelfPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_suppressAutoSave)
                return;

            var prop = e.PropertyName;
            if (string.IsNullOrWhiteSpace(prop))
                return;

            if (AutoSaveIgnoredProperties.Contains(prop))
                return;

            // A language change is applied at once rather than waiting for the save: to
            // LocalizationManager, to the store's object, and to the localized background labels.
            // Each step has its own try, so a failure in one still lets the later steps and the
            // timer restart run. If the settings object reports the Language write,
            // SyncLanguageFromStore finds the codes equal and does not assign SelectedLanguage
            // again.
            if (prop == nameof(SelectedLanguage) && SelectedLanguage != null)
            {
                try { LocalizationManager.SetLanguage(SelectedLanguage.Code); } catch { }
                try
                {
                    // When the store has no Settings object yet, it gets the loaded model, or
                    // defaults if Load has not run, before the language is written into it.
                    _settingsStore.Settings ??= _model ?? DTO.Settings.Defaults();
                    _settingsStore.Settings.Language = SelectedLanguage.Code;
                }
                catch { }

                try 
                { 
                    LocalizationTick++; 
                    RefreshBackgroundModeOptions();
                    UpdateCustomBackgroundDisplay();
                } catch { }
            }

            // Stop followed by Start restarts the countdown. Edits at 0, 300 and 500 ms therefore
            // produce one save at about 1150 ms.
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        private void SettingsStoreOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SettingsStore.Settings))
            {
                AttachObservedSettings(_settingsStore.Settings);
            }
        }

        /// <summary>
        /// Replacing the store's object, for example with the new instance from SaveCoreAsync,
        /// moves the weak handler from the old object to the new one. The old object's later
        /// changes are then no longer followed. The same reference passed again is a no-op.
        /// </summary>
        private void AttachObservedSettings(DTO.Settings? settings)
        {
            if (ReferenceEquals(_observedSettings, settings))
                return;

            if (_observedSettings != null)
            {
                // An empty property name makes PropertyChangedEventManager deliver every property
                // change. The handler picks the ones it follows. The weak subscription keeps the
                // settings object from holding this view model alive.
                System.ComponentModel.PropertyChangedEventManager.RemoveHandler(_observedSettings, ObservedSettingsOnPropertyChanged, string.Empty);
            }

            _observedSettings = settings;
            if (_observedSettings != null)
            {
                System.ComponentModel.PropertyChangedEventManager.AddHandler(_observedSettings, ObservedSettingsOnPropertyChanged, string.Empty);
            }

            // The new object may hold a different language, so the selection is checked again
            // after each attach.
            SyncLanguageFromStore();
        }

        private void ObservedSettingsOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DTO.Settings.Language))
            {
                SyncLanguageFromStore();
            }
            // The top bar toggles these in place: the page shows them, so its next save keeps them.
            else if (sender is DTO.Settings s)
            {
                // Each of these assignments goes through OnSelfPropertyChanged. When a value
                // really differs and autosave is on, the save timer restarts. Any property other
                // than Language, or an empty property name, copies all four flags.
                NoSplash = s.NoSplash;
                NoBenchmark = s.NoBenchmark;
                WindowMode = s.WindowMode;
                DisableBattlEye = s.DisableBattlEye;
            }
        }

        /// <summary>
        /// A null or blank stored language changes nothing. An unknown code falls back to the first
        /// available language, so a store holding a code missing from the list still yields a
        /// selection.
        /// </summary>
        private void SyncLanguageFromStore()
        {
            if (_suppressStoreLanguageSync)
                return;

            var desired = _settingsStore.Settings?.Language;
            if (string.IsNullOrWhiteSpace(desired))
                return;

            try
            {
                if (AvailableLanguages.Count == 0)
                {
                    // The language list is loaded on first use, which can happen here from the
                    // constructor before Load runs.
                    AvailableLanguages.AddRange(LoadLanguagesFromResources());
                }

                var lang = AvailableLanguages.FirstOrDefault(x => x.Code == desired) ?? AvailableLanguages.FirstOrDefault();
                if (lang != null)
                {
                    if (SelectedLanguage?.Code != lang.Code)
                    {
                        // The previous value is restored instead of false, so a sync that runs
                        // during Load does not turn autosave on early.
                        var wasSuppressed = _suppressAutoSave;
                        _suppressStoreLanguageSync = true;
                        _suppressAutoSave = true;
                        try
                        {
                            // With autosave suppressed, OnSelfPropertyChanged returns at its first
                            // check. This path therefore neither calls
                            // LocalizationManager.SetLanguage nor writes the store nor starts the
                            // timer.
                            SelectedLanguage = lang;
                        }
                        finally
                        {
                            _suppressAutoSave = wasSuppressed;
                            _suppressStoreLanguageSync = false;
                        }
                    }
                }
                // Runs even when the selection did not change, so the tick and the rebuilt
                // background labels follow every store language notification.
                LocalizationTick++;
                RefreshBackgroundModeOptions();
                UpdateCustomBackgroundDisplay();
            }
            catch { }
        }

        /// <summary>
        /// An async void handler: nothing awaits it, and SaveCoreAsync catches its own exceptions.
        /// </summary>
        private async void AutoSaveTimerOnTick(object? sender, EventArgs e)
        {
            // Stopping first makes one debounce cycle produce at most one save.
            _autoSaveTimer.Stop();
            if (_suppressAutoSave) return;
            if (IsBusy)
            {
                // While a save or load holds IsBusy, the timer restarts and the save is tried
                // again one interval later, not dropped.
                _autoSaveTimer.Start();
                return;
            }
            await SaveCoreAsync(requestClose: false);
        }

        /// <summary>
        /// Must run before autosave works, because _suppressAutoSave stays true until its finally
        /// block. Property assignments made while loading therefore start no save.
        /// </summary>
        public async Task Load()
        {
            try
            {
                IsBusy = true;
                _suppressAutoSave = true;
                _autoSaveTimer.Stop();
                // When the store has an object this is that same reference, not a copy.
                _model = _settingsStore.Settings ?? DTO.Settings.Defaults();

                // ensure languages loaded before applying selection
                if (AvailableLanguages.Count == 0)
                {
                    // Only OperationCanceledException is caught. Others, such as the
                    // InvalidDataException thrown when the resources hold no language list, reach
                    // the caller after the finally block has turned autosave back on.
                    AvailableLanguages.AddRange(LoadLanguagesFromResources());
                }

                ApplyFromModel(_model);
            }
            catch (OperationCanceledException)
            {
                // ignore cancellation
            }
            finally
            {
                _suppressAutoSave = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Copies every stored value into its observable property, replacing null strings with
        /// empty ones.
        /// </summary>
        private void ApplyFromModel(DTO.Settings s)
        {
            GameClientPath = s.GameClientPath ?? string.Empty;

            NoSplash = s.NoSplash;
            NoBenchmark = s.NoBenchmark;
            NoPause = s.NoPause;
            WindowMode = s.WindowMode;
            ScriptDebug = s.ScriptDebug;
            AdditionalParameters = s.AdditionalParameters ?? string.Empty;

            AdditionalMods.Clear();
            if (s.AdditionalMods != null && s.AdditionalMods.Count > 0)
            {
                // Blank entries are dropped and duplicates are removed case-sensitively here.
                // Saving de-duplicates case-insensitively, so "@A" and "@a" both load but save as
                // one entry.
                foreach (var x in s.AdditionalMods.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                    AdditionalMods.Add(x);
            }
            // Each Add above already rewrote this text through CollectionChanged. This sets the
            // same joined value, or empty text when there are no mods.
            AdditionalModsText = AdditionalMods.Count > 0
                ? string.Join(";", AdditionalMods)
                : string.Empty;
            SelectedMod = null;
            NewModEntry = null;

            Nickname = s.Nickname ?? string.Empty;
            DisableBattlEye = s.DisableBattlEye;
            RunAsAdmin = s.RunAsAdmin;
            DiscordWidget = s.DiscordWidget;
            // For example, a stored 0 or -2 becomes 3, and a stored 8 stays 8.
            QueryThreads = s.QueryThreads <= 0 ? 3 : s.QueryThreads;
            MinimizeLauncherToTray = s.MinimizeLauncherToTray;
            UseSteamClientInsteadWebBrowser = s.UseSteamClientInsteadWebBrowser;
            DisableUiHardwareAcceleration = s.DisableUiHardwareAcceleration;
            UseOldSystemDialog = s.UseOldSystemDialog;
            WindowDragFromAnywhere = s.WindowDragFromAnywhere;
            ActionAfterGameStart = ActionAfterGameStartOptions.Contains(s.ActionAfterGameStart) ? s.ActionAfterGameStart : ActionAfterGameStartOptions.First();

            // The final First() throws InvalidOperationException only when the list is empty.
            // Otherwise the first FirstOrDefault fallback already gives a language.
            SelectedLanguage = AvailableLanguages.FirstOrDefault(x => x.Code == s.Language)
                               ?? AvailableLanguages.FirstOrDefault()
                               ?? AvailableLanguages.First();

            // Apply background mode settings
            BackgroundMode = s.BackgroundMode ?? "DefaultVideo";
            // BackgroundMode is set first because the option lookup below matches on it.
            CustomBackgroundPath = s.CustomBackgroundPath ?? string.Empty;
            // When the selection changes, OnSelectedBackgroundModeChanged runs
            // ApplyBackgroundMode, which writes the store and sends BackgroundChangedMessage even
            // during Load. The next two lines still set the display when the selection stays the
            // same.
            SelectedBackgroundMode = BackgroundModeOptions.FirstOrDefault(x => x.Value == BackgroundMode) ?? BackgroundModeOptions.First();
            IsCustomMode = BackgroundMode == "Custom";
            UpdateCustomBackgroundDisplay();
        }

        /// <summary>
        /// Chooses the label from three cases: custom mode with a valid file shows its display
        /// name, custom mode without one shows the localized "not selected" text, and any other
        /// mode shows nothing.
        /// </summary>
        private void UpdateCustomBackgroundDisplay()
        {
            // A path that is set but that the service rejects counts the same as no path.
            HasCustomBackground = !string.IsNullOrWhiteSpace(CustomBackgroundPath) && _customBackgroundService.IsValidCustomBackground(CustomBackgroundPath);
            
            if (IsCustomMode && HasCustomBackground)
            {
                CustomBackgroundDisplayName = _customBackgroundService.GetDisplayName(CustomBackgroundPath);
            }
            else if (IsCustomMode)
            {
                CustomBackgroundDisplayName = LocalizationManager.GetString("Settings_CustomBackground_NotSelected");
            }
            else
            {
                CustomBackgroundDisplayName = string.Empty;
            }
        }

        /// <summary>
        /// Rebuilds the three fixed options so their labels and descriptions use the current
        /// language. The option whose Value equals BackgroundMode is then reselected, or the first
        /// option if none matches.
        /// </summary>
        private void RefreshBackgroundModeOptions()
        {
            _suppressBackgroundModeApply = true;
            try
            {
                BackgroundModeOptions.Clear();
                BackgroundModeOptions.Add(new BackgroundModeOption(
                    "DefaultVideo",
                    LocalizationManager.GetString("Settings_Background_ModeVideo"),
                    LocalizationManager.GetString("Settings_Background_ModeVideo_Desc")));
                BackgroundModeOptions.Add(new BackgroundModeOption(
                    "DefaultImage",
                    LocalizationManager.GetString("Settings_Background_ModeImage"),
                    LocalizationManager.GetString("Settings_Background_ModeImage_Desc")));
                BackgroundModeOptions.Add(new BackgroundModeOption(
                    "Custom",
                    LocalizationManager.GetString("Settings_Background_ModeCustom"),
                    LocalizationManager.GetString("Settings_Background_ModeCustom_Desc")));

                SelectedBackgroundMode = BackgroundModeOptions.FirstOrDefault(x => x.Value == BackgroundMode)
                                         ?? BackgroundModeOptions.FirstOrDefault();
            }
            finally
            {
                _suppressBackgroundModeApply = false;
            }
        }

        /// <summary>
        /// Builds a new Settings object on each call from the page's current values. Fields this
        /// page does not edit are copied from the store's object.
        /// </summary>
        private DTO.Settings BuildModel()
        {
            var s = new DTO.Settings
            {
                GameClientPath = GameClientPath,

                NoSplash = NoSplash,
                NoBenchmark = NoBenchmark,
                NoPause = NoPause,
                WindowMode = WindowMode,
                ScriptDebug = ScriptDebug,
                AdditionalParameters = AdditionalParameters,

                // An invalid nickname (empty included) is not saved: the stored one stays.
                Nickname = NicknameRules.IsValid(Nickname) ? Nickname : _settingsStore.Settings?.Nickname ?? string.Empty,
                DisableBattlEye = DisableBattlEye,
                RunAsAdmin = RunAsAdmin,
                DiscordWidget = DiscordWidget,
                QueryThreads = QueryThreads,
                MinimizeLauncherToTray = MinimizeLauncherToTray,
                UseSteamClientInsteadWebBrowser = UseSteamClientInsteadWebBrowser,
                DisableUiHardwareAcceleration = DisableUiHardwareAcceleration,
                UseOldSystemDialog = UseOldSystemDialog,
                WindowDragFromAnywhere = WindowDragFromAnywhere,
                ActionAfterGameStart = ActionAfterGameStart,

                Language = SelectedLanguage?.Code ?? "en-US",

                // Background settings
                BackgroundMode = BackgroundMode,
                CustomBackgroundPath = CustomBackgroundPath,

                // Set by the mods grid and the main window, not on this page: carried over so a save
                // keeps them.
                DisabledLocalMods = _settingsStore.Settings?.DisabledLocalMods ?? new(),
                WindowIsMaximized = _settingsStore.Settings?.WindowIsMaximized ?? false,
            };

            // A non-empty text field wins over the AdditionalMods collection; every collection
            // change rewrites the text, so an entry added or removed there is saved too. Text
            // splits on ';', '\n' and '\r', is trimmed and is de-duplicated case-insensitively.
            // For example, "@A; @a\n@B" gives ["@A", "@B"].
            var extraMods = string.IsNullOrWhiteSpace(AdditionalModsText)
                ? AdditionalMods
                : AdditionalModsText.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

            // The collection branch is filtered the same way here, so a list of "@A" and "@a" also
            // saves as "@A".
            foreach (var m in extraMods.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                s.AdditionalMods.Add(m);

            return s;
        }

        [RelayCommand]
        private async Task BrowsePathAsync()
        {
            // The picker opens at the current path. A cancelled or blank result leaves the path as
            // it was.
            var selected = await _folderPicker.PickFolderAsync(GameClientPath);
            if (!string.IsNullOrWhiteSpace(selected))
                GameClientPath = selected;
        }

        [RelayCommand]
        private void AddMod()
        {
            // Example: " @X " becomes "@X". When "@x" is already listed, nothing is added, but the
            // entry box is still cleared.
            var entry = (NewModEntry ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(entry))
                return;

            // Changing the collection rewrites AdditionalModsText, which restarts the save timer.
            if (!AdditionalMods.Contains(entry, StringComparer.OrdinalIgnoreCase))
                AdditionalMods.Add(entry);

            NewModEntry = string.Empty;
        }

        [RelayCommand]
        private void RemoveSelectedMod()
        {
            if (SelectedMod == null)
                return;

            // The selection is cleared before the removal, so the bound list is not left selecting
            // an item that is gone.
            var target = SelectedMod;
            SelectedMod = null;
            AdditionalMods.Remove(target);
        }

        [RelayCommand]
        private void RemoveAllMods()
        {
            SelectedMod = null;
            NewModEntry = null;
            // Clear already empties the text through CollectionChanged. Setting it again also
            // empties it when the list was already empty but the text was not.
            AdditionalMods.Clear();
            AdditionalModsText = string.Empty;
        }

        [RelayCommand]
        private async Task VerifyAllSteamModsAsync()
        {
            // Performs no verification itself: it closes the startup settings on the main view
            // model, switches to the Mods section, brings the window forward and asks the host to
            // close this page.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (Application.Current.MainWindow is Windows.MainWindow mainWindow &&
                    mainWindow.DataContext is DraneLix.ViewModels.MainWindow.MainViewModel main)
                {
                    main.IsStartupSettingsOpen = false;
                    main.SelectedSection = DraneLix.ViewModels.MainSection.Mods;
                    mainWindow.Activate();
                    mainWindow.Focus();
                }

                CloseRequested?.Invoke(this, EventArgs.Empty);
            });
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            await SaveCoreAsync(requestClose: true);
        }

        /// <summary>
        /// The store gets the new object only after SaveAsync succeeds. On failure the exception is
        /// swallowed, the store keeps its old object, and the page is not closed. IsBusy makes a
        /// timer tick that arrives during the save retry later.
        /// </summary>
        private async Task SaveCoreAsync(bool requestClose)
        {
            try
            {
                IsBusy = true;

                var toSave = BuildModel();

                await _settingsService.SaveAsync(toSave);

                // Replacing the store's object raises its Settings change, which moves the weak
                // handler onto this new instance.
                _settingsStore.Settings = toSave;

                if (requestClose)
                {
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task CancelAsync()
        {
            // When a host listens, Cancel only closes the page. Edits that autosave has already
            // written stay saved.
            if (CloseRequested != null)
            {
                CloseRequested.Invoke(this, EventArgs.Empty);
                return;
            }

            // Fallback: reload model from store
            await Load();
        }

        [RelayCommand]
        private async Task BrowseCustomBackgroundAsync()
        {
            // Ignores repeat clicks while an import is running.
            if (IsImportingBackground) return;

            var dlg = new OpenFileDialog
            {
                Title = LocalizationManager.GetString("Settings_CustomBackground_SelectDialogTitle"),
                Filter = CustomBackgroundService.FileFilter,
                CheckFileExists = true,
                Multiselect = false,
            };

            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName))
                return;

            IsImportingBackground = true;
            try
            {
                // An exception from the import is not caught here: it propagates after the finally
                // block clears IsImportingBackground. An empty result leaves every value
                // unchanged.
                var importedPath = await _customBackgroundService.ImportBackgroundAsync(dlg.FileName);
                if (!string.IsNullOrEmpty(importedPath))
                {
                    CustomBackgroundPath = importedPath;
                    UpdateCustomBackgroundDisplay();

                    // Update settings store immediately
                    if (_settingsStore.Settings != null)
                    {
                        // The store and the background are updated at once. The
                        // CustomBackgroundPath change also restarts the save timer. The message
                        // carries a null mode, so only the image changes.
                        _settingsStore.Settings.CustomBackgroundPath = importedPath;
                    }

                    // Send message to update background
                    WeakReferenceMessenger.Default.Send(new BackgroundChangedMessage(CustomBackgroundPath, null));
                }
            }
            finally
            {
                IsImportingBackground = false;
            }
        }

        [RelayCommand]
        private void ResetCustomBackground()
        {
            // Clears the stored images and the path but leaves BackgroundMode as it is, so
            // "Custom" mode then shows the "not selected" label.
            _customBackgroundService.ClearCustomBackgrounds();
            CustomBackgroundPath = string.Empty;
            UpdateCustomBackgroundDisplay();

            // Update settings store immediately
            if (_settingsStore.Settings != null)
            {
                _settingsStore.Settings.CustomBackgroundPath = string.Empty;
            }

            WeakReferenceMessenger.Default.Send(new BackgroundChangedMessage(null, null));
        }

        private DTO.LanguageInfo[] LoadLanguagesFromResources()
        {
            // Reads the language list from the application's resource dictionary. A missing entry,
            // or one that is not a LanguageInfo array, throws InvalidDataException.
            return (Application.Current.Resources["AvailableLanguages"] as DTO.LanguageInfo[])
                   ?? throw new InvalidDataException("No languages loaded");
        }
    }
}
