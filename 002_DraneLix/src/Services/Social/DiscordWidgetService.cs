/*
 * Drives the Discord rich presence. It shows a localized player count, the server name and a
 * connect button while a server is given, and a localized in-menu state otherwise. Initialize must
 * run first; until then, UpdateActivity and SetEnabled return without doing anything.
 */
using DiscordRPC;
using DraneLix.DTO;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Social;

public class DiscordWidgetService(ILogger logger) : IDiscordWidgetService, IDisposable {
    private readonly ILogger _logger = logger;
    private DiscordRpcClient? _client;

    public void Initialize() {
        _client = new DiscordRpcClient("YOUR_DISCORD_APPLICATION_ID");
        _client.Logger = new DiscordLoggerAdapter(_logger);

        _client.Initialize();
    }

    public void UpdateActivity(DayZServer? server) {
        if (_client == null) return;

        RichPresence presence;

        if (server != null) {
            // The format gets players and max players, for example 34 and 60.
            var playersStr = LocalizationManager.GetString("Discord_Players", server.Players, server.MaxPlayers);
            var connectStr = LocalizationManager.GetString("Discord_Connect");

            presence = new RichPresence {
                State = playersStr,
                Details = server.Name,
                Buttons = [
                    new Button {
                        // The label comes from localization, and the link is a fixed prefix with
                        // the server address appended.
                        Label = connectStr,
                        Url = "https://launcher.example/connect/" + server.Address
                    }
                ]
            };
        }
        else {
            var menuStr = LocalizationManager.GetString("Discord_InMenu");

            // The menu presence has empty Details and no buttons.
            presence = new RichPresence {
                State = menuStr,
                Details = ""
            };
        }

        _client.SetPresence(presence);
    }

    public void UpdateActivity() {
        UpdateActivity(null);
    }

    public void SetEnabled(bool enabled) {
        if (_client == null) return;

        if (enabled && _client.CurrentPresence == null) {
            // Если нет сервера, ставим default/пустой стейт
            UpdateActivity(null);
            return;
        }

        // Disabling clears the presence by passing null; enabling while a presence already exists
        // leaves it unchanged.
        if (!enabled) _client.SetPresence(null);
    }

    public void Dispose() {
        _client?.Dispose();
    }
}
