/*
 * Keeps previously used server addresses as a set, so repeated addresses collapse to one entry.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.Services
{
    public class ServerHistoryStore : ObservableObject
    {
        public HashSet<string> Adresses = new HashSet<string>();
    }
}
