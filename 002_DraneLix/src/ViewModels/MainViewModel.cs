/*
 * Coordinates startup of the launcher window. WindowInit runs three loaders in a fixed order
 * (settings, history, favorite servers), building each one on demand from the injected services
 * and stores, and then applies the interface language read from the settings store. Progress is
 * exposed through two bindable properties: a status text updated before each step, and a busy flag
 * held true for the whole run. Any exception stops the remaining steps, is logged and leaves an
 * error status, and the busy flag is cleared either way.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.Services;
using DraneLix.Services.Steamworks;
using Microsoft.Extensions.Logging;

namespace DraneLix.ViewModels;

/// <summary>
/// Главный ViewModel лаунчера, реализует паттерн MVVM с использованием CommunityToolkit.Mvvm
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IFavoriteServersService _favoriteServersService;
    private readonly FavoriteServersStore _favoriteServersStore;
    private readonly ServerHistoryService _historyService;
    private readonly ServerHistoryStore _historyStore;
    private readonly ILogger<MainViewModel> _logger;
    private readonly SettingsService _settingsService;
    private readonly SettingsStore _settingsStore;
    private readonly ISteamWorkshopService _steamWorkshop;
    /// <summary>
    /// The toolkit's source generator turns this field into an IsInitializing property that raises
    /// change notifications; it is true only while WindowInit is running.
    /// </summary>
    [ObservableProperty]
    private bool _isInitializing;

    /// <summary>
    /// Generated StatusMessage property; it starts as "Ready" and is overwritten before each
    /// initialization step.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Ready";

    public MainViewModel(
        SettingsService settingsService,
        SettingsStore settingsStore,
        ISteamWorkshopService steamWorkshop,
        ServerHistoryStore historyStore,
        ServerHistoryService historyService,
        FavoriteServersStore favoriteServersStore,
        IFavoriteServersService favoriteServersService,
        ILogger<MainViewModel> logger)
    {
        _settingsService = settingsService;
        _settingsStore = settingsStore;
        _steamWorkshop = steamWorkshop;
        _historyStore = historyStore;
        _historyService = historyService;
        _favoriteServersStore = favoriteServersStore;
        _favoriteServersService = favoriteServersService;
        _logger = logger;

        _logger.LogInformation("MainViewModel initialized");
    }
    
    /// <summary>
    /// Инициализация окна
    /// </summary>
    public async Task WindowInit()
    {
        // If, for example, the history loader throws, the favorites step and the language switch
        // are skipped, and the status ends as "Initialization error" rather than "Application
        // ready".
        try
        {
            IsInitializing = true;
            StatusMessage = "Initializing application...";

            // Инициализация настроек
            await InitializeSettingsAsync();
            
            // Инициализация истории
            await InitializeHistoryAsync();
            
            // Инициализация избранных серверов
            await InitializeFavoriteServersAsync();

            // Установка языка интерфейса
            LocalizationManager.SetLanguage(_settingsStore.Settings.Language);


            // Reached only after every loader and the language switch have completed without
            // throwing; the language is read from the settings store only once the settings loader
            // has finished.
            StatusMessage = "Application ready";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during application initialization");
            StatusMessage = "Initialization error";
        }
        finally
        {
            // Runs after both success and failure, so the busy flag never stays set.
            IsInitializing = false;
        }
    }
    
    /// <summary>
    /// Only writes a log entry; it contains no await and completes synchronously.
    /// </summary>
    public async Task Load()
    {
        _logger.LogInformation("Load command executed");
    }
    
    #region Инициализация

    private async Task InitializeSettingsAsync()
    {
        StatusMessage = "Loading settings...";
        // A new loader is created on each call and not kept; it receives the settings service, the
        // settings store and the Steam Workshop service.
        var settingsLoader = new SettingsLoader(_settingsService, _settingsStore, _steamWorkshop);
        await settingsLoader.Initialize();
        _logger.LogInformation("Settings initialized");
    }

    private async Task InitializeHistoryAsync()
    {
        StatusMessage = "Loading history...";
        var historyLoader = new HistoryLoader(_historyService, _historyStore);
        await historyLoader.Initialize();
        _logger.LogInformation("History initialized");
    }

    private async Task InitializeFavoriteServersAsync()
    {
        StatusMessage = "Loading favorite servers...";
        var favoriteLoader = new FavoriteServersLoader(_favoriteServersService, _favoriteServersStore);
        await favoriteLoader.Initialize();
        _logger.LogInformation("Favorite servers initialized");
    }
    #endregion
}
