/*
 * Builds and searches a Lucene index of server rows and returns matching server addresses.
 * CreateDocument turns each ServerRow into one document whose only stored field is the address
 * key; the other fields are indexed but not stored. SearchServers passes its filters to
 * BuildAdvancedServerQuery, which ANDs each active filter with an optional free-text clause from
 * BuildTextSearchQuery. The base class then runs the query and turns the stored keys back into
 * strings. FindServersByMod and FindServersByModName search only the mod fields.
 */
using DraneLix.DTO;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System;


namespace DraneLix.Services.Filter
{
    /// <summary>
    /// Search index over server rows, keyed by address. Only the key field is stored, so a search
    /// returns only keys, which the caller maps back to rows.
    /// </summary>
    public class LuceneServerIndexService : BaseLuceneIndexService<ServerRow, string>
    {
        /// <summary>
        /// The key field holds ServerRow.Address, not a separate id, so two rows with the same
        /// address share one key.
        /// </summary>
        private const string FIELD_SERVER_ID = "ServerId";
        private const string FIELD_SERVER_IP = "ServerIp";
        private const string FIELD_SERVER_PORT = "ServerPort";
        private const string FIELD_SERVER_ENDPOINT = "ServerEndpoint";
        private const string FIELD_SERVER_NAME = "ServerName";
        private const string FIELD_SERVER_MAP = "ServerMap";
        private const string FIELD_SERVER_REGION = "ServerRegion";
        private const string FIELD_SERVER_PLAYERS = "ServerPlayers";
        private const string FIELD_SERVER_MAX_PLAYERS = "ServerMaxPlayers";
        private const string FIELD_MOD_NAMES = "ModNames";
        private const string FIELD_MOD_IDS = "ModIds";
        private const string FIELD_MOD_COUNT = "ModCount";
        private const string FIELD_PASSWORD_REQUIRED = "PasswordRequired";
        private const string FIELD_FIRST_PERSON = "FirstPerson";
        private const string FIELD_BATTLEYE_ENABLED = "BattlEyeEnabled";
        private const string FIELD_TIME_OF_DAY = "TimeOfDay";
        private const string FIELD_TIME_ACCELERATION = "TimeAcceleration";
        private const string FIELD_EXPERIMENTAL = "Experimental";
        private const string FIELD_OFFICIAL = "Official";

        private static readonly Regex IpRegex = new Regex(
            @"^(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$",
            RegexOptions.Compiled);

        /// <summary>
        /// The same IPv4 pattern followed by ":" and a port in the range 0–65535. Group 1 captures
        /// the address part.
        /// </summary>
        private static readonly Regex IpPortRegex = new Regex(
            @"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)):(6553[0-5]|655[0-2]\d|65[0-4]\d{2}|6[0-4]\d{3}|[1-5]?\d{1,4})$",
            RegexOptions.Compiled);

        protected override string GetKeyFieldName() => FIELD_SERVER_ID;

        protected override string GetEntityKey(ServerRow entity) => entity.Address;

        /// <summary>
        /// Keys are addresses both in the index and in results, so no conversion is needed.
        /// </summary>
        protected override string StringToKey(string keyString) => keyString;

