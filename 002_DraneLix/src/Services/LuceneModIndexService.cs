/*
 * Keeps an in-memory Lucene index of mods and answers name searches with matching mod ids, best
 * matches first. Each mod becomes one document holding its id, its name as read by the standard
 * analyzer, and a cleaned lowercase copy cut into edge n-grams for partial matches. Every write is
 * committed at once, and the shared SearcherManager is then refreshed so the next search sees it.
 * Searches borrow a searcher from that manager and hand it back. The index starts empty on each
 * construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.NGram;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using DraneLix.Servers;

namespace DraneLix.Services
{
    public class LuceneModIndexService : IDisposable
    {
        private const LuceneVersion LUCENE_VERSION = LuceneVersion.LUCENE_48;
        /// <summary>
        /// Id holds the workshop id as one untokenised string, so deletes can match it exactly.
        /// </summary>
        private const string FIELD_ID = "Id";
        private const string FIELD_NAME = "Name";
        private const string FIELD_NAME_NGRAM = "NameNGram";

        private readonly Analyzer _analyzer;
        /// <summary>
        /// Held in memory only, so nothing survives Dispose.
        /// </summary>
        private readonly RAMDirectory _indexDirectory;
        private IndexWriter? _writer;
        private SearcherManager? _searcherManager;

        public LuceneModIndexService()
        {
            _indexDirectory = new RAMDirectory();
            _analyzer = CreateCustomAnalyzer();
            InitializeIndex();
        }

        public void Dispose()
        {
            // Released in reverse order of creation: readers first, then the writer, then the
            // directory it writes to.
            _searcherManager?.Dispose();
            _writer?.Dispose();
            _indexDirectory?.Dispose();
            _analyzer?.Dispose();
        }

        private Analyzer CreateCustomAnalyzer()
        {
            // Every field uses StandardAnalyzer except NameNGram. The same wrapper serves indexing
            // and query parsing, so each field is queried with the tokens it was indexed with.
            return new PerFieldAnalyzerWrapper(
                new StandardAnalyzer(LUCENE_VERSION),
                new Dictionary<string, Analyzer>
                {
                    { FIELD_NAME_NGRAM, new NGramAnalyzer() }
                });
        }

        private void InitializeIndex()
        {
            // CREATE starts from an empty index even if the directory already holds one.
            var config = new IndexWriterConfig(LUCENE_VERSION, _analyzer)
            {
                OpenMode = OpenMode.CREATE
            };

            _writer = new IndexWriter(_indexDirectory, config);

            // SearcherManager opens a reader on the last commit, so it would fail on a directory
            // that has none yet.
            _writer.Commit();

            // The manager only sees committed changes, which is why every write below commits and
            // then calls MaybeRefresh.
            _searcherManager = new SearcherManager(_indexDirectory, null);
        }

        public void IndexMods(IEnumerable<ModInfo> mods)
        {
            if (_writer == null)
                throw new InvalidOperationException("Index writer is not initialized");

            // Replaces the whole index. The old documents and the new set change in one commit, so
            // a search sees either the old set or the new one.
            _writer.DeleteAll();

            foreach (var mod in mods)
            {
                var doc = CreateDocument(mod);
                _writer.AddDocument(doc);
            }

            _writer.Commit();

            _searcherManager?.MaybeRefresh();
        }

        public void IndexMod(ModInfo mod)
        {
            if (_writer == null)
                throw new InvalidOperationException("Index writer is not initialized");

            // Works as an update keyed on the id. A mod without WorkshopId deletes nothing first,
            // so it is added beside any earlier copy stored under Id "0".
            if (mod.WorkshopId.HasValue)
            {
                _writer.DeleteDocuments(new Term(FIELD_ID, mod.WorkshopId.Value.ToString()));
            }

            var doc = CreateDocument(mod);
            _writer.AddDocument(doc);
            _writer.Commit();

            _searcherManager?.MaybeRefresh();
        }

        public void RemoveMod(ulong modId)
        {
            if (_writer == null)
                throw new InvalidOperationException("Index writer is not initialized");

            // An unknown id deletes nothing, and the commit still runs.
            _writer.DeleteDocuments(new Term(FIELD_ID, modId.ToString()));
            _writer.Commit();

            _searcherManager?.MaybeRefresh();
        }

        private Document CreateDocument(ModInfo mod)
        {
            // Only the n-gram copy is cleaned. Name keeps the raw text and lets StandardAnalyzer
            // split it.
            var cleanedName = CleanModName(mod.Name);

            // A null name gives empty fields. The boosts rank name hits above n-gram hits. For
            // example, "Café-Mod" is cleaned to "café mod" and indexes the grams ca, caf, café, mo
            // and mod.
            var doc = new Document
            {
                new StringField(FIELD_ID, mod.WorkshopId?.ToString() ?? "0", Field.Store.YES),
                new TextField(FIELD_NAME, mod.Name ?? string.Empty, Field.Store.YES) 
                { 
                    Boost = 3f 
                },
                new TextField(FIELD_NAME_NGRAM, cleanedName, Field.Store.NO) 
                { 
                    Boost = 2f 
                }
            };

            return doc;
        }

        private string CleanModName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            // Only letters (of any script), combining marks and digits survive; all other
            // characters become spaces, so "Café-Mod" ends up as "café mod".
            var cleaned = Regex.Replace(name, @"[^\p{L}\p{M}\p{N}\s]", " ");
            // Collapses the runs of spaces left by the replacement, so the split in BuildQuery
            // yields no empty words.
            cleaned = Regex.Replace(cleaned, @"\s+", " ");
            cleaned = cleaned.Trim().ToLowerInvariant();

            return cleaned;
        }

        public List<ulong> Search(string searchText, int maxResults = 1000)
        {
            if (_searcherManager == null)
                throw new InvalidOperationException("Searcher manager is not initialized");

            // Blank input lists mods up to maxResults instead of searching.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return GetAllModIds(maxResults);
            }

            IndexSearcher? searcher = null;
            try
            {
                // Each Acquire must be matched by the Release in finally.
                searcher = _searcherManager.Acquire();

                var query = BuildQuery(searchText);

                var results = searcher.Search(query, maxResults, new Sort(SortField.FIELD_SCORE));

                var modIds = new List<ulong>();
                foreach (var scoreDoc in results.ScoreDocs)
                {
                    var doc = searcher.Doc(scoreDoc.Doc);
                    var idStr = doc.Get(FIELD_ID);
                    // Ids that don't parse are skipped. Mods stored as "0" do parse and come back
                    // as 0.
                    if (ulong.TryParse(idStr, out var modId))
                    {
                        modIds.Add(modId);
                    }
                }

                return modIds;
            }
            finally
            {
                if (searcher != null)
                {
                    _searcherManager.Release(searcher);
                }
            }
        }

        private List<ulong> GetAllModIds(int maxResults)
        {
            if (_searcherManager == null)
                return new List<ulong>();

            IndexSearcher? searcher = null;
            try
            {
                searcher = _searcherManager.Acquire();

                var query = new MatchAllDocsQuery();
                // With no sort and equal scores, results follow document order.
                var results = searcher.Search(query, maxResults);

                var modIds = new List<ulong>();
                foreach (var scoreDoc in results.ScoreDocs)
                {
                    var doc = searcher.Doc(scoreDoc.Doc);
                    var idStr = doc.Get(FIELD_ID);
                    if (ulong.TryParse(idStr, out var modId))
                    {
                        modIds.Add(modId);
                    }
                }

                return modIds;
            }
            finally
            {
                if (searcher != null)
                {
                    _searcherManager.Release(searcher);
                }
            }
        }

        private Query BuildQuery(string searchText)
        {
            // The text is cleaned like names, so "Sky-Rim 2" gives sky, rim and 2. Each word must
            // match (MUST) in at least one of the ways below (SHOULD).
            var terms = CleanModName(searchText)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var booleanQuery = new BooleanQuery();

            foreach (var term in terms)
            {
                var termQuery = new BooleanQuery();

                // After cleaning, only letters, marks and digits remain, so escaping normally
                // leaves the term unchanged.
                var escaped = QueryParserBase.Escape(term);
                
                try
                {
                    var nameParser = new QueryParser(LUCENE_VERSION, FIELD_NAME, _analyzer);
                    
                    // The quotes make a phrase query on Name, which carries the highest boost.
                    var exactQuery = nameParser.Parse($"\"{escaped}\"");
                    exactQuery.Boost = 4.0f;
                    termQuery.Add(exactQuery, Occur.SHOULD);

                    // The trailing * matches Name words that start with the term, so sky finds
                    // skyrim.
                    var prefixQuery = nameParser.Parse($"{escaped}*");
                    prefixQuery.Boost = 3.0f;
                    termQuery.Add(prefixQuery, Occur.SHOULD);

                    var ngramParser = new QueryParser(LUCENE_VERSION, FIELD_NAME_NGRAM, _analyzer);
                    // Through the wrapper this field uses NGramAnalyzer, so "caf" becomes ca and
                    // caf, which hit the grams indexed for "café".
                    var ngramQuery = ngramParser.Parse(escaped);
                    ngramQuery.Boost = 2.0f;
                    termQuery.Add(ngramQuery, Occur.SHOULD);

                    // Fuzzy matching is added only for words longer than three characters: "sky"
                    // gets none, "skyrim" gets one.
                    if (escaped.Length > 3)
                    {
                        var fuzzyQuery = nameParser.Parse($"{escaped}~");
                        fuzzyQuery.Boost = 1.0f;
                        termQuery.Add(fuzzyQuery, Occur.SHOULD);
                    }
                }
                catch
                {
                    // Falls back to an exact term on Name if parsing throws. Clauses added before
                    // the failure stay in termQuery.
                    termQuery.Add(new TermQuery(new Term(FIELD_NAME, term)), Occur.SHOULD);
                }

                booleanQuery.Add(termQuery, Occur.MUST);
            }

            // Input with no words left after cleaning, such as "!!!", matches every document.
            return booleanQuery.Clauses.Count > 0 ? booleanQuery : new MatchAllDocsQuery();
        }

        private class NGramAnalyzer : Analyzer
        {
            protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
            {
                // Splits on whitespace, lowercases, then emits leading fragments of 2 to 20
                // characters for each word. One-letter words yield no tokens.
                var source = new WhitespaceTokenizer(LUCENE_VERSION, reader);
                TokenStream filter = source;
                filter = new LowerCaseFilter(LUCENE_VERSION, filter);
                filter = new EdgeNGramTokenFilter(LUCENE_VERSION, filter, 2, 20);
                return new TokenStreamComponents(source, filter);
            }
        }
    }
}
