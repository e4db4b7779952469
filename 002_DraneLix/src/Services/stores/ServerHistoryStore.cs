/*
 * Holds server address strings in a set, so duplicate addresses are stored once.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.Services.stores;

public class ServerHistoryStore : ObservableObject {
    public HashSet<string> Adresses = [];

    public ServerHistoryStore() {
    }
}