        protected override Document CreateDocument(ServerRow server)
        {
            // Only this field is stored. Every other field below can be searched but cannot be
            // read back from a hit.
            Document doc = new Document
            {
                new StringField(FIELD_SERVER_ID, server.Address, Field.Store.YES)
            };

            // Names are analysed so that single words can be matched. The boost of 3 gives name
            // hits more weight than mod-name (2.0) or mod-id (2.5) hits.
            doc.Add(new TextField(FIELD_SERVER_NAME, server.Name ?? string.Empty, Field.Store.NO) { Boost = 3.0f });
            // Map and region are indexed as whole lowercase terms. BuildAdvancedServerQuery
            // lowercases its filter values the same way, so matching ignores case but requires the
            // full value.
            doc.Add(new StringField(FIELD_SERVER_MAP, (server.Map ?? string.Empty).ToLowerInvariant(), Field.Store.NO));
            doc.Add(new StringField(FIELD_SERVER_REGION, (server.Region ?? string.Empty).ToLowerInvariant(), Field.Store.NO));
            doc.Add(new Int32Field(FIELD_SERVER_PLAYERS, server.Server.Players, Field.Store.NO));
            doc.Add(new Int32Field(FIELD_SERVER_MAX_PLAYERS, server.MaxPlayers, Field.Store.NO));
            // Servers with a null mod list are indexed with a count of 0, so the requireMods ==
            // false filter includes them.
            doc.Add(new Int32Field(FIELD_MOD_COUNT, server.Server.Mods?.Count ?? 0, Field.Store.NO));
            // Flags are stored as the strings "true"/"false" and matched with TermQuery on those
            // exact strings.
            doc.Add(new StringField(FIELD_PASSWORD_REQUIRED, server.Server.PasswordRequired ? "true" : "false", Field.Store.NO));
            // A null FirstPerson is indexed as "false", so the thirdPersonOnly filter also returns
            // servers whose perspective is unknown.
            doc.Add(new StringField(FIELD_FIRST_PERSON, server.Server.FirstPerson == true ? "true" : "false", Field.Store.NO));
            doc.Add(new StringField(FIELD_BATTLEYE_ENABLED, server.Server.BattleyeEnabled ? "true" : "false", Field.Store.NO));
            doc.Add(new StringField(FIELD_OFFICIAL, server.Server.Official ? "true" : "false", Field.Store.NO));

            if (!string.IsNullOrWhiteSpace(server.Address))
            {
                // "ip:port" input matches either the query address or the game address.
                doc.Add(new StringField(FIELD_SERVER_ENDPOINT, server.Address, Field.Store.NO));
                // Both addresses go into the same field, so an "ip:port" search matches either
                // one.
                doc.Add(new StringField(FIELD_SERVER_ENDPOINT, server.Server.GameAddress, Field.Store.NO));

                string[] addressParts = server.Address.Split(':');
                if (addressParts.Length > 0 && !string.IsNullOrWhiteSpace(addressParts[0]))
                {
                    doc.Add(new StringField(FIELD_SERVER_IP, addressParts[0], Field.Store.NO));
                }

                // A port part that is not numeric is skipped silently; the IP is still indexed.
                if (addressParts.Length > 1 && int.TryParse(addressParts[1], out int port))
                {
                    doc.Add(new Int32Field(FIELD_SERVER_PORT, port, Field.Store.NO));
                }
            }

            if (!string.IsNullOrWhiteSpace(server.Server.Time))
            {
                doc.Add(new StringField(FIELD_TIME_OF_DAY, server.Server.Time, Field.Store.NO));
            }

            if (server.Server.TimeAcceleration != null)
            {
                // Added only when a value exists, so servers without one have no term in this
                // field and never match a range on it.
                doc.Add(new Int32Field(FIELD_TIME_ACCELERATION, (int)(server.Server.TimeAcceleration ?? 0), Field.Store.NO));
            }

            if (server.Server.Mods != null && server.Server.Mods.Count > 0)
            {
                List<string> modNames = server.Server.Mods
                    .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                    .Select(m => m.Name)
                    .ToList();
                if (modNames.Any())
                {
                    // All mod names become one analysed text, so a single word from any mod's name
                    // can match the server.
                    doc.Add(new TextField(FIELD_MOD_NAMES, string.Join(" ", modNames), Field.Store.NO) { Boost = 2.0f });
                }

                List<string> modIds = server.Server.Mods
                    .Where(m => m.WorkshopId.HasValue)
                    .Select(m => m.WorkshopId.ToString())
                    .ToList();
                if (modIds.Any())
                {
                    // IDs are joined with spaces so the analyzer can split them into one term per
                    // ID, which FindServersByMod looks up by its decimal string.
                    doc.Add(new TextField(FIELD_MOD_IDS, string.Join(" ", modIds), Field.Store.NO) { Boost = 2.5f });
                }
            }

            return doc;
        }

        /// <summary>
        /// Delegates to the base class, which writes one document per row using CreateDocument.
        /// </summary>
        public void IndexServers(IEnumerable<ServerRow> servers)
        {
            IndexEntities(servers);
        }

        public List<string> SearchServers(
            string searchText = null,
            IEnumerable<string> maps = null,
            IEnumerable<string> regions = null,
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
            // Null or false-valued filters add no clause. With no active filter and no text, the
            // query matches every server.
            Query query = BuildAdvancedServerQuery(
                searchText,
                maps,
                regions,
                includePasswordProtected,
                requireMods,
                firstPersonOnly,
                thirdPersonOnly,
                battleEyeRequired,
                officialOnly,
                experimentalOnly,
                minPlayers,
                maxPlayers,
                modNameFilter);

            // Results are ordered by relevance score, so boosted name and mod matches come first.
            return ExecuteSearch(query, maxResults, new Sort(SortField.FIELD_SCORE));
        }

