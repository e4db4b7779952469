/*
 * Keeps an in-memory Lucene index of game server rows and answers filtered searches with lists of
 * server addresses. IndexServers rebuilds the whole index, using CreateServerDocument to turn each
 * row into exact-match string fields, analyzed text fields and numeric fields. SearchServers
 * builds its query with BuildAdvancedServerQuery and BuildTextSearchQuery, and FindServersByMod
 * and FindServersByModName run single-purpose mod lookups. The writer and the SearcherManager stay
 * open for the object's lifetime, searches see only what the last IndexServers call committed, and
 * every search pairs Acquire with Release.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using DraneLix.DTO;
using DraneLix.Servers;

namespace DraneLix.Services
{
    public class LuceneServerIndexService : IDisposable
    {
        /// <summary>
        /// One version value drives the analyzer, the writer config and every parser, so text is
        /// tokenized the same way when indexed and when queried.
        /// </summary>
        private const LuceneVersion LUCENE_VERSION = LuceneVersion.LUCENE_48;

        // Field names
        private const string FIELD_SERVER_ID = "ServerId";
        private const string FIELD_SERVER_NAME = "ServerName";
        /// <summary>
        /// Map and region go into untokenized StringFields after ToLowerInvariant, so a filter only
        /// hits when its value, lowercased the same way, equals the whole stored value.
        /// </summary>
        private const string FIELD_SERVER_MAP = "ServerMap";
        private const string FIELD_SERVER_REGION = "ServerRegion";
        private const string FIELD_SERVER_PLAYERS = "ServerPlayers";
        private const string FIELD_SERVER_MAX_PLAYERS = "ServerMaxPlayers";
        private const string FIELD_SERVER_PING = "ServerPing";
        private const string FIELD_MOD_NAMES = "ModNames";
        private const string FIELD_MOD_IDS = "ModIds";
        private const string FIELD_MOD_COUNT = "ModCount";
        /// <summary>
        /// Boolean flags are stored as the literal strings "true" and "false" and matched with
        /// TermQuery on those exact strings.
        /// </summary>
        private const string FIELD_PASSWORD_REQUIRED = "PasswordRequired";
        private const string FIELD_FIRST_PERSON = "FirstPerson";
        private const string FIELD_BATTLEYE_ENABLED = "BattlEyeEnabled";
        private const string FIELD_SHARD = "Shard";
        private const string FIELD_TIME_OF_DAY = "TimeOfDay";
        private const string FIELD_TIME_ACCELERATION = "TimeAcceleration";
        private const string FIELD_EXPERIMENTAL = "Experimental";
        private const string FIELD_OFFICIAL = "Official";

        private readonly Analyzer _analyzer;
        /// <summary>
        /// The index exists only in memory and nothing survives Dispose, so IndexServers must run
        /// before searches return anything.
        /// </summary>
        private readonly RAMDirectory _indexDirectory;
        /// <summary>
        /// Opened over the directory rather than the writer, so it sees committed data only and
        /// never uncommitted writes.
        /// </summary>
        private SearcherManager _searcherManager;
        private IndexWriter _writer;

        public LuceneServerIndexService()
        {
            _indexDirectory = new RAMDirectory();
            _analyzer = new StandardAnalyzer(LUCENE_VERSION);

            InitializeIndex();
        }

        /// <summary>
        /// Releases the searcher manager before the writer and the directory it reads, then the
        /// analyzer.
        /// </summary>
        public void Dispose()
        {
            _searcherManager?.Dispose();
            _writer?.Dispose();
            _indexDirectory?.Dispose();
            _analyzer?.Dispose();
        }

        private void InitializeIndex()
        {
            var config = new IndexWriterConfig(LUCENE_VERSION, _analyzer)
            {
                OpenMode = OpenMode.CREATE
            };
            _writer = new IndexWriter(_indexDirectory, config);
            // An empty commit gives the directory a readable index; without it the SearcherManager
            // below could not open a reader and construction would fail.
            _writer.Commit();

            _searcherManager = new SearcherManager(_indexDirectory, null);
        }

        /// <summary>
        /// Replaces the whole index with the given servers; there is no per-server update, so
        /// callers pass the full current list each time.
        /// </summary>
        public void IndexServers(IEnumerable<ServerRow> servers)
        {
            if (_writer == null)
            {
                throw new InvalidOperationException("Index writer is not initialized");
            }

            // Because readers see only commits, searches that run between this DeleteAll and the
            // Commit below still get the previous server set, never a half-built one.
            _writer.DeleteAll();

            foreach (var server in servers)
            {
                var doc = CreateServerDocument(server);
                _writer.AddDocument(doc);
            }

            _writer.Commit();
            // MaybeRefresh swaps in a reader over the new commit for later Acquire calls;
            // searchers already acquired keep the old view until released.
            _searcherManager?.MaybeRefresh();
        }

        /// <summary>
        /// Turns one ServerRow into a Document with ServerId holding the address, the only stored
        /// value the searches read back. Null name, map or region becomes an empty string, and a
        /// null mod list counts as zero mods.
        /// </summary>
        private Document CreateServerDocument(ServerRow server)
        {
            var doc = new Document
            {
                new StringField(FIELD_SERVER_ID, server.Address, Field.Store.YES),
                new TextField(FIELD_SERVER_NAME, server.Name ?? string.Empty, Field.Store.YES) { Boost = 3.0f },
                new StringField(FIELD_SERVER_MAP, (server.Map ?? string.Empty).ToLowerInvariant(), Field.Store.YES),
                new StringField(FIELD_SERVER_REGION, (server.Region ?? string.Empty).ToLowerInvariant(), Field.Store.YES),
                new Int32Field(FIELD_SERVER_PLAYERS, server.Server.Players, Field.Store.YES),
                new Int32Field(FIELD_SERVER_MAX_PLAYERS, server.MaxPlayers, Field.Store.YES),
                new Int32Field(FIELD_MOD_COUNT, server.Server.Mods?.Count ?? 0, Field.Store.YES),
                new StringField(FIELD_PASSWORD_REQUIRED, server.Server.PasswordRequired ? "true" : "false", Field.Store.YES),
                new StringField(FIELD_FIRST_PERSON, server.Server.FirstPerson == true ? "true" : "false", Field.Store.YES),
                new StringField(FIELD_BATTLEYE_ENABLED, server.Server.BattleyeEnabled ? "true" : "false", Field.Store.YES),
                new StringField(FIELD_OFFICIAL, server.Server.Official ? "true" : "false", Field.Store.YES)
            };

            // Add time info if available
            if (!string.IsNullOrWhiteSpace(server.Server.Time))
            {
                doc.Add(new StringField(FIELD_TIME_OF_DAY, server.Server.Time, Field.Store.YES));
            }
            if (server.Server.TimeAcceleration.HasValue)
            {
                doc.Add(new Int32Field(FIELD_TIME_ACCELERATION, (int)(server.Server.TimeAcceleration ?? 0), Field.Store.YES));
            }

            // Add mod information with both names and IDs
            if (server.Server.Mods != null && server.Server.Mods.Count > 0)
            {
                // Add mod names
                var modNames = server.Server.Mods
                    .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                    .Select(m => m.Name)
                    .ToList();

                // Names are joined with spaces into one analyzed field, so each word of every mod
                // name becomes its own term; mods with blank names are left out, and if no mod has
                // a name there is no ModNames field.
                if (modNames.Any())
                {
                    var modNamesField = new TextField(FIELD_MOD_NAMES, string.Join(" ", modNames), Field.Store.YES);
                    modNamesField.Boost = 2.0f;
                    doc.Add(modNamesField);
                }

                // Add mod IDs (workshop IDs)
                var modIds = server.Server.Mods
                    .Where(m => m.WorkshopId.HasValue)
                    .Select(m => m.WorkshopId.Value.ToString())
                    .ToList();

                if (modIds.Any())
                {
                    // IDs are joined the same way, and the analyzer splits on the spaces, leaving
                    // one term per workshop ID, which is what the exact TermQuery in
                    // FindServersByMod relies on.
                    var modIdsField = new TextField(FIELD_MOD_IDS, string.Join(" ", modIds), Field.Store.YES);
                    modIdsField.Boost = 2.5f; // Higher boost for mod ID search
                    doc.Add(modIdsField);
                }
            }

            return doc;
        }

        /// <summary>
        /// Returns addresses of matching servers, highest score first, at most maxResults. Every
        /// non-null filter narrows the result, and with no filters every indexed server is
        /// returned.
        /// </summary>
        public List<string> SearchServers(
            string searchText = null,
            IEnumerable<string>? maps = null,
            IEnumerable<string>? regions = null,
            bool? includePasswordProtected = true,
            bool? requireMods = null,
            bool? firstPersonOnly = null,
            bool? thirdPersonOnly = null,
            bool? battleEyeRequired = null,
            bool? officialOnly = null,
            bool? experimentalOnly = null,
            int? minPlayers = null,
            int? maxPlayers = null,
            string modNameFilter = null,
            int maxResults = 10000)
        {
            if (_searcherManager == null)
            {
                throw new InvalidOperationException("Searcher manager is not initialized");
            }

            IndexSearcher searcher = null;
            try
            {
                // The acquired searcher is reference-counted, so it must be released in the
                // finally block even when query building or the search throws.
                searcher = _searcherManager.Acquire();

                Query query = BuildAdvancedServerQuery(
                    searchText, maps, regions, includePasswordProtected, requireMods,
                    firstPersonOnly, thirdPersonOnly, battleEyeRequired, officialOnly,
                    experimentalOnly, minPlayers, maxPlayers, modNameFilter);

                // Execute search
                var topDocs = searcher.Search(query, maxResults, Sort.RELEVANCE);

                var results = new List<string>();
                foreach (var scoreDoc in topDocs.ScoreDocs)
                {
                    // Only the ServerId stored field is read from each hit, and hits without one
                    // are skipped.
                    var document = searcher.Doc(scoreDoc.Doc);
                    var serverId = document.Get(FIELD_SERVER_ID);
                    if (!string.IsNullOrEmpty(serverId))
                    {
                        results.Add(serverId);
                    }
                }

                return results;
            }
            finally
            {
                if (searcher != null)
                {
                    _searcherManager.Release(searcher);
                }
            }
        }

        /// <summary>
        /// Adds each supplied filter as a MUST clause of one BooleanQuery, so a server has to
        /// satisfy all of them; null flags and empty lists add nothing.
        /// </summary>
        private Query BuildAdvancedServerQuery(
            string searchText,
            IEnumerable<string>? maps,
            IEnumerable<string>? regions,
            bool? includePasswordProtected,
            bool? requireMods,
            bool? firstPersonOnly,
            bool? thirdPersonOnly,
            bool? battleEyeRequired,
            bool? officialOnly,
            bool? experimentalOnly,
            int? minPlayers,
            int? maxPlayers,
            string modNameFilter)
        {
            var booleanQuery = new BooleanQuery();

            // Text search across name and mods
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var textQuery = BuildTextSearchQuery(searchText);
                booleanQuery.Add(textQuery, Occur.MUST);
            }

            // Map filtering
            if (maps != null && maps.Any())
            {
                // Maps are alternatives: SHOULD inside mapQuery, which joins the outer query as
                // MUST. For ["MapA", "All Maps"] only the term "mapa" is added.
                var mapQuery = new BooleanQuery();
                foreach (var map in maps)
                {
                    if (!string.IsNullOrWhiteSpace(map) && map != "All Maps")
                    {
                        mapQuery.Add(new TermQuery(new Term(FIELD_SERVER_MAP, map.ToLowerInvariant())), Occur.SHOULD);
                    }
                }
                // When every entry was blank or the "All Maps" placeholder, no clause is added and
                // maps do not filter at all.
                if (mapQuery.Clauses.Count > 0)
                {
                    booleanQuery.Add(mapQuery, Occur.MUST);
                }
            }

            // Region filtering
            if (regions != null && regions.Any())
            {
                // Regions follow the same OR-inside, AND-outside pattern, with "All Regions"
                // skipped.
                var regionQuery = new BooleanQuery();
                foreach (var region in regions)
                {
                    if (!string.IsNullOrWhiteSpace(region) && region != "All Regions")
                    {
                        regionQuery.Add(new TermQuery(new Term(FIELD_SERVER_REGION, region.ToLowerInvariant())), Occur.SHOULD);
                    }
                }
                if (regionQuery.Clauses.Count > 0)
                {
                    booleanQuery.Add(regionQuery, Occur.MUST);
                }
            }

            // Password protection filtering
            if (includePasswordProtected == false)
            {
                // Only an explicit false excludes servers; true (the default) and null leave
                // password-protected servers in.
                booleanQuery.Add(new TermQuery(new Term(FIELD_PASSWORD_REQUIRED, "false")), Occur.MUST);
            }

            // Mod requirement filtering
            if (requireMods == true)
            {
                // Uses the numeric ModCount field: 1 to int.MaxValue inclusive means at least one
                // mod, and 0 to 0 below means exactly none.
                booleanQuery.Add(NumericRangeQuery.NewInt32Range(FIELD_MOD_COUNT, 1, int.MaxValue, true, true), Occur.MUST);
            }
            else if (requireMods == false)
            {
                booleanQuery.Add(NumericRangeQuery.NewInt32Range(FIELD_MOD_COUNT, 0, 0, true, true), Occur.MUST);
            }

            // First/third person filtering
            if (firstPersonOnly == true)
            {
                // A server whose FirstPerson flag was null is indexed as "false", so it counts as
                // third person here; if both flags are true, firstPersonOnly wins.
                booleanQuery.Add(new TermQuery(new Term(FIELD_FIRST_PERSON, "true")), Occur.MUST);
            }
            else if (thirdPersonOnly == true)
            {
                booleanQuery.Add(new TermQuery(new Term(FIELD_FIRST_PERSON, "false")), Occur.MUST);
            }

            // BattlEye filtering
            if (battleEyeRequired == true)
            {
                // False and null both add nothing, so there is no way to ask for servers without
                // BattlEye.
                booleanQuery.Add(new TermQuery(new Term(FIELD_BATTLEYE_ENABLED, "true")), Occur.MUST);
            }

            // Official/Experimental filtering
            if (officialOnly == true)
            {
                booleanQuery.Add(new TermQuery(new Term(FIELD_OFFICIAL, "true")), Occur.MUST);
            }
            if (experimentalOnly == true)
            {
                booleanQuery.Add(new TermQuery(new Term(FIELD_EXPERIMENTAL, "true")), Occur.MUST);
            }

            // Player count filtering
            if (minPlayers.HasValue)
            {
                // Both range bounds are inclusive: minPlayers 5 keeps servers with 5 or more
                // current players.
                booleanQuery.Add(
                    NumericRangeQuery.NewInt32Range(FIELD_SERVER_PLAYERS, minPlayers.Value, int.MaxValue, true, true),
                    Occur.MUST);
            }
            if (maxPlayers.HasValue)
            {
                // This bound is checked against the MaxPlayers capacity field, not current
                // players: maxPlayers 60 keeps servers whose capacity is 0 to 60.
                booleanQuery.Add(
                    NumericRangeQuery.NewInt32Range(FIELD_SERVER_MAX_PLAYERS, 0, maxPlayers.Value, true, true),
                    Occur.MUST);
            }

            // Specific mod name filtering
            if (!string.IsNullOrWhiteSpace(modNameFilter))
            {
                // Prefix search over mod names, the escaped filter plus a trailing asterisk; with
                // the parser's default OR operator, several words become one clause each, only the
                // last carrying the wildcard. If parsing throws, the filter is left out.
                var parser = new QueryParser(LUCENE_VERSION, FIELD_MOD_NAMES, _analyzer);
                try
                {
                    var modQuery = parser.Parse(QueryParserBase.Escape(modNameFilter) + "*");
                    booleanQuery.Add(modQuery, Occur.MUST);
                }
                catch
                {
                    // Ignore malformed queries
                }
            }

            // An empty BooleanQuery matches nothing, so with no filters every document is matched
            // instead.
            if (booleanQuery.Clauses.Count == 0)
            {
                return new MatchAllDocsQuery();
            }

            return booleanQuery;
        }

        /// <summary>
        /// Builds one MUST clause per space-separated word, so every word has to match in the
        /// server name, mod names or mod IDs. Within a word, exact, prefix and fuzzy forms are
        /// SHOULD alternatives that add to the score.
        /// </summary>
        private BooleanQuery BuildTextSearchQuery(string searchText)
        {
            var textQuery = new BooleanQuery();
            var words = searchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var word in words)
            {
                var wordQuery = new BooleanQuery();
                var escapedWord = QueryParserBase.Escape(word);

                // Per-field boosts favour server name (3.0) over mod IDs (2.5) and mod names
                // (2.0), the same weights set at index time in CreateServerDocument.
                var multiFieldParser = new MultiFieldQueryParser(
                    LUCENE_VERSION,
                    new[] { FIELD_SERVER_NAME, FIELD_MOD_NAMES, FIELD_MOD_IDS },
                    _analyzer,
                    new Dictionary<string, float>
                    {
                        { FIELD_SERVER_NAME, 3.0f },
                        { FIELD_MOD_IDS, 2.5f },
                        { FIELD_MOD_NAMES, 2.0f }
                    });

                try
                {
                    // Exact match
                    var exactQuery = multiFieldParser.Parse($"\"{escapedWord}\"");
                    // Quoted form: the word as an exact term, or as a phrase if the analyzer
                    // splits it, weighted highest of the three forms.
                    exactQuery.Boost = 3.0f;
                    wordQuery.Add(exactQuery, Occur.SHOULD);

                    // Prefix match
                    var prefixQuery = multiFieldParser.Parse($"{escapedWord}*");
                    // Prefix form matches any term beginning with the word, so "surv" matches
                    // "survival".
                    prefixQuery.Boost = 2.0f;
                    wordQuery.Add(prefixQuery, Occur.SHOULD);

                    // Fuzzy match (only for words > 3 characters)
                    if (escapedWord.Length > 3)
                    {
                        // Fuzzy form is added only when the escaped text exceeds 3 characters:
                        // "pvp" gets exact and prefix only, "alpha" gets all three. Escape
                        // backslashes count toward that length.
                        var fuzzyQuery = multiFieldParser.Parse($"{escapedWord}~");
                        fuzzyQuery.Boost = 1.0f;
                        wordQuery.Add(fuzzyQuery, Occur.SHOULD);
                    }
                }
                catch
                {
                    // If parsing fails, do a simple term query
                    wordQuery.Add(new TermQuery(new Term(FIELD_SERVER_NAME, word.ToLowerInvariant())), Occur.SHOULD);
                }

                // Each word's alternatives join as MUST; when parsing threw, the word also got a
                // fallback term on the server name alone, beside any forms parsed before the
                // failure.
                textQuery.Add(wordQuery, Occur.MUST);
            }

            return textQuery;
        }

        // Search for all servers that contain a specific mod by workshop ID
        public List<string> FindServersByMod(ulong workshopId)
        {
            // Unlike SearchServers, a missing searcher manager yields an empty list instead of an
            // exception.
            if (_searcherManager == null)
            {
                return new List<string>();
            }

            IndexSearcher searcher = null;
            try
            {
                searcher = _searcherManager.Acquire();

                // Exact TermQuery on one workshop ID token with no analysis; it matches because
                // IDs were indexed as plain digit strings.
                var query = new TermQuery(new Term(FIELD_MOD_IDS, workshopId.ToString()));

                var topDocs = searcher.Search(query, 10000);

                var results = new List<string>();
                foreach (var scoreDoc in topDocs.ScoreDocs)
                {
                    var document = searcher.Doc(scoreDoc.Doc);
                    var serverId = document.Get(FIELD_SERVER_ID);
                    if (!string.IsNullOrEmpty(serverId))
                    {
                        results.Add(serverId);
                    }
                }

                return results;
            }
            finally
            {
                if (searcher != null)
                {
                    _searcherManager.Release(searcher);
                }
            }
        }

        // Search for all servers that contain a mod with a specific name (prefix search)
        public List<string> FindServersByModName(string modName)
        {
            // Blank names return an empty list before any searcher is acquired.
            if (_searcherManager == null || string.IsNullOrWhiteSpace(modName))
            {
                return new List<string>();
            }

            IndexSearcher searcher = null;
            try
            {
                searcher = _searcherManager.Acquire();

                var parser = new QueryParser(LUCENE_VERSION, FIELD_MOD_NAMES, _analyzer);
                // Same prefix parse as modNameFilter in SearchServers, but a parse exception here
                // is not caught and reaches the caller after the searcher is released.
                var query = parser.Parse(QueryParserBase.Escape(modName) + "*");

                var topDocs = searcher.Search(query, 10000);

                var results = new List<string>();
                foreach (var scoreDoc in topDocs.ScoreDocs)
                {
                    var document = searcher.Doc(scoreDoc.Doc);
                    var serverId = document.Get(FIELD_SERVER_ID);
                    if (!string.IsNullOrEmpty(serverId))
                    {
                        results.Add(serverId);
                    }
                }

                return results;
            }
            finally
            {
                if (searcher != null)
                {
                    _searcherManager.Release(searcher);
                }
            }
        }

        public IndexStats GetIndexStats()
        {
            if (_searcherManager == null)
            {
                throw new InvalidOperationException("Searcher manager is not initialized");
            }

            IndexSearcher searcher = null;
            try
            {
                searcher = _searcherManager.Acquire();
                // Counts come from the acquired reader, so they reflect the last refresh after
                // IndexServers, not uncommitted changes.
                return new IndexStats
                {
                    TotalDocuments = searcher.IndexReader.NumDocs,
                    TotalDeletedDocuments = searcher.IndexReader.NumDeletedDocs
                };
            }
            finally
            {
                if (searcher != null)
                {
                    _searcherManager.Release(searcher);
                }
            }
        }
    }

    public class IndexStats
    {
        public int TotalDocuments { get; set; }
        public int TotalDeletedDocuments { get; set; }
    }
}
