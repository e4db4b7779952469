/*
 * Keeps a Lucene index of mods keyed by workshop ID and returns IDs that match a name search. Each
 * mod is indexed twice: once as standard-analysed name text, and once as a cleaned name cut into
 * leading-edge n-grams. BuildQuery requires every search word to match, and each word can match
 * through an exact, prefix, n-gram or fuzzy clause. Empty search text returns all mods.
 */
using DraneLix.DTO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.NGram;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace DraneLix.Services.Filter
{
    public class LuceneServerModIndexService : BaseLuceneIndexService<ModInfo, ulong>
    {
        private const string FIELD_ID = "Id";
        private const string FIELD_NAME = "Name";
        private const string FIELD_NAME_NGRAM = "NameNGram";

        /// <summary>
        /// Uses PerFieldAnalyzerWrapper: the n-gram field goes through NGramAnalyzer and every
        /// other field through StandardAnalyzer. The same analyzer is used when parsing queries.
        /// </summary>
        public LuceneServerModIndexService() : base(CreateCustomAnalyzer())
        {
        }

        protected override string GetKeyFieldName() => FIELD_ID;

        /// <summary>
        /// Mods without a workshop ID are keyed 0, and keys that cannot be parsed also come back as
        /// 0.
        /// </summary>
        protected override ulong GetEntityKey(ModInfo entity) => entity.WorkshopId ?? 0;

        protected override ulong StringToKey(string keyString) => ulong.TryParse(keyString, out ulong id) ? id : 0;

        private static Analyzer CreateCustomAnalyzer()
        {
            var fieldAnalyzers = new Dictionary<string, Analyzer>
            {
                { FIELD_NAME_NGRAM, new NGramAnalyzer() }
            };

            return new PerFieldAnalyzerWrapper(new StandardAnalyzer(LuceneVersion.LUCENE_48), fieldAnalyzers);
        }

        protected override Document CreateDocument(ModInfo mod)
        {
            var cleanName = CleanModName(mod.Name);
            
            var doc = new Document
            {
                new StringField(FIELD_ID, mod.WorkshopId?.ToString() ?? "0", Field.Store.YES),
                new TextField(FIELD_NAME, mod.Name ?? string.Empty, Field.Store.NO) { Boost = 3.0f },
                new TextField(FIELD_NAME_NGRAM, cleanName, Field.Store.YES) { Boost = 2.0f }
            };
            
            return doc;
        }

        private string CleanModName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            // Only letters (of any script), combining marks and digits are kept. "[DZ]
            // Base-Building+" becomes "dz base building", and "Строй-Мод" becomes "строй мод".
            string cleaned = Regex.Replace(name, @"[^\p{L}\p{M}\p{N}\s]", " ");
            // Collapses the runs of spaces left by the replacement above, so that splitting on a
            // single space yields clean words.
            cleaned = Regex.Replace(cleaned, @"\s+", " ");
            return cleaned.Trim().ToLowerInvariant();
        }

        public void IndexMods(IEnumerable<ModInfo> mods)
        {
            IndexEntities(mods);
        }

        public void IndexMod(ModInfo mod)
        {
            IndexEntity(mod);
        }

        public void RemoveMod(ulong modId)
        {
            RemoveEntity(modId);
        }

        public List<ulong> Search(string searchText, int maxResults = 1000)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                // With no text, up to maxResults IDs are returned in index order, without scoring.
                return GetAllModIds(maxResults);
            }

            var query = BuildQuery(searchText);
            return ExecuteSearch(query, maxResults, new Sort(SortField.FIELD_SCORE));
        }

        private List<ulong> GetAllModIds(int maxResults)
        {
            var query = new MatchAllDocsQuery();
            return ExecuteSearch(query, maxResults);
        }

        private Query BuildQuery(string searchText)
        {
            // Query text is cleaned the same way as the indexed n-gram text, so both sides are
            // split into words identically.
            var cleanSearchText = CleanModName(searchText);
            var terms = cleanSearchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            
            var outerQuery = new BooleanQuery();

            foreach (var term in terms)
            {
                var termQuery = new BooleanQuery();
                var escapedTerm = QueryParser.Escape(term);

                try
                {
                    var nameParser = new QueryParser(LuceneVersion.LUCENE_48, FIELD_NAME, _analyzer);
                    
                    // The highest boost goes to a whole-word match, then to prefix (3), n-gram (2)
                    // and fuzzy (1) matches.
                    var exactQuery = nameParser.Parse("\"" + escapedTerm + "\"");
                    exactQuery.Boost = 4.0f;
                    termQuery.Add(exactQuery, Occur.SHOULD);
                    
                    var wildcardQuery = nameParser.Parse(escapedTerm + "*");
                    wildcardQuery.Boost = 3.0f;
                    termQuery.Add(wildcardQuery, Occur.SHOULD);
                    
                    var ngramParser = new QueryParser(LuceneVersion.LUCENE_48, FIELD_NAME_NGRAM, _analyzer);
                    // The query word is also cut into edge grams, so "build" can match a name
                    // containing "building" through their shared leading fragments.
                    var ngramQuery = ngramParser.Parse(escapedTerm);
                    ngramQuery.Boost = 2.0f;
                    termQuery.Add(ngramQuery, Occur.SHOULD);

                    // Fuzzy matching is skipped for words of three characters or fewer.
                    if (escapedTerm.Length > 3)
                    {
                        var fuzzyQuery = nameParser.Parse(escapedTerm + "~");
                        fuzzyQuery.Boost = 1.0f;
                        termQuery.Add(fuzzyQuery, Occur.SHOULD);
                    }
                }
                catch
                {
                    // If parsing throws, the word falls back to a plain exact-term match on the
                    // name field.
                    var simpleTermQuery = new TermQuery(new Term(FIELD_NAME, term));
                    termQuery.Add(simpleTermQuery, Occur.SHOULD);
                }

                // Each word is MUST, so every word must match. For example, "base build" needs
                // both words to match.
                outerQuery.Add(termQuery, Occur.MUST);
            }

            // Text that cleans to nothing, such as "+++", matches all mods.
            return outerQuery.Clauses.Count > 0 ? outerQuery : new MatchAllDocsQuery();
        }

        private class NGramAnalyzer : Analyzer
        {
            protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
            {
                // Splits on whitespace, lowercases, then emits grams of 2–20 characters from the
                // start of each word. For example, "base" becomes "ba", "bas" and "base". A
                // one-letter word produces no gram.
                var tokenizer = new WhitespaceTokenizer(LuceneVersion.LUCENE_48, reader);
                TokenStream tokenStream = tokenizer;
                
                tokenStream = new LowerCaseFilter(LuceneVersion.LUCENE_48, tokenStream);
                tokenStream = new EdgeNGramTokenFilter(LuceneVersion.LUCENE_48, tokenStream, 2, 20);
                
                return new TokenStreamComponents(tokenizer, tokenStream);
            }
        }
    }
}