        private Query BuildAdvancedServerQuery(
            string searchText,
            IEnumerable<string> maps,
            IEnumerable<string> regions,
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
            // Every filter below is added as MUST, so a server has to pass all active filters
            // together.
            BooleanQuery outerQuery = new BooleanQuery();

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var textSearchQuery = BuildTextSearchQuery(searchText);
                outerQuery.Add(textSearchQuery, Occur.MUST);
            }

            if (maps != null && maps.Any())
            {
                BooleanQuery mapFilter = new BooleanQuery();
                foreach (var map in maps)
                {
                    // "All Maps" is treated as "no map filter". If it is the only entry, mapFilter
                    // stays empty and no map clause is added.
                    if (!string.IsNullOrWhiteSpace(map) && map != "All Maps")
                    {
                        // Map values in the list are OR'd, so a server on any one of the chosen
                        // maps passes.
                        mapFilter.Add(new TermQuery(new Term(FIELD_SERVER_MAP, map.ToLowerInvariant())), Occur.SHOULD);
                    }
                }

                if (mapFilter.Clauses.Count > 0)
                {
                    outerQuery.Add(mapFilter, Occur.MUST);
                }
            }

            if (regions != null && regions.Any())
            {
                BooleanQuery regionFilter = new BooleanQuery();
                foreach (var region in regions)
                {
                    // "All Regions" works like "All Maps": it adds no restriction.
                    if (!string.IsNullOrWhiteSpace(region) && region != "All Regions")
                    {
                        regionFilter.Add(new TermQuery(new Term(FIELD_SERVER_REGION, region.ToLowerInvariant())), Occur.SHOULD);
                    }
                }

                if (regionFilter.Clauses.Count > 0)
                {
                    outerQuery.Add(regionFilter, Occur.MUST);
                }
            }

            // Only an explicit false excludes password servers. Null and true both leave them in.
            if (includePasswordProtected == false)
            {
                outerQuery.Add(new TermQuery(new Term(FIELD_PASSWORD_REQUIRED, "false")), Occur.MUST);
            }

            if (requireMods == true)
            {
                outerQuery.Add(NumericRangeQuery.NewInt32Range(FIELD_MOD_COUNT, 1, int.MaxValue, true, true), Occur.MUST);
            }
            else if (requireMods == false)
            {
                outerQuery.Add(NumericRangeQuery.NewInt32Range(FIELD_MOD_COUNT, 0, 0, true, true), Occur.MUST);
            }

            // If both firstPersonOnly and thirdPersonOnly are true, first-person wins and the
            // third-person flag is ignored.
            if (firstPersonOnly == true)
            {
                outerQuery.Add(new TermQuery(new Term(FIELD_FIRST_PERSON, "true")), Occur.MUST);
            }
            else if (thirdPersonOnly == true)
            {
                outerQuery.Add(new TermQuery(new Term(FIELD_FIRST_PERSON, "false")), Occur.MUST);
            }

            if (battleEyeRequired == true)
            {
                outerQuery.Add(new TermQuery(new Term(FIELD_BATTLEYE_ENABLED, "true")), Occur.MUST);
            }

            if (officialOnly == true)
            {
                outerQuery.Add(new TermQuery(new Term(FIELD_OFFICIAL, "true")), Occur.MUST);
            }

            if (experimentalOnly == true)
            {
                outerQuery.Add(new TermQuery(new Term(FIELD_EXPERIMENTAL, "true")), Occur.MUST);
            }

            // minPlayers bounds the current player count.
            if (minPlayers.HasValue)
            {
                outerQuery.Add(NumericRangeQuery.NewInt32Range(FIELD_SERVER_PLAYERS, minPlayers.Value, int.MaxValue, true, true), Occur.MUST);
            }

            // maxPlayers bounds the server's capacity (MaxPlayers), not its current player count.
            if (maxPlayers.HasValue)
            {
                outerQuery.Add(NumericRangeQuery.NewInt32Range(FIELD_SERVER_MAX_PLAYERS, 0, maxPlayers.Value, true, true), Occur.MUST);
            }

