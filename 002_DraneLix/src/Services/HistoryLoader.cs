/*
 * Copies every entry returned by the server history service into the history store's Adresses
 * collection, appending to what it already holds.
 */
using DraneLix.Services.db;
using DraneLix.Services.stores;
using DraneLix.Windows;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DraneLix.Services
{
    public class HistoryLoader
    {
        private readonly ServerHistoryService _historyService;
        private readonly ServerHistoryStore _historyStore;

        public HistoryLoader(ServerHistoryService historyService, ServerHistoryStore historyStore)
        {
            _historyService = historyService;
            _historyStore = historyStore;
        }

        public async Task Initialize()
        {
            // Awaited once; the entries are then added one by one in the order the service returns
            // them.
            var hisotories = await _historyService.GetAllAsync();

            foreach (var history in hisotories)
            {
                _historyStore.Adresses.Add(history);
            }
        }
    }
}
