/*
 * Serves as the main window's view model: it takes state from the server store, the settings
 * store, the Steam runtime and the messenger and exposes it as bindable properties and relay
 * commands. The constructor wires every event handler and messenger registration, and most
 * incoming changes are marshalled through RunOnUi before properties are touched. Switching
 * CurrentServerListMode asks the promoted-servers manager to reload, and the answer arrives as a
 * PopularServersUpdatedMessage that replaces PopularServers, while News mode loads news items
 * instead. The selected language follows whichever Settings object the store currently holds, and
 * mod download messages are folded into one status-bar percentage. Load and WindowInit are the
 * public entry points run after construction.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Managers;
using DraneLix.Managers.VMManagers;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Services.API;
using DraneLix.Services.Dayz;
using DraneLix.Services.Social;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;
using DraneLix.utils;
using DraneLix.ViewModels.Settings;
using Microsoft.Extensions.Logging;
using Steamworks;
using Steamworks.Data;
using Application = System.Windows.Application;

namespace DraneLix.ViewModels.MainWindow;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The list title and empty-list text switch on these values, and News is the one mode that
    /// loads news instead of reloading servers.
    /// </summary>
    public enum ServerListMode
    {
        Popular = 0,
        Favorites = 1,
        History = 2,
        News = 3
    }

    private readonly IAutoConnectManager _autoConnectManager;
    private readonly DayZLaunchService _dayZLaunchService;
    private readonly DiscordLanguageRefresher _discordLanguageRefresher;
    private readonly IDiscordManager _discordManager;
    private readonly IMainWindowLanguageManager _languageManager;
    private readonly ILastServerRestoreManager _lastServerRestoreManager;
    private readonly ILogger<MainViewModel> _logger;
    private readonly IMessenger _messenger;
    private readonly INewsManager _newsManager;
    private readonly IPromotedServersManager _promotedServersManager;
    private readonly ServerConnectionService _serverConnectionService;
    private readonly IServerHealthChecker _serverHealthChecker;
    private readonly ServerStore _serverStore;
    private readonly SettingsService _settingsService;
    private readonly SettingsStore _settingsStore;
    private readonly IMainWindowStatusBarManager _statusBarManager;
    private readonly ISteamRuntime _steamRuntime;
    /// <summary>
    /// The constructor's RefreshTopBarLocalization call replaces this initial text while no mods
    /// are updating, and every change re-raises the three status-bar properties through
    /// OnStatusMessageChanged.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "MODS ARE LOADED";

    [ObservableProperty]
    private ServerListMode _currentServerListMode;

    [ObservableProperty]
    private bool _isDayZRunning;

    [ObservableProperty]
    private bool _isInitializing;

    [ObservableProperty]
    private bool _isLanguageDropdownOpen;

    [ObservableProperty]
    private bool _isModsUpdating;

    [ObservableProperty]
    private bool _isNavExpanded = true;

    [ObservableProperty]
    private bool _isNewsLoading;

    [ObservableProperty]
    private bool _isServerReady;

    [ObservableProperty]
    private bool _isStartupSettingsOpen;

    [ObservableProperty]
    private bool _isSteamReady;

    [ObservableProperty]
    private bool _isWelcomeMessageVisible = true;

    /// <summary>
    /// The number itself means nothing; it is bumped after a language switch so anything bound to
    /// it sees a property change.
    /// </summary>
    [ObservableProperty]
    private int _localizationTick;

    [ObservableProperty]
    private int _modsUpdateProgress;

    [ObservableProperty]
    private string? _newsLoadError;

    [ObservableProperty]
    private LanguageInfo? _selectedLanguage;

    [ObservableProperty]
    private MainSection _selectedSection;

    [ObservableProperty]
    private ImageSource? _steamAvatarSource;

    [ObservableProperty]
    private string? _steamProfileUrl;

    [ObservableProperty]
    private string? _steamPersonaName;

    [ObservableProperty]
    private int _totalPlayersOnline;

    [ObservableProperty]
    private int _totalServers;
    /// <summary>
    /// Holds the Settings instance that ObservedSettingsOnPropertyChanged is attached to, so the
    /// handler can be detached when the store swaps in a new object.
    /// </summary>
    private DTO.Settings? _observedSettings;
    /// <summary>
    /// Set only after a load that returned items and no error; while false, the next switch to News
    /// tries again.
    /// </summary>
    private bool _newsLoaded;
    /// <summary>
    /// These two running totals cover downloads that finished while others were still active, and
    /// they are reset once no download remains, so progress describes one batch.
    /// </summary>
    private int _completedDownloadCount;
    private long _completedDownloadBytes;

    public ObservableCollection<DayZServer> PopularServers { get; } = new();
    public ObservableCollection<DayZNewsItem> NewsItems { get; } = new();
    public ObservableCollection<LanguageInfo> AvailableLanguages { get; } = new();

    /// <summary>
    /// Maps each in-progress published file id to its latest downloaded and total byte counts, and
    /// it is only read or written inside RunOnUi callbacks.
    /// </summary>
    private readonly Dictionary<ulong, (long Downloaded, long Total)> _activeDownloads = new();

    public MainViewModel(
        SettingsService settingsService,
        SettingsStore settingsStore,
        DiscordLanguageRefresher discordLanguageRefresher,
        ServerStore serverStore,
        ServerBrowserViewModel serverBrowserViewModel,
        ServerConnectionService serverConnectionService,
        DayZLaunchService dayZLaunchService,
        ILogger<MainViewModel> logger,
        ISteamRuntime steamRuntime,
        IServerHealthChecker serverHealthChecker,
        IPromotedServersManager promotedServersManager,
        INewsManager newsManager,
        IMainWindowLanguageManager languageManager,
        IMainWindowStatusBarManager statusBarManager,
        IMessenger messenger,
        ILastServerRestoreManager lastServerRestoreManager,
        IAutoConnectManager autoConnectManager,
        IDiscordManager discordManager)
    {
        _settingsService = settingsService;
        _settingsStore = settingsStore;
        _discordLanguageRefresher = discordLanguageRefresher;
        _serverStore = serverStore;
        ServerBrowser = serverBrowserViewModel;
        _serverConnectionService = serverConnectionService;
        _dayZLaunchService = dayZLaunchService;
        _logger = logger;
        _steamRuntime = steamRuntime;
        _serverHealthChecker = serverHealthChecker;
        _promotedServersManager = promotedServersManager;
        _newsManager = newsManager;
        _languageManager = languageManager;
        _statusBarManager = statusBarManager;
        _messenger = messenger;
        _lastServerRestoreManager = lastServerRestoreManager;
        _autoConnectManager = autoConnectManager;
        _discordManager = discordManager;

        _logger.LogInformation("MainViewModel initialized");
        // The crosshair starts allowed, and DayzProcessStateChanged later sends the value for the
        // running game.
        _messenger.Send(new AllowCrosshairMessage(true));
        // Later changes arrive as SteamReadyStateChangedMessage, and the avatar load is not
        // awaited because it catches its own failures.
        IsSteamReady = _steamRuntime.IsReady;
        if (_steamRuntime.IsReady)
            _ = LoadSteamAvatarAsync();

        // The prompt depends on PopularServers being empty, so any change to the collection must
        // re-raise it.
        PopularServers.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ShowHistoryChooseServerPrompt));
        };

        // These events may fire away from the UI thread, so the handlers marshal first and then
        // reload the list for whatever mode is showing.
        _promotedServersManager.Initialize();
        _promotedServersManager.FavoritesChanged += (_, _) =>
            RunOnUi(() =>
            {
                NotifyServerListStateChanged();
                UpdatePopularServersAsync();
            });
        _promotedServersManager.HistoryChanged += (_, _) =>
            RunOnUi(() =>
            {
                NotifyServerListStateChanged();
                UpdatePopularServersAsync();
            });
        // Only these three browser properties feed ServerListEmptyMessage and the prompt, so other
        // browser changes are ignored.
        ServerBrowser.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ServerBrowser.IsLoading)
                or nameof(ServerBrowser.StatusMessage)
                or nameof(ServerBrowser.TotalServersLoaded))
            {
                OnPropertyChanged(nameof(ServerListEmptyMessage));
                OnPropertyChanged(nameof(ShowHistoryChooseServerPrompt));
            }
        };

        // InitializeLanguages has to run first because the sync below resolves the stored language
        // code against AvailableLanguages.
        InitializeLanguages();
        AttachSettingsStoreLanguageSync();

        // Any change to the loaded servers reloads the promoted list and retries restoring the
        // last server.
        _serverStore.Servers.CollectionChanged += ServersOnCollectionChanged;
        _serverStore.PropertyChanged += ServerStoreOnPropertyChanged;
        // CurrentServerListMode still holds its default here, Popular, so the first request is for
        // popular servers.
        UpdatePopularServersAsync();
        _statusBarManager.StatusBarTextChanged += (_, _) => NotifyStatusBarTextChanged();
        RefreshTopBarLocalization();

        _messenger.Register<DayzProcessStateChangedMessage>(this, DayzProcessStateChanged);
        _messenger.Register<ServerAvailabilityChangedMessage>(this, ServerAvailabilityChanged);
        // The check started before this view model existed, so its current state is read here.
        IsServerReady = _serverHealthChecker.IsServerAvailable();
        _messenger.Register<SteamReadyStateChangedMessage>(this, SteamReadyStateChanged);
        _messenger.Register<ModDownloadProgressMessage>(this, OnWorkshopDownloadProgress);
        _messenger.Register<PopularServersUpdatedMessage>(this, OnPopularServersUpdated);
    }

    /// <summary>
    /// Change notification for this forwarded property is raised by ServerStoreOnPropertyChanged.
    /// </summary>
    public DayZServer? SelectedServer => _serverStore.SelectedServer;

    public string AppVersion => GetAppVersion();

    public ServerBrowserViewModel ServerBrowser { get; }

    /// <summary>
    /// The toggle commands change the same object in place, so they and the store handler raise
    /// this property by hand.
    /// </summary>
    public DTO.Settings? CurrentSettings => _settingsStore.Settings;

    /// <summary>
    /// The empty message and the prompt have no backing field, so anything that changes their
    /// inputs has to call this.
    /// </summary>
    public void NotifyServerListStateChanged()
    {
        OnPropertyChanged(nameof(ServerListEmptyMessage));
        OnPropertyChanged(nameof(ShowHistoryChooseServerPrompt));
    }

    /// <summary>
    /// All three values are computed by the status-bar manager from StatusMessage and
    /// IsModsUpdating, so they are re-raised whenever either of those or the manager's own text
    /// changes.
    /// </summary>
    public void NotifyStatusBarTextChanged()
    {
        OnPropertyChanged(nameof(StatusBarPrimaryText));
        OnPropertyChanged(nameof(StatusBarSecondaryText));
        OnPropertyChanged(nameof(StatusBarHasSecondaryText));
    }

    private async Task LoadSteamAvatarAsync()
    {
        string? profileUrl;
        string? personaName;
        try
        {
            // An early return leaves SteamAvatarSource null, so SteamReadyStateChanged can try
            // again once Steam reports ready.
            if (!_steamRuntime.IsReady || !SteamClient.IsValid) return;
            var me = SteamClient.SteamId;
            if (me.Value == 0) return;
            personaName = SteamClient.Name;
            // The name and profile URL are published before the avatar fetch, so they show even if
            // the image then fails.
            profileUrl = $"https://steamcommunity.com/profiles/{me.Value}";
            RunOnUi(() =>
            {
                SteamProfileUrl = profileUrl;
                SteamPersonaName = personaName;
            });

            var friend = new Steamworks.Friend(me);
            Steamworks.Data.Image? image = await friend.GetLargeAvatarAsync();
            // A null image or one with no size or data ends the method with no avatar set.
            if (image == null) return;
            var img = image.Value;
            if (img.Data == null || img.Width == 0 || img.Height == 0) return;

            int w = (int)img.Width;
            int h = (int)img.Height;
            byte[] src = img.Data;

            // The Steamworks image data is RGBA with four bytes per pixel, and the loop swaps red
            // and blue to get the Bgra32 order used below; a pixel 10,20,30,255 becomes
            // 30,20,10,255.
            byte[] bgra = new byte[src.Length];
            for (int i = 0; i < src.Length; i += 4)
            {
                bgra[i + 0] = src[i + 2];
                bgra[i + 1] = src[i + 1];
                bgra[i + 2] = src[i + 0];
                bgra[i + 3] = src[i + 3];
            }

            RunOnUi(() =>
            {
                // The bitmap is a WPF dispatcher object, so it is built inside the UI callback;
                // the stride is width times four bytes, for example 184 pixels gives 736, and
                // Freeze makes it read-only and usable from any thread.
                var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                bmp.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), bgra, w * 4, 0);
                bmp.Freeze();
                SteamAvatarSource = bmp;
            });
        }
        catch (Exception ex)
        {
            // Any failure along the way only logs, and whatever was already published stays.
            _logger.LogWarning(ex, "Failed to load Steam avatar");
        }
    }

    /// <summary>
    /// Runs the action at once when there is no application dispatcher or the caller is already on
    /// the UI thread; otherwise it is queued at Background priority and not awaited, so the caller
    /// carries on before the action runs.
    /// </summary>
    private void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.InvokeAsync(action, DispatcherPriority.Background);
    }

    [RelayCommand]
    private async Task SelectLanguage(LanguageInfo? language)
    {
        if (language == null)
            return;
        // Picking the language that is already active only closes the dropdown.
        if (SelectedLanguage?.Code == language.Code)
        {
            IsLanguageDropdownOpen = false;
            return;
        }

        try
        {
            // The selection and dropdown change before the language is applied, so the UI reflects
            // the choice at once; afterwards the tick and top-bar text refresh the visible
            // strings.
            SelectedLanguage = language;
            IsLanguageDropdownOpen = false;
            await _languageManager.ApplyLanguageAsync(language);
            LocalizationTick++;

            RefreshTopBarLocalization();
        }
        catch
        {
        }
    }

    private void InitializeLanguages()
    {
        try
        {
            // The list comes from the application resource "AvailableLanguages" and is left empty
            // if that resource is missing or is not a LanguageInfo array.
            if (Application.Current?.Resources["AvailableLanguages"] is LanguageInfo[] langs)
            {
                AvailableLanguages.Clear();
                foreach (var l in langs) AvailableLanguages.Add(l);
            }

            var desired = _languageManager.GetStoredLanguageCode();
            // Fallback order is the stored code, then the first listed language, then a built-in
            // en-US entry; for example, a stored code not in the list picks the first listed one.
            SelectedLanguage = AvailableLanguages.FirstOrDefault(x => x.Code == desired) ??
                               AvailableLanguages.FirstOrDefault() ?? new LanguageInfo("en-US", "English", "English");
        }
        catch
        {
            // After a failure, any selection already made is kept, and the built-in entry is used
            // only when nothing is selected.
            if (SelectedLanguage == null) SelectedLanguage = new LanguageInfo("en-US", "English", "English");
        }
    }

    private void AttachSettingsStoreLanguageSync()
    {
        // The store's own change event and the current Settings object's change event are both
        // needed: the first catches a replaced object, the second a changed Language inside it.
        _settingsStore.PropertyChanged += SettingsStoreOnPropertyChanged;
        AttachObservedSettings(_settingsStore.Settings);
    }

    private void SettingsStoreOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only replacement of the whole Settings object matters here, since language edits inside
        // it go through ObservedSettingsOnPropertyChanged.
        if (e.PropertyName != nameof(SettingsStore.Settings))
            return;

        RunOnUi(() =>
        {
            AttachObservedSettings(_settingsStore.Settings);
            UpdateSelectedLanguageFromStore();
            // The top-bar launch options bind to CurrentSettings, so they show the new object.
            OnPropertyChanged(nameof(CurrentSettings));
        });
    }

    private void AttachObservedSettings(DTO.Settings? settings)
    {
        // Passing the same instance again is a no-op, which keeps the handler from being attached
        // twice.
        if (ReferenceEquals(_observedSettings, settings))
            return;

        // The old object is detached first, so a replaced Settings no longer drives the language;
        // null simply leaves nothing attached.
        if (_observedSettings != null)
            _observedSettings.PropertyChanged -= ObservedSettingsOnPropertyChanged;

        _observedSettings = settings;

        if (_observedSettings != null)
            _observedSettings.PropertyChanged += ObservedSettingsOnPropertyChanged;

        UpdateSelectedLanguageFromStore();
    }

    private void ObservedSettingsOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the Language property triggers the refresh: selection, then tick, then top-bar
        // text, then the Discord presence language.
        if (e.PropertyName != nameof(DTO.Settings.Language))
            return;

        RunOnUi(() =>
        {
            UpdateSelectedLanguageFromStore();
            LocalizationTick++;
            RefreshTopBarLocalization();
            _discordLanguageRefresher.RefreshLanguage();
        });
    }

    private void UpdateSelectedLanguageFromStore()
    {
        try
        {
            var desired = _languageManager.GetStoredLanguageCode();
            // Unlike InitializeLanguages there is no built-in fallback, so an empty list leaves
            // the selection as it was; the property is assigned only when the code actually
            // differs, avoiding redundant notifications.
            var lang = AvailableLanguages.FirstOrDefault(x => x.Code == desired) ?? AvailableLanguages.FirstOrDefault();
            if (lang != null && SelectedLanguage?.Code != lang.Code)
                SelectedLanguage = lang;
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void ToggleNav()
    {
        IsNavExpanded = !IsNavExpanded;
    }

    /// <summary>
    /// The command returns a completed task to keep an async command shape, and
    /// OnSelectedSectionChanged then collapses the nav.
    /// </summary>
    [RelayCommand]
    private Task Navigate(MainSection section)
    {
        SelectedSection = section;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Choosing any section collapses an expanded navigation panel.
    /// </summary>
    partial void OnSelectedSectionChanged(MainSection value)
    {
        if (IsNavExpanded)
            IsNavExpanded = false;
    }

    partial void OnCurrentServerListModeChanged(ServerListMode value)
    {
        OnPropertyChanged(nameof(ServerListTitle));
        OnPropertyChanged(nameof(ServerListEmptyMessage));
        OnPropertyChanged(nameof(ShowHistoryChooseServerPrompt));

        // News mode starts the news load and skips the server reload; every other mode asks the
        // manager to load servers for the new mode.
        if (value == ServerListMode.News)
        {
            _ = EnsureNewsLoadedAsync();
            return;
        }

        UpdatePopularServersAsync();
    }

    partial void OnIsModsUpdatingChanged(bool value)
    {
        NotifyStatusBarTextChanged();
    }

    partial void OnStatusMessageChanged(string value)
    {
        NotifyStatusBarTextChanged();
    }

    [RelayCommand]
    private void ShowNews()
    {
        CurrentServerListMode = ServerListMode.News;
    }

    [RelayCommand]
    private void OpenNewsItem(DayZNewsItem? item)
    {
        if (item == null)
            return;
        if (string.IsNullOrWhiteSpace(item.Url))
            return;

        OpenUrl(item.Url);
    }

    [RelayCommand]
    private void OpenAllUpdates()
    {
        OpenUrl("https://store.steampowered.com/news/app/221100");
    }

    /// <summary>
    /// The guard skips work after a successful load and while a load is running, and the request
    /// asks for at most 10 items.
    /// </summary>
    private async Task EnsureNewsLoadedAsync()
    {
        if (_newsLoaded || IsNewsLoading)
            return;

        try
        {
            IsNewsLoading = true;
            NewsLoadError = null;

            var res = await _newsManager.LoadLatestAsync(10);
            NewsItems.Clear();
            foreach (var it in res.Items)
                NewsItems.Add(it);

            // With no items, the result's error or a default text is shown and the flag stays
            // false so a later visit retries; with items, the flag is set only when no error came
            // back, so partial results are shown and still retried later.
            if (NewsItems.Count == 0)
            {
                NewsLoadError = res.Error ?? "Failed to load news";
                _newsLoaded = false;
            }
            else
            {
                _newsLoaded = string.IsNullOrWhiteSpace(res.Error);
                if (!_newsLoaded)
                    NewsLoadError = res.Error;
            }
        }
        catch
        {
            // An exception behaves like an empty result: default error text and a retry on the
            // next visit.
            NewsLoadError = "Failed to load news";
            _newsLoaded = false;
        }
        finally
        {
            IsNewsLoading = false;
        }
    }

    public string ServerListTitle
    {
        get
        {
            // The discard arm covers values outside the four defined modes and falls back to the
            // popular title.
            return CurrentServerListMode switch
            {
                ServerListMode.Popular => "POPULAR SERVERS",
                ServerListMode.Favorites => "FAVORITES",
                ServerListMode.History => "LAST PLAYED",
                ServerListMode.News => "NEWS",
                _ => "POPULAR SERVERS"
            };
        }
    }

    public string ServerListEmptyMessage
    {
        get
        {
            // While the browser is loading or has loaded nothing, its own status text wins; only
            // once servers exist do the Favorites and History modes get their own empty-list text.
            if (ServerBrowser.IsLoading)
                return ServerBrowser.StatusMessage;

            if (ServerBrowser.TotalServersLoaded <= 0)
                return ServerBrowser.StatusMessage;

            return CurrentServerListMode switch
            {
                ServerListMode.Favorites => "You haven't chosen your favorite server yet",
                ServerListMode.History => "You haven't logged into the servers yet",
                _ => ServerBrowser.StatusMessage
            };
        }
    }

    /// <summary>
    /// True only in History mode after servers have loaded and when the history list is still
    /// empty.
    /// </summary>
    public bool ShowHistoryChooseServerPrompt =>
        CurrentServerListMode == ServerListMode.History &&
        !ServerBrowser.IsLoading &&
        ServerBrowser.TotalServersLoaded > 0 &&
        PopularServers.Count == 0;

    /// <summary>
    /// Counts incoming popular-list messages, so each queued UI update can tell whether a newer one
    /// arrived after it.
    /// </summary>
    private int _popularUpdateSeq;

    private void OnPopularServersUpdated(object recipient, PopularServersUpdatedMessage message)
    {
        // When updates 5 and 6 are both queued, the counter reads 6 by the time update 5 runs, so
        // 5 returns without touching the list and a stale result cannot overwrite a newer one.
        var seq = Interlocked.Increment(ref _popularUpdateSeq);
        RunOnUi(() =>
        {
            if (seq != _popularUpdateSeq)
                return;

            // An identical sequence, compared element by element with Equals, is left untouched,
            // avoiding a reset and re-add of the same items; the totals are updated either way.
            if (!PopularServers.SequenceEqual(message.Servers))
            {
                PopularServers.Clear();
                foreach (var server in message.Servers)
                    PopularServers.Add(server);
            }
            TotalServers = message.TotalServers;
            TotalPlayersOnline = message.TotalPlayersOnline;
            OnPropertyChanged(nameof(ShowHistoryChooseServerPrompt));
        });
    }

    private void ServerStoreOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ServerStore.SelectedServer)) OnPropertyChanged(nameof(SelectedServer));
    }

    private void ServersOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // After any change to the loaded servers the promoted list is rebuilt and the last-server
        // restore is attempted again.
        UpdatePopularServersAsync();
        _lastServerRestoreManager.TryApply();
    }

    /// <summary>
    /// The result does not come back through this method; it arrives later as a
    /// PopularServersUpdatedMessage, which is why most callers discard the task.
    /// </summary>
    private async Task UpdatePopularServersAsync()
    {
        await _promotedServersManager.LoadPopularServers(CurrentServerListMode);
    }

    [RelayCommand]
    private void ShowPopularServers()
    {
        CurrentServerListMode = ServerListMode.Popular;
    }

    [RelayCommand]
    private void ShowFavoriteServers()
    {
        CurrentServerListMode = ServerListMode.Favorites;
    }

    [RelayCommand]
    private void ShowHistoryServers()
    {
        CurrentServerListMode = ServerListMode.History;
    }

    [RelayCommand]
    private void SelectServer(DayZServer? server)
    {
        if (server == null) return;

        // A different previously selected server is collapsed first, so at most one card stays
        // open; Equals decides sameness, so an equal instance counts as the same server.
        if (_serverStore.SelectedServer != null && !_serverStore.SelectedServer.Equals(server))
        {
            _serverStore.SelectedServer.IsExpanded = false;
            _serverStore.SelectedServer.IsModsExpanded = false;
        }

        var opening = !server.IsExpanded;

        server.IsExpanded = opening;
        if (!opening) server.IsModsExpanded = false;
        _serverStore.SelectedServer = opening ? server : null;
    }

    [RelayCommand]
    private async Task ToggleFavorite(DayZServer? server)
    {
        if (server == null) return;

        // The flag is flipped locally before the manager saves it, and the list then reloads for
        // the current mode, so in Favorites an unfavorited server drops out.
        server.IsFavorite = !server.IsFavorite;
        await _promotedServersManager.ToggleFavoriteAsync(server);
        UpdatePopularServersAsync();
    }

    public bool IsServerFavorite(string address)
    {
        return _promotedServersManager.IsServerFavorite(address);
    }

    public async Task Load()
    {
        _logger.LogInformation("Main window load started");
        // Popular servers are loaded and awaited first whatever the mode, then the current mode
        // reloads and the restore request starts, neither awaited, before auto-connect is awaited
        // last.
        await _promotedServersManager.LoadPopularServers(ServerListMode.Popular);
        UpdatePopularServersAsync();
        _lastServerRestoreManager.RequestRestoreAsync();
        await _autoConnectManager.TryAutoConnectAsync();
    }

    /// <summary>
    /// The avatar is loaded only on becoming ready and only if none was loaded before, so it is
    /// fetched once.
    /// </summary>
    private void SteamReadyStateChanged(object recipient, SteamReadyStateChangedMessage message)
    {
        RunOnUi(() =>
        {
            IsSteamReady = message.Value;
            if (message.Value && SteamAvatarSource == null)
                _ = LoadSteamAvatarAsync();
        });
    }

    private void DayzProcessStateChanged(object recipient, DayzProcessStateChangedMessage message)
    {
        // IsDayZRunning is updated through the UI queue, while the launched server is cleared and
        // the presence updated at once on the calling thread.
        RunOnUi(() => { IsDayZRunning = message.Value; });
        HandleDayzProcessStateChanged(message.Value);

        // Crosshair rules: game exited allows it; running with a launched server allows it unless
        // that server has a NoCrosshair tag whose value is true; running with no launched server
        // disallows it.
        if (!message.Value)
        {
            _messenger.Send(new AllowCrosshairMessage(true));
            return;
        }

        var launchedServer = _serverStore.LaunchedServer;
        if (launchedServer != null)
        {
            var noCrosshairTag = launchedServer.Tags.Where(t => t.Property == TagType.NoCrosshair)
                ?.FirstOrDefault();
            if (noCrosshairTag != null)
                _messenger.Send(new AllowCrosshairMessage(!noCrosshairTag.Value.Value));
            else
                _messenger.Send(new AllowCrosshairMessage(true));
        }
        else
        {
            _messenger.Send(new AllowCrosshairMessage(false));
        }
    }

    private void HandleDayzProcessStateChanged(bool value)
    {
        // The launched server is cleared on exit, so the presence is then the main-window one.
        if (!value)
            _serverStore.LaunchedServer = null;

        // While a launched server is known the presence shows that server; otherwise the default
        // activity is used.
        if (_serverStore.LaunchedServer != null)
            _discordManager.UpdateDiscordActivity(_serverStore.LaunchedServer);
        else
            _discordManager.UpdateDiscordActivity();
    }

    private void ServerAvailabilityChanged(object recipient, ServerAvailabilityChangedMessage message)
    {
        RunOnUi(() => { IsServerReady = message.Value; });
    }

    /// <summary>
    /// StatusMessage moves through the initializing text and ends on "Application ready", which
    /// also replaces the mods-loaded text set by RefreshTopBarLocalization just before it.
    /// </summary>
    public async Task WindowInit()
    {
        try
        {
            IsInitializing = true;
            StatusMessage = "Initializing application...";
            NotifyServerListStateChanged();

            // Without settings the language falls back to en-US.
            LocalizationManager.SetLanguage(_settingsStore.Settings?.Language ?? "en-US");
            RefreshTopBarLocalization();
            StatusMessage = "Application ready";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during application initialization");
            StatusMessage = "Initialization error";
        }
        finally
        {
            // IsInitializing is cleared in finally, so a failure cannot leave it set.
            IsInitializing = false;
        }
    }

    /// <summary>
    /// These three are computed on every read by the status-bar manager, so they change only when
    /// NotifyStatusBarTextChanged raises them.
    /// </summary>
    public string StatusBarPrimaryText => _statusBarManager.GetPrimaryText(StatusMessage, IsModsUpdating);

    public string StatusBarSecondaryText => _statusBarManager.GetSecondaryText(StatusMessage, IsModsUpdating);

    public bool StatusBarHasSecondaryText => _statusBarManager.HasSecondaryText(StatusMessage, IsModsUpdating);

    private void RefreshTopBarLocalization()
    {
        // While mods are updating, StatusMessage is left alone so the progress text is not
        // replaced.
        if (!IsModsUpdating)
            StatusMessage = _statusBarManager.GetModsLoadedText();
        _statusBarManager.RefreshLocalization(IsModsUpdating);
        NotifyStatusBarTextChanged();
    }

    [RelayCommand]
    private async Task Play()
    {
        try
        {
            // A selected server means connecting to it and skipping the plain launch; with none
            // selected the game is started without a server.
            if (_serverStore.SelectedServer != null)
            {
                await _serverConnectionService.ConnectToServer(_serverStore.SelectedServer);
                return;
            }

            await _dayZLaunchService.LaunchDayZ();
        }
        catch (Exception ex)
        {
            // Failures of either path are logged and not rethrown, which keeps the command usable.
            _logger.LogError(ex, "Play action failed");
        }
    }

    private void OnWorkshopDownloadProgress(object recipient, ModDownloadProgressMessage message)
    {
        RunOnUi(() =>
        {
            // A downloading message records the latest byte counts for its id, and a finished one
            // moves its total into the completed sums; a finished id that is not active changes
            // nothing except the recalculation below.
            if (message.IsDownloading)
                _activeDownloads[message.PublishedFileId] = (message.BytesDownloaded, message.BytesTotal);
            else if (_activeDownloads.Remove(message.PublishedFileId, out var completed))
            {
                _completedDownloadCount++;
                _completedDownloadBytes += completed.Total;
            }

            // When nothing is active any more the batch ends, and every counter and the status-bar
            // info are reset.
            if (_activeDownloads.Count == 0)
            {
                IsModsUpdating = false;
                ModsUpdateProgress = 0;
                _completedDownloadCount = 0;
                _completedDownloadBytes = 0;
                _statusBarManager.ClearModsUpdatingInfo();
                return;
            }

            IsModsUpdating = true;
            // Progress covers the whole batch: one finished 50 MB mod plus an active one at 25 of
            // 50 MB gives 75 of 100 MB, so 75 percent with 2 mods of which 1 is done.
            long totalDownloaded = _completedDownloadBytes;
            long totalBytes = _completedDownloadBytes;
            foreach (var (dl, tot) in _activeDownloads.Values)
            {
                totalDownloaded += dl;
                totalBytes += tot;
            }

            // Multiplying before dividing keeps precision, the integer division truncates so 74.9
            // percent shows as 74, and a zero total yields 0 rather than dividing by zero.
            ModsUpdateProgress = totalBytes > 0 ? (int)(totalDownloaded * 100L / totalBytes) : 0;
            _statusBarManager.UpdateModsUpdatingInfo(
                _completedDownloadCount + _activeDownloads.Count,
                _completedDownloadCount,
                ModsUpdateProgress,
                totalDownloaded / (1024.0 * 1024.0),
                totalBytes / (1024.0 * 1024.0));
        });
    }

    [RelayCommand]
    private void ToggleWelcomeMessage()
    {
        IsWelcomeMessageVisible = !IsWelcomeMessageVisible;
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        OpenUrl("https://launcher.example/");
    }

    [RelayCommand]
    private void OpenDiscord()
    {
        OpenUrl("https://discord.gg/example-invite");
    }

    [RelayCommand]
    private void OpenSupport()
    {
        OpenUrl("https://boosty.to/example-support");
    }

    [RelayCommand]
    private void OpenSteam()
    {
        OpenUrl("steam://run/221100");
    }

    [RelayCommand]
    private void OpenSteamProfile()
    {
        // The profile URL exists only after LoadSteamAvatarAsync has read the Steam identity.
        if (!string.IsNullOrEmpty(SteamProfileUrl))
            OpenUrl(SteamProfileUrl);
    }

    [RelayCommand]
    private void ToggleStartupSettings()
    {
        IsStartupSettingsOpen = !IsStartupSettingsOpen;
    }

    [RelayCommand]
    private async Task ToggleNoSplash()
    {
        // Each toggle here flips one flag on the shared settings object, saves it, and raises
        // CurrentSettings because the object reference itself does not change; with no settings
        // loaded it does nothing.
        if (_settingsStore.Settings == null) return;
        _settingsStore.Settings.NoSplash = !_settingsStore.Settings.NoSplash;
        await _settingsService.SaveAsync(_settingsStore.Settings);
        OnPropertyChanged(nameof(CurrentSettings));
    }

    [RelayCommand]
    private async Task ToggleNoBenchmark()
    {
        if (_settingsStore.Settings == null) return;
        _settingsStore.Settings.NoBenchmark = !_settingsStore.Settings.NoBenchmark;
        await _settingsService.SaveAsync(_settingsStore.Settings);
        OnPropertyChanged(nameof(CurrentSettings));
    }

    [RelayCommand]
    private async Task ToggleWindowMode()
    {
        if (_settingsStore.Settings == null) return;
        _settingsStore.Settings.WindowMode = !_settingsStore.Settings.WindowMode;
        await _settingsService.SaveAsync(_settingsStore.Settings);
        OnPropertyChanged(nameof(CurrentSettings));
    }

    [RelayCommand]
    private async Task ToggleDisableBattlEye()
    {
        if (_settingsStore.Settings == null) return;
        _settingsStore.Settings.DisableBattlEye = !_settingsStore.Settings.DisableBattlEye;
        await _settingsService.SaveAsync(_settingsStore.Settings);
        OnPropertyChanged(nameof(CurrentSettings));
    }

    [RelayCommand]
    private Task OpenSettingsWindow()
    {
        // Closes the startup panel and switches section, and OnSelectedSectionChanged then
        // collapses the nav as well.
        IsStartupSettingsOpen = false;
        SelectedSection = MainSection.Settings;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void CopyServerAddress(string? address)
    {
        // Null, empty or whitespace addresses are ignored, and Clipboard.SetText needs an STA
        // thread such as the WPF UI thread.
        if (!string.IsNullOrWhiteSpace(address))
        {
            System.Windows.Clipboard.SetText(address);
            _logger.LogInformation("Server address copied to clipboard: {Address}", address);
        }
    }

    private static void OpenUrl(string url)
    {
        ExternalLink.TryOpen(url);
    }

    private static string GetAppVersion()
    {
        // The entry assembly can be null, so the executing assembly is used in its place.
        var asm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        var infoVersion =
            asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        // Without an informational version the assembly version is used, and "Unknown" when even
        // that is missing.
        if (string.IsNullOrWhiteSpace(infoVersion))
            return asm.GetName().Version?.ToString() ?? "Unknown";

        // Anything after a '+' in the informational version is build metadata and is cut off, so a
        // value like X+Y yields X.
        return infoVersion.Split('+')[0];
    }
}