            if (!string.IsNullOrWhiteSpace(modNameFilter))
            {
                var queryParser = new QueryParser(LuceneVersion.LUCENE_48, FIELD_MOD_NAMES, _analyzer);
                try
                {
                    // The escaped filter gets a trailing "*" so it matches by prefix, for example
                    // "Base" becomes "Base*". If parsing throws, the catch adds no clause and the
                    // search runs without the mod-name filter.
                    Query modNameQuery = queryParser.Parse(QueryParser.Escape(modNameFilter) + "*");
                    outerQuery.Add(modNameQuery, Occur.MUST);
                }
                catch
                {
                }
            }

            // A BooleanQuery with no clauses matches no documents in Lucene, so an empty query is
            // replaced with MatchAllDocsQuery.
            return outerQuery.Clauses.Count == 0 ? new MatchAllDocsQuery() : outerQuery;
        }

        private BooleanQuery BuildTextSearchQuery(string searchText)
        {
            BooleanQuery textQuery = new BooleanQuery();
            string q = searchText?.Trim();
            if (string.IsNullOrWhiteSpace(q))
            {
                textQuery.Add(new MatchAllDocsQuery(), Occur.SHOULD);
                return textQuery;
            }

            // Address input is matched against the unanalysed IP/endpoint terms rather than the
            // server name; "ip:port" matches the endpoint only, not every server on that IP.
            if (IpPortRegex.IsMatch(q))
            {
                textQuery.Add(new TermQuery(new Term(FIELD_SERVER_ENDPOINT, q)), Occur.SHOULD);
                return textQuery;
            }

            if (IpRegex.IsMatch(q))
            {
                // A bare IP matches every port on that address.
                textQuery.Add(new TermQuery(new Term(FIELD_SERVER_IP, q)), Occur.SHOULD);
                return textQuery;
            }

            var terms = AnalyzeQueryTerms(q);
            // An empty BooleanQuery matches nothing. Text that the analyzer reduces to no tokens
            // (for example, only punctuation) therefore makes the MUST clause in the caller
            // exclude every server.
            if (terms.Count == 0) return textQuery;

            foreach (var term in terms)
            {
                var termGroup = new BooleanQuery();
                // Each term is tried both exactly and as a prefix. "sur" matches "survival", and
                // an exact word matches both clauses, which scores it higher.
                termGroup.Add(new TermQuery(new Term(FIELD_SERVER_NAME, term)), Occur.SHOULD);
                termGroup.Add(new PrefixQuery(new Term(FIELD_SERVER_NAME, term)), Occur.SHOULD);

                // Term groups are SHOULD, so one matching word is enough. Servers that match more
                // words score higher.
                textQuery.Add(termGroup, Occur.SHOULD);
            }

            return textQuery;
        }

        private List<string> AnalyzeQueryTerms(string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return new List<string>();

            var terms = new List<string>();

            // The text is tokenised with _analyzer under the name field, so the query terms come
            // out in the same form as the analysed name terms.
            using (var reader = new StringReader(searchText))
            using (var stream = _analyzer.GetTokenStream(FIELD_SERVER_NAME, reader))
            {
                var attr = stream.AddAttribute<ICharTermAttribute>();

                // Lucene's TokenStream contract requires Reset before the first IncrementToken and
                // End after the last one. The using blocks close the stream afterwards.
                stream.Reset();
                while (stream.IncrementToken())
                {
                    string term = attr.ToString();

                    if (!string.IsNullOrWhiteSpace(term))
                        terms.Add(term);
                }

                stream.End();
                return terms;
            }
        }

        public List<string> FindServersByMod(ulong workshopId)
        {
            // Exact lookup of one workshop ID in the space-separated id field. Results are capped
            // at 10000 and not sorted by score.
            var query = new TermQuery(new Term(FIELD_MOD_IDS, workshopId.ToString()));
            return ExecuteSearch(query, 10000);
        }

        public List<string> FindServersByModName(string modName)
        {
            if (string.IsNullOrWhiteSpace(modName))
                return new List<string>();

            var queryParser = new QueryParser(LuceneVersion.LUCENE_48, FIELD_MOD_NAMES, _analyzer);
            // Unlike the mod-name filter in BuildAdvancedServerQuery, a parse failure here is not
            // caught and reaches the caller.
            var query = queryParser.Parse(QueryParser.Escape(modName) + "*");

            return ExecuteSearch(query, 10000);
        }
    }
}
