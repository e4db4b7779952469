/*
 * Sends the mods manager's messages through a WeakReferenceMessenger to ProgressPanelViewModel and
 * ModsToolbarViewModel, and checks what they show. The toolbar counts from the ModStore's items
 * when it is constructed and again on ModsUpdatedMessage, not when an item's flag changes.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services.stores;
using DraneLix.ViewModels.ModManager;

namespace DraneLix.Tests;

/// <summary>
/// The mods section's receivers of the messages the mods manager sends.
/// </summary>
public class ModsMessagesTests
{
    [Fact]
    public void ProgressPanelAndToolbarFollowTheManagersMessages()
    {
        var messenger = new WeakReferenceMessenger();
        var panel = new ProgressPanelViewModel(messenger);
        var store = new ModStore();
        // null! fills a constructor argument that these tests leave empty.
        var toolbar = new ModsToolbarViewModel(store, null!, messenger);
        var mod = new WorkshopItem { PublishedFileId = 1, IsSubscribed = true, FileSize = 100 };
        store.WorkshopItems.Add(mod);

        messenger.Send(new ModsLoadingStateChangedMessage(true, IsRefresh: true));
        messenger.Send(new ModsOperationErrorMessage("Steam is not ready"));
        messenger.Send(new ModsStatusUpdatedMessage("Error"));
        // The status text and the error text come from separate messages, and both stay set while
        // loading is on.
        Assert.True(panel is { IsLoading: true, StatusText: "Error", ErrorText: "Steam is not ready" });

        // An install sets the item's flags in place, then the manager sends ModsUpdatedMessage.
        mod.IsInstalled = true;
        // Changing the flag alone updates nothing, so the count still reads 0 until the message
        // arrives.
        Assert.Equal(0, toolbar.InstalledModsCount);
        messenger.Send(new ModsUpdatedMessage(ModsUpdateType.Replace));
        Assert.True(toolbar is { InstalledModsCount: 1, TotalSizeBytes: 100 });
    }

    [Fact]
    public void ToolbarBuiltAfterTheModsLoadedCountsThem()
    {
        var store = new ModStore();
        store.WorkshopItems.Add(new WorkshopItem { PublishedFileId = 1, IsSubscribed = true, IsInstalled = true, FileSize = 100 });
        store.WorkshopItems.Add(new WorkshopItem { PublishedFileId = 2, IsSubscribed = true, IsInstalled = true, IsOutdated = true, FileSize = 50 });

        var toolbar = new ModsToolbarViewModel(store, null!, new WeakReferenceMessenger());

        // The outdated mod is counted apart from the installed ones, and its 50 bytes are left out
        // of the total, so the toolbar shows 1 installed and 100 bytes.
        Assert.True(toolbar is { InstalledModsCount: 1, OutdatedModsCount: 1, TotalSizeBytes: 100 });
    }
}
