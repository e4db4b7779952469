using DraneLix.Services;
using DraneLix.Services.API;
using DraneLix.Services.Bootstrap;
using DraneLix.Services.Dayz;
using DraneLix.Services.Social;
using DraneLix.Services.stores;
using DraneLix.Services.WindowServices;
using Microsoft.Extensions.Logging;

namespace DraneLix.Managers;

/// <summary>
///     Реализация менеджера запуска для обработки полной инициализации приложения.
///     Управляет фазами до/после UI: инициализация, настройка
///     окружения, регистрация обработчиков исключений, предварительный запуск окон
///     с работающими внутри сервисами.
/// </summary>
public sealed class StartupManager : IStartupManager
{
    private readonly IAdminSetuperService _adminSetuperService;
    private readonly IDayzProcessMonitor _dayzProcessMonitor;
    private readonly IDiscordWidgetService _discordWidgetService;
    private readonly IGlobalExceptionRegisterer _exceptionRegisterer;
    private readonly IFavoriteServersService _favoriteServersService;
    private readonly FavoriteServersStore _favoriteServersStore;
    private readonly ServerHistoryService _historyService;
    private readonly ServerHistoryStore _historyStore;

    private readonly ILanguageSetuper _languageSetuper;

    private readonly ILoadingWindowService _loadingWindowService;
    private readonly ILogger<IStartupManager> _logger;
    private readonly INicknameService _nicknameService;
    private readonly IServerHealthChecker _serverHealthChecker;
    private readonly SettingsLoader _settingsLoader;

    // сторы
    private readonly SettingsService _settingsService;
    private readonly SettingsStore _settingsStore;
    private readonly IStartupSteamVerificator _startupSteamVerificator;

    /// <param name="loadingWindowService">Управляет отображением окна загрузки и его обновлениями</param>
    /// <param name="serverHealthChecker">Периодически проверяет состояние сервера (онлайн/оффлайн) и другие связанные метрики</param>
    /// <param name="dayzProcessMonitor">Отслеживает процесс DayZ и обрабатывает поведение при старте/закрытии игры</param>
    /// <param name="nicknameService">Читает, проверяет и сохраняет никнейм пользователя; может бросить окно ввода никнейма на UI </param>
    /// <param name="favoriteServersStore">Загружает/кээширует список избранных серверов при запуске</param>
    /// <param name="favoriteServersService">Сервис для работы с избранными серверами статус-бара в UI (чтение/запись избранных)</param>
    /// <param name="historyStore"> Загружает/кээширует историю серверов при запуске</param>
    /// <param name="historyService"> Сервис для работы с историей серверов статус-бара в UI (чтение/запись истории)</param>
    /// <param name="settingsLoader">Загружает/кээширует настройки из локального storage в бэке для быстрого доступа</param>
    /// <param name="settingsStore">Хранит уже загруженные настройки; предоставляет доступ к текущим опциям UI и бэк-сервисам</param>
    /// <param name="settingsService">Сервис для работы с настройками статус-бара в UI (чтение/запись настроек)</param>
    /// <param name="startupSteamVerificator">Проверяет готовность Steam до продолжения запуска</param>
    /// <param name="languageSetuper">Применяет выбранный язык интерфейса и синхронизирует ресурсы локализации</param>
    /// <param name="adminSetuperService">Выполняет явный запрос UAC и пере-запускает приложение с ролью администратора</param>
    /// <param name="logger">Типизированный логгер для вывода информации запуска</param>
    /// <param name="exceptionRegisterer">Регистрирует глобальные обработчики исключений</param>
    /// <param name="discordWidgetService">Управляет Discord релейтед-сервисом</param>
    public StartupManager(
        ILogger<IStartupManager> logger,
        IGlobalExceptionRegisterer exceptionRegisterer,
        IAdminSetuperService adminSetuperService,
        ILanguageSetuper languageSetuper,
        IStartupSteamVerificator startupSteamVerificator,
        SettingsService settingsService,
        SettingsStore settingsStore,
        SettingsLoader settingsLoader,
        ServerHistoryService historyService,
        ServerHistoryStore historyStore,
        IFavoriteServersService favoriteServersService,
        FavoriteServersStore favoriteServersStore,
        INicknameService nicknameService,
        ILoadingWindowService loadingWindowService,
        IDayzProcessMonitor dayzProcessMonitor,
        IServerHealthChecker serverHealthChecker,
        IDiscordWidgetService discordWidgetService)
    {
        _logger = logger;
        _exceptionRegisterer = exceptionRegisterer;
        _adminSetuperService = adminSetuperService;
        _languageSetuper = languageSetuper;
        _startupSteamVerificator = startupSteamVerificator;
        _settingsService = settingsService;
        _settingsStore = settingsStore;
        _settingsLoader = settingsLoader;
        _historyService = historyService;
        _historyStore = historyStore;
        _favoriteServersService = favoriteServersService;
        _favoriteServersStore = favoriteServersStore;
        _nicknameService = nicknameService;
        _loadingWindowService = loadingWindowService;
        _dayzProcessMonitor = dayzProcessMonitor;
        _serverHealthChecker = serverHealthChecker;
        _discordWidgetService = discordWidgetService;
    }

