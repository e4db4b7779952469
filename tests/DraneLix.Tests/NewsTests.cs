/*
 * Checks that NewsManager, through DayZNewsService, turns the JSON from an HttpClient into news
 * items with a title, a plain-text description and an image URL. The HttpClient's handler returns
 * a fixed status and body and keeps the last request's URI. A failed call yields no items from the
 * service and an error text from the manager.
 */
using System.Net;
using DraneLix.Managers;
using DraneLix.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

/// <summary>
/// News go NewsManager -> DayZNewsService -> Steam's GetNewsForApp, answered here by a fake handler.
/// </summary>
public class NewsTests
{
    [Fact]
    public async Task LatestNewsHaveTitlesPreviewsAndTheFirstImage()
    {
        // Among the three items, the one with an empty url is expected to be dropped. The first
        // item's title carries an HTML entity, and its contents mix bracket tags, HTML tags, blank
        // lines and an image tag with a {STEAM_CLAN_IMAGE} prefix.
        var handler = new FakeHandler(HttpStatusCode.OK, """
            {"appnews":{"newsitems":[
              {"title":"Update 1.27 &amp; fixes","url":"https://store.example/news/1","date":1700000000,
               "contents":"[p]Big <b>update</b>[/p]\n\n  is out. [img src=\"{STEAM_CLAN_IMAGE}/27/a.png\"]"},
              {"title":"No link","url":"","contents":"dropped"},
              {"title":"Plain","url":"https://store.example/news/2","contents":"Text only"}]}}
            """);
        var manager = new NewsManager(
            new DayZNewsService(new HttpClient(handler), NullLogger<DayZNewsService>.Instance, 221100),
            NullLogger<NewsManager>.Instance);

        var result = await manager.LoadLatestAsync(10);

        Assert.Null(result.Error);
        // The entity is decoded and the item without a link is gone, leaving two items in their
        // original order.
        Assert.Equal(["Update 1.27 & fixes", "Plain"], result.Items.Select(i => i.Title));
        // Tags are stripped and the runs of whitespace are collapsed to single spaces.
        Assert.Equal("Big update is out.", result.Items[0].Description);
        // The {STEAM_CLAN_IMAGE} prefix is replaced with the clan image host, giving the first
        // image's full URL.
        Assert.Equal("https://clan.akamai.steamstatic.com/images/27/a.png", result.Items[0].ImageUrl);
        Assert.Null(result.Items[1].ImageUrl);
        // The app id given to the service and the count passed to LoadLatestAsync both end up in
        // the query string.
        Assert.Contains("appid=221100&count=10", handler.RequestUri);
    }

    [Fact]
    public async Task AFailedCallGivesNoNewsAndTheManagerReportsIt()
    {
        var handler = new FakeHandler(HttpStatusCode.InternalServerError, "");
        var service = new DayZNewsService(new HttpClient(handler), NullLogger<DayZNewsService>.Instance, 221100);

        // A 500 response is not thrown to the caller; the service returns an empty list instead.
        Assert.Empty(await service.GetLatestAsync(5, 0, CancellationToken.None));

        var result = await new NewsManager(service, NullLogger<NewsManager>.Instance).LoadLatestAsync(5);
        Assert.Empty(result.Items);
        Assert.Equal("Failed to load news", result.Error);
    }

    private sealed class FakeHandler(HttpStatusCode status, string json) : HttpMessageHandler
    {
        /// <summary>
        /// Overwritten on every send, so it holds the last request's URI.
        /// </summary>
        public string RequestUri { get; private set; } = "";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            RequestUri = request.RequestUri!.ToString();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json) });
        }
    }
}
