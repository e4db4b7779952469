/*
 * Holds a set of server address strings, with duplicates ignored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace DraneLix.Services;

public class ServerHistoryStore : ObservableObject
{
    public HashSet<string> Adresses = new HashSet<string>();
}