    /// <summary>
    ///     Выполняет подготовительные действия перед запуском пользовательского интерфейса.<br />
    ///     Процессы, запускаемые на данном этапе:<br />
    ///     - Регистрация обработки исключений<br />
    ///     - Настройка прав администратора<br />
    ///     - Загрузка настроек<br />
    ///     - Инициализация локализации<br />
    ///     - Загрузка истории серверов<br />
    ///     - Загрузка избранных серверов<br />
    ///     - Инициализация Discord<br />
    ///     - Запуск проверки состояния сервера<br />
    ///     - Проверка никнейма<br />
    ///     - Проверка запуска Steam
    /// </summary>
    /// <param name="ct"></param>
    /// <returns>Возвращает ник при успешной инициализации, <c>null</c>, если ник не получен</returns>
    public async Task<string?> BeforeUiSpawn(CancellationToken ct = default)
    {
        // Progress is a percentage that only rises from 0 to 100. Pairs such as 55 then 58 just
        // advance the bar between steps. 100 is reached only when a nickname was obtained.
        _loadingWindowService.SetProgress(0);

        // 1) Регистрация обработчиков исключений
        _exceptionRegisterer.Register();
        // Handlers are registered first so that exceptions from every later startup step reach
        // them.
        _loadingWindowService.SetProgress(7);

        // 2) Установщик администратора
        _adminSetuperService.LaunchSetup();
        _loadingWindowService.SetProgress(12);


        _loadingWindowService.SetProgress(15);

        // 3) Загрузка настроек
        await _settingsLoader.Initialize();
        // Settings must be loaded before this point, because the language choice and the Discord
        // widget check below read _settingsStore.Settings.

        // The launcher renders in software from here on when the setting asks for it.
        if (_settingsStore.Settings?.DisableUiHardwareAcceleration == true)
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        _loadingWindowService.SetProgress(35);

        // 4) Установка локализации
        var lang = _settingsStore.Settings?.Language ?? "en-US";
        // lang falls back to en-US when Settings or its Language is null. It is captured here but
        // only applied at step 11, after history, favourites and Discord are set up.
        await _languageSetuper.SetupLocalization();
        _loadingWindowService.SetProgress(55);
        _loadingWindowService.SetProgress(58);

        // 9) Загрузка истории
        await new HistoryLoader(_historyService, _historyStore)
            .Initialize();
        _loadingWindowService.SetProgress(75);
        _loadingWindowService.SetProgress(78);

        // 10) Загрузка избранных серверов
        await new FavoriteServersLoader(_favoriteServersService, _favoriteServersStore)
            .Initialize();
        _loadingWindowService.SetProgress(90);

        _discordWidgetService.Initialize();
        // Initialize always runs. The activity is updated only when settings exist and
        // DiscordWidget is true.
        if (_settingsStore.Settings != null && _settingsStore.Settings.DiscordWidget)
            _discordWidgetService.UpdateActivity();

        _loadingWindowService.SetProgress(94);

        // 11) Применение языка
        LocalizationManager.SetLanguage(lang);
        _loadingWindowService.SetProgress(95);

        // 13) Запуск проверки состояния сервера
        _serverHealthChecker.StartServerHealthCheck();
        _loadingWindowService.SetProgress(97);

        // ct is honoured here, so cancelling it throws out of this method before the nickname
        // step.
        await Task.Delay(100, ct);
        _loadingWindowService.SetProgress(99);

        // 14) Проверка никнейма
        var nickname = await EnsureNickname(ct);
        // With no nickname, the Steam check and the final 100% are skipped and null is returned to
        // the caller.
        if (nickname == null)
            return null;

        // 15) Проверка Steam
        if (!_startupSteamVerificator.VerifySteam())
            return null;

        _loadingWindowService.SetProgress(100);
        return nickname;
    }

