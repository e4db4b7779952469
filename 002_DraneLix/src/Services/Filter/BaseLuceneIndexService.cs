/*
 * Keeps a Lucene index of entities and answers searches with entity keys rather than whole
 * documents. Derived classes supply four mappings: entity to document, entity to key, the key
 * field name, and key string back to key. Every change goes through the shared IndexWriter and is
 * committed at once, followed by MaybeRefresh. The SearcherManager is opened on the directory
 * rather than on the writer, so searches see only committed changes. Search and stats calls
 * acquire a searcher and release it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace DraneLix.Services.Filter;

public abstract class BaseLuceneIndexService<TEntity, TKey> : IDisposable
{
    protected const LuceneVersion LUCENE_VERSION = LuceneVersion.LUCENE_48;

    protected readonly Analyzer _analyzer;
    protected readonly Directory _indexDirectory;
    protected SearcherManager _searcherManager;
    protected IndexWriter _writer;


    /// <summary>
    /// Any supplied analyzer and directory become owned by the service and are disposed in Dispose.
    /// InitializeIndex and CreateDefaultAnalyzer are virtual calls made from this constructor, so
    /// derived overrides run before the derived constructor body and must not depend on derived
    /// fields.
    /// </summary>
    protected BaseLuceneIndexService(
        Analyzer? customAnalyzer = null,
        Directory? customDirectory = null)
    {
        _indexDirectory = customDirectory ?? new RAMDirectory();
        _analyzer = customAnalyzer ?? CreateDefaultAnalyzer();
        InitializeIndex();
    }

    protected virtual Analyzer CreateDefaultAnalyzer()
    {
        return new StandardAnalyzer(LUCENE_VERSION);
    }

    protected virtual void InitializeIndex()
    {
        // OpenMode.CREATE replaces any index already present in a supplied directory, so every new
        // service starts empty.
        var config = new IndexWriterConfig(LUCENE_VERSION, _analyzer)
        {
            OpenMode = OpenMode.CREATE
        };
        _writer = new IndexWriter(_indexDirectory, config);
        // Committing the empty index writes a segments file, without which the SearcherManager
        // below cannot open a reader on the directory.
        _writer.Commit();
        _searcherManager = new SearcherManager(_indexDirectory, null);
    }

    /// <summary>
    ///     Создает Lucene документ из сущности
    /// </summary>
    protected abstract Document CreateDocument(TEntity entity);


    /// <summary>
    ///     Получает ключ из сущности
    /// </summary>
    protected abstract TKey GetEntityKey(TEntity entity);

    /// <summary>
    ///     Получает название поля для ключа в документе
    /// </summary>
    protected abstract string GetKeyFieldName();

    /// <summary>
    ///     Конвертирует строковое значение ключа в TKey
    /// </summary>
    protected abstract TKey StringToKey(string keyString);

    /// <summary>
    ///     Преобразует ключ в строку для поиска в индексе
    /// </summary>
    protected virtual string KeyToString(TKey key)
    {
        return key?.ToString() ?? string.Empty;
    }

    /// <summary>
    ///     Индексация коллекции сущностей
    /// </summary>
    public virtual void IndexEntities(IEnumerable<TEntity> entities)
    {
        if (_writer == null)
            throw new InvalidOperationException("Index writer is not initialized");

        // Every call rebuilds, since a list of the same size may hold other entities. Searches
        // keep seeing the old documents until the commit and refresh below.
        _writer.DeleteAll();

        foreach (var entity in entities)
        {
            var doc = CreateDocument(entity);
            _writer.AddDocument(doc);
        }

        _writer.Commit();
        _searcherManager?.MaybeRefresh();
    }


    /// <summary>
    ///     Добавление одной сущности в индекс
    /// </summary>
    public virtual void IndexEntity(TEntity entity)
    {
        if (_writer == null)
            throw new InvalidOperationException("Index writer is not initialized");

        var entityKey = GetEntityKey(entity);
        var keyString = KeyToString(entityKey);

        // This makes the method an upsert: an earlier document with the same key is removed before
        // the new one is added. It only matches if CreateDocument stores the key as a single
        // untokenized term equal to KeyToString's output; otherwise duplicates accumulate.
        _writer.DeleteDocuments(new Term(GetKeyFieldName(), keyString));

        var doc = CreateDocument(entity);
        _writer.AddDocument(doc);
        _writer.Commit();
        _searcherManager?.MaybeRefresh();
    }

    public virtual void RemoveEntity(TKey key)
    {
        if (_writer == null)
            throw new InvalidOperationException("Index writer is not initialized");

        // Removing a key that is not in the index deletes nothing, but still commits and
        // refreshes.
        _writer.DeleteDocuments(new Term(GetKeyFieldName(), KeyToString(key)));
        _writer.Commit();
        _searcherManager?.MaybeRefresh();
    }


    /// <summary>
    ///     Выполняет поиск по индексу
    /// </summary>
    protected List<TKey> ExecuteSearch(Query query, int maxResults, Sort? sort = null)
    {
        if (_searcherManager == null)
            throw new InvalidOperationException("Searcher manager is not initialized");

        IndexSearcher? searcher = null;
        try
        {
            searcher = _searcherManager.Acquire();

            TopDocs topDocs;
            if (sort != null)
                topDocs = searcher.Search(query, maxResults, sort);
            else
                topDocs = searcher.Search(query, maxResults);

            var results = new List<TKey>();
            foreach (var scoreDoc in topDocs.ScoreDocs)
            {
                var doc = searcher.Doc(scoreDoc.Doc);
                var keyString = doc.Get(GetKeyFieldName());

                if (string.IsNullOrEmpty(keyString)) continue;

                try
                {
                    var key = StringToKey(keyString);
                    results.Add(key);
                }
                catch
                {
                    // Игнорируем ошибки парсинга
                }
            }

            return results;
        }
        finally
        {
            if (searcher != null)
                _searcherManager.Release(searcher);
        }
    }


    /// <summary>
    ///     Возвращает статистику индекса
    /// </summary>
    public virtual IndexStats GetIndexStats()
    {
        if (_searcherManager == null)
            throw new InvalidOperationException("Searcher manager is not initialized");

        IndexSearcher? searcher = null;
        try
        {
            // The counts reflect the last refresh. NumDocs excludes deleted documents, which are
            // counted separately until merges reclaim them.
            searcher = _searcherManager.Acquire();
            return new IndexStats
            {
                TotalDocuments = searcher.IndexReader.NumDocs,
                TotalDeletedDocuments = searcher.IndexReader.NumDeletedDocs
            };
        }
        finally
        {
            if (searcher != null)
                _searcherManager.Release(searcher);
        }
    }

    /// <summary>
    ///     Фиксирует изменения индекса и обновляет поисковик
    /// </summary>
    protected void Commit()
    {
        _writer?.Commit();
        _searcherManager?.MaybeRefresh();
    }

    public virtual void ClearIndex()
    {
        if (_writer == null)
            throw new InvalidOperationException("Index writer is not initialized");

        _writer.DeleteAll();
        _writer.Commit();
        _searcherManager?.MaybeRefresh();
    }

    public virtual void Dispose()
    {
        // Releases the searcher manager and writer before the directory they use, and the analyzer
        // last.
        _searcherManager?.Dispose();
        _writer?.Dispose();
        _indexDirectory?.Dispose();
        _analyzer?.Dispose();
    }
}

public class IndexStats
{
    public int TotalDocuments { get; set; }
    public int TotalDeletedDocuments { get; set; }
    public long IndexSizeBytes { get; set; }
    public int NumFields { get; set; }
}
