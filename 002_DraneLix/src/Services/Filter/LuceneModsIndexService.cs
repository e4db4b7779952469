using DraneLix.DTO;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace DraneLix.Services.Filter;

/// <summary>
/// Lucene-based index service for searching mods.
/// Provides write operations, index checking, and weighted search.
/// </summary>
public class LuceneModsIndexService : BaseLuceneIndexService<WorkshopItem, ulong>
{
    private const string FIELD_ID = "Id";
    private const string FIELD_NAME = "Name";
    private const string FIELD_DESCRIPTION = "Description";

    protected override string GetKeyFieldName()
    {
        return FIELD_ID;
    }

    protected override ulong GetEntityKey(WorkshopItem entity)
    {
        return entity.PublishedFileId;
    }

    protected override ulong StringToKey(string keyString)
    {
        // Any key text that is not a valid ulong maps to 0.
        return ulong.TryParse(keyString, out var result) ? result : 0;
    }

    protected override Document CreateDocument(WorkshopItem mod)
    {
        // The Id is indexed as one untokenized term so it matches only exactly. A title hit (boost
        // 3) ranks above the same hit in the description (boost 2).
        var doc = new Document
        {
            new StringField(FIELD_ID, mod.PublishedFileId.ToString(), Field.Store.YES),
            new TextField(FIELD_NAME, mod.Title ?? string.Empty, Field.Store.NO) { Boost = 3.0f },
            new TextField(FIELD_DESCRIPTION, mod.Description, Field.Store.NO) { Boost = 2.0f }
        };

        return doc;
    }

    /// <summary>
    /// Alias for IndexEntities.
    /// </summary>
    public void IndexMods(List<WorkshopItem> mods)
    {
        IndexEntities(mods);
    }

    /// <summary>
    /// Search mods by text or get all mods
    /// </summary>
    /// <param name="searchText">Optional search text. If empty/null, returns all mods</param>
    /// <param name="maxResults">Maximum number of results to return</param>
    /// <returns>List of PublishedFileId for matching mods, ordered by relevance</returns>
    public List<ulong> Search(string? searchText = null, int maxResults = 1000)
    {
        var query = BuildSearchQuery(searchText);
        return ExecuteSearch(query, maxResults, new Sort(SortField.FIELD_SCORE));
    }

    private Query BuildSearchQuery(string? searchText)
    {
        var booleanQuery = new BooleanQuery();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var searchTermsQuery = new BooleanQuery();
            var queryParser = new MultiFieldQueryParser(LuceneVersion.LUCENE_48,
                new string[] { FIELD_NAME, FIELD_DESCRIPTION }, _analyzer);

            try
            {
                // Escaping turns query-syntax characters in user input into literal text, so input
                // such as "(x" is not read as operators.
                var parsedQuery = queryParser.Parse(MultiFieldQueryParser.Escape(searchText));
                searchTermsQuery.Add(parsedQuery, Occur.SHOULD);
            }
            catch
            {
                // If parsing fails, the raw text becomes a single unanalyzed term on Name, which
                // matches only an identical indexed token.
                searchTermsQuery.Add(new TermQuery(new Term(FIELD_NAME, searchText)), Occur.SHOULD);
            }

            booleanQuery.Add(searchTermsQuery, Occur.MUST);
        }

        // With no search text the query stays empty, so every mod is returned, up to maxResults.
        return booleanQuery.Clauses.Count > 0 ? booleanQuery : new MatchAllDocsQuery();
    }
}