    /// <summary>
    ///     Выполняет действия после запуска UI. Запускает мониторинг процесса DayZ.
    /// </summary>
    public Task<string?> AfterUiSpawn(CancellationToken ct = default)
    {
        // 16) Мониторинг запуска/выхода DayZ
        _dayzProcessMonitor.StartDayZRunningMonitor();

        // The monitor is started synchronously, and the result is always null.
        return Task.FromResult<string?>(null);
    }


    /// <summary>
    ///     Проверяет, есть ли у пользователя сохраненный никнейм.
    ///     Если ника нет, показывает окно загрузки для ввода никнейма.
    /// </summary>
    private async Task<string?> EnsureNickname(CancellationToken ct)
    {
        var storedNickname = _nicknameService.GetStored();
        // A stored nickname that is valid after normalization skips the prompt entirely.
        var normalized = _nicknameService.GetNormalized(storedNickname);

        if (_nicknameService.IsValid(normalized))
        {
            // Persist the normalized value if it differs from the stored one
            if (!string.Equals(storedNickname, normalized, StringComparison.Ordinal))
            {
                // The comparison is ordinal, so any difference, even of letter case, counts. The
                // raw stored value goes to SetAsync, and its return value, not normalized, is what
                // the caller receives.
                var sanitisedExisting =
                    await _nicknameService.SetAsync(storedNickname, true, true, ct);
                _logger.LogInformation(
                    "Using stored nickname '{Nickname}' (normalized from '{Stored}') (skipping prompt)",
                    sanitisedExisting, storedNickname);
                return sanitisedExisting;
            }

            _logger.LogInformation("Using stored nickname '{Nickname}' (skipping prompt)", normalized);
            return normalized;
        }

        // нет — переключаемся на «Welcome, ...» и ждём Continue;
        _loadingWindowService.SetNickname(_settingsStore.Settings?.Nickname);
        _loadingWindowService.TransitionToWelcome();

        // Ждём завершения ввода но отключаем CT, чтобы задача никогда не отменялась внутри WaitForContinueAsync
        string input;
        try
        {
            _logger.LogInformation("Waiting for user nickname (CONTINUE)...");
            input = await _loadingWindowService.WaitForContinueAsync(default);
            _logger.LogInformation("Nickname received: '{Nickname}'", input);
        }
        catch (TaskCanceledException)
        {
            // The fallback is the same stored value that failed validation above, and it still
            // passes through SetAsync like typed input.
            input = storedNickname;
            _logger.LogWarning(
                "Nickname entry cancelled unexpectedly; continuing with stored nickname '{Nickname}'", input);
        }

        // Нормализуем и сохраняем финальное значение
        var final = await _nicknameService.SetAsync(input, true, true, ct);
        _logger.LogInformation("Effective nickname: '{Nickname}'", final);
        return final;
    }
}
