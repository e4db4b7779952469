/*
 * Holds one game server's listing data as observable properties, which the MVVM toolkit generates
 * from the private fields so that UI bindings receive change notifications. Computed address
 * strings and the normalized description have no backing field. They stay current because the
 * fields they read also raise them. Fields marked JsonIgnore hold per-view UI state that is kept
 * out of serialized data. Two instances are equal when Ip, QueryPort and GamePort match, and Clone
 * copies the collections so the copy can be changed without touching the original's lists or
 * dictionary.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text;
using System.Text.Json.Serialization;

namespace DraneLix.DTO;

public partial class DayZServer : ObservableObject, ICloneable
{
    [ObservableProperty]
    private int _appId = 221100;

    [ObservableProperty]
    private bool _battleyeEnabled = true;

    [ObservableProperty]
    private int _bots;

    [ObservableProperty]
    private bool? _crosshair;

    /// <summary>
    /// Also raises DescriptionNormalized, because that value is recomputed from Description on
    /// every read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DescriptionNormalized))]
    private string _description = string.Empty;

    [ObservableProperty]
    private List<DlcInfo> _dlCs = [];

    [ObservableProperty]
    private bool? _firstPerson;

    [ObservableProperty]
    private string _gameDir = "dayz";

    /// <summary>
    /// Raises only the two game-port addresses; Address and QueryAddress read QueryPort alone, so
    /// they do not depend on this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameAddress), nameof(DisplayAddress))]
    private ushort _gamePort;

    [ObservableProperty]
    private string _gameType = string.Empty;

    [JsonIgnore]
    [ObservableProperty]
    private bool _hasDetailedInfo;

    /// <summary>
    /// Every computed address starts with Ip and returns an empty string while Ip is blank, so a
    /// change here raises all four.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Address), nameof(QueryAddress), nameof(GameAddress), nameof(DisplayAddress))]
    private string _ip = string.Empty;

    [ObservableProperty]
    private bool _isDedicated = true;

    [JsonIgnore]
    [ObservableProperty]
    private bool _isExpanded;

    [JsonIgnore]
    [ObservableProperty]
    private bool _isFavorite;

    [JsonIgnore]
    [ObservableProperty]
    private bool _isModsExpanded;

    [ObservableProperty]
    private bool _isSecure;

    [ObservableProperty]
    private DateTimeOffset _lastSeen = DateTimeOffset.UtcNow;

    [ObservableProperty]
    private string _map = string.Empty;

    [ObservableProperty]
    private int _maxPlayers;

    [ObservableProperty]
    private List<ModInfo> _mods = [];

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _official;

    [ObservableProperty]
    private Dictionary<string, string> _options = [];

    [ObservableProperty]
    private ServerOs _oS = ServerOs.Linux;

    [ObservableProperty]
    private bool _passwordRequired;

    [ObservableProperty]
    private int? _ping;

    [ObservableProperty]
    private int _playerQueue;

    [ObservableProperty]
    private int _players;

    [ObservableProperty]
    private string _product = "dayz";

    /// <summary>
    /// GameAddress falls back to Address when GamePort is 0, but it is not in this notification
    /// list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Address), nameof(QueryAddress), nameof(DisplayAddress))]
    private ushort _queryPort;

    [ObservableProperty]
    private string _region = string.Empty;

    [ObservableProperty]
    private string? _source;

    [ObservableProperty]
    private ulong _steamId;

    [ObservableProperty]
    private string _time = string.Empty;

    [ObservableProperty]
    private float? _timeAcceleration;

    [ObservableProperty]
    private List<Tag> _tags = [];

    [ObservableProperty]
    private string _version = string.Empty;

    /// <summary>A2S query endpoint (IP:QueryPort). Used for server info/player queries.</summary>
    [JsonIgnore]
    public string Address => !string.IsNullOrWhiteSpace(Ip) ? $"{Ip}:{QueryPort}" : string.Empty;

    /// <summary>Query port endpoint (IP:QueryPort) — explicit querying endpoint.</summary>
    [JsonIgnore]
    public string QueryAddress => !string.IsNullOrWhiteSpace(Ip) ? $"{Ip}:{QueryPort}" : string.Empty;

    /// <summary>Game port endpoint (IP:GamePort). Falls back to Address if GamePort is 0.</summary>
    [JsonIgnore]
    public string GameAddress =>
        !string.IsNullOrWhiteSpace(Ip)
            ? GamePort > 0 ? $"{Ip}:{GamePort}" : Address
            : string.Empty;

    /// <summary>Display format: IP:GamePort (or IP:QueryPort), with the query port in brackets if different.</summary>
    [JsonIgnore]
    public string DisplayAddress
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Ip))
                return string.Empty;

            var address = GamePort > 0 ? $"{Ip}:{GamePort}" : $"{Ip}:{QueryPort}";
            return (QueryPort > 0 && GamePort > 0 && QueryPort != GamePort)
                ? $"{address} [{QueryPort}]"
                : address;
        }
    }

    /// <summary>Removes emoji characters for display-only (does not modify the original Description)</summary>
    [JsonIgnore]
    public string DescriptionNormalized => NormalizeDescription(Description);

    /// <summary>
    /// The explicit interface member hands back the typed Clone, so callers going through
    /// ICloneable get the same copy.
    /// </summary>
    object ICloneable.Clone() => Clone();

    /// <summary>Removes emoji characters for display-only (does not modify the original Description)</summary>
    public static string NormalizeDescription(string description)
    {
        if (string.IsNullOrEmpty(description))
            return string.Empty;

        // Input that is only whitespace trims to nothing and returns empty before the builder is
        // created.
        var trimmed = description.Trim();
        if (trimmed.Length == 0)
            return string.Empty;

        var sb = new StringBuilder(trimmed.Length);

        foreach (char c in trimmed)
        {
            // Scans one UTF-16 char at a time. Each half of a surrogate pair is dropped, which
            // removes every character outside the Basic Multilingual Plane, including most emoji.
            // Format characters such as zero-width joiners are dropped too, and so are control
            // characters, including tabs and newlines. Symbols inside the BMP are kept.
            var cat = char.GetUnicodeCategory(c);
            if (cat is
                        System.Globalization.UnicodeCategory.Control or
                        System.Globalization.UnicodeCategory.Format or
                        System.Globalization.UnicodeCategory.Surrogate)
                continue;

            sb.Append(c);
        }

        // Trims a second time because removed characters can leave whitespace at the ends. For
        // example, "😀 Hello" becomes " Hello" and then "Hello".
        var result = sb.ToString().Trim();
        return result.Length > 0 ? result : string.Empty;
    }

    /// <summary>
    /// Shows the query endpoint from Address, not DisplayAddress.
    /// </summary>
    public override string ToString() =>
        $"{Name} [{Address}] — {Players}/{MaxPlayers} on {Map} | OS={OS}, Secure={IsSecure}, Official={Official}, Mods={Mods.Count}";

    /// <summary>
    /// Identity rests only on the endpoint. Two entries with different names or player counts are
    /// still equal if Ip and both ports match.
    /// </summary>
    public bool Equals(DayZServer? other) =>
        other is not null &&
        (ReferenceEquals(this, other) || (Ip == other.Ip && QueryPort == other.QueryPort && GamePort == other.GamePort));

    public override bool Equals(object? obj) =>
        obj is DayZServer other && Equals(other);

    /// <summary>
    /// Address embeds Ip and QueryPort, so equal instances produce the same Address and therefore
    /// the same hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Address, QueryPort, GamePort);

    /// <summary>
    /// DlCs and Mods entries are cloned one by one, and a null entry becomes a new default
    /// instance. Tags gets a new list that holds the same Tag objects. Options gets a new
    /// dictionary with the same strings. A null collection becomes empty. HasDetailedInfo is not
    /// assigned, so it keeps its default of false.
    /// </summary>
    public DayZServer Clone() =>
        new()
        {
            AppId = AppId,
            BattleyeEnabled = BattleyeEnabled,
            Bots = Bots,
            Crosshair = Crosshair,
            Description = Description,
            DlCs = DlCs == null ? [] : [.. DlCs.Select(x => x?.Clone() ?? new DlcInfo())],
            FirstPerson = FirstPerson,
            GameDir = GameDir,
            GamePort = GamePort,
            GameType = GameType,
            Ip = Ip,
            IsDedicated = IsDedicated,
            IsSecure = IsSecure,
            Official = Official,
            LastSeen = LastSeen,
            Map = Map,
            MaxPlayers = MaxPlayers,
            Mods = Mods == null ? [] : [.. Mods.Select(x => x?.Clone() ?? new ModInfo())],
            Name = Name,
            Options = Options == null ? [] : new Dictionary<string, string>(Options),
            OS = OS,
            PasswordRequired = PasswordRequired,
            Ping = Ping,
            PlayerQueue = PlayerQueue,
            Players = Players,
            Product = Product,
            QueryPort = QueryPort,
            Region = Region,
            Source = Source,
            SteamId = SteamId,
            Time = Time,
            TimeAcceleration = TimeAcceleration,
            Version = Version,
            Tags = Tags == null ? [] : [.. Tags],
            IsExpanded = IsExpanded,
            IsFavorite = IsFavorite,
            IsModsExpanded = IsModsExpanded
        };
}
