/*
 * Checks that DiscordManager forwards presence updates to the widget service only while the
 * DiscordWidget setting is on. The setting is read from the shared SettingsStore at each call, so
 * flipping it takes effect at once.
 */
using DraneLix.DTO;
using DraneLix.Managers;
using DraneLix.Services.Social;
using DraneLix.Services.stores;

namespace DraneLix.Tests;

public class DiscordTests
{
    [Fact]
    public void ManagerSendsPresenceOnlyWhileTheSettingIsOn()
    {
        var widget = new FakeWidget();
        var store = new SettingsStore { Settings = Settings.Defaults() };
        var manager = new DiscordManager(widget, store);
        var server = new DayZServer { Name = "Chernarus #1" };

        // While the setting is off, neither the server update nor the menu update reaches the
        // widget.
        store.Settings.DiscordWidget = false;
        manager.UpdateDiscordActivity(server);
        manager.UpdateDiscordActivity();
        Assert.Empty(widget.Sent);

        store.Settings.DiscordWidget = true;
        manager.UpdateDiscordActivity(server);
        manager.UpdateDiscordActivity();
        // The server form records the server's name, and the no-argument form records "menu".
        Assert.Equal(["Chernarus #1", "menu"], widget.Sent);
    }

    /// <summary>
    /// Records each update in Sent instead of contacting Discord.
    /// </summary>
    private sealed class FakeWidget : IDiscordWidgetService
    {
        public List<string> Sent { get; } = [];

        public void Initialize() { }
        public void UpdateActivity(DayZServer server) => Sent.Add(server.Name);
        public void UpdateActivity() => Sent.Add("menu");
        public void SetEnabled(bool enabled) { }
    }
}
