/*
 * Copies every entry from the server history service into the store's Adresses collection when
 * Initialize is awaited. Entries are appended without clearing the collection first.
 */
using DraneLix.Services;

namespace DraneLix.Services
{
    public class HistoryLoader
    {
        private readonly ServerHistoryService _historyService;
        private readonly ServerHistoryStore _historyStore;

        public HistoryLoader(
            ServerHistoryService historyService,
            ServerHistoryStore historyStore)
        {
            _historyService = historyService;
            _historyStore = historyStore;
        }

        public async Task Initialize()
        {
            var history = await _historyService.GetAllAsync();
            foreach (var e in history)
            {
                _historyStore.Adresses.Add(e);
            }
        }
    }
}
