/*
 * Feeds SteamPublishedFileDetailsService a canned response through a handler that records the
 * posted form body, then checks both the parsed sizes and what was sent.
 */
using System.Net;
using DraneLix.Services.Steamworks;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

public class SteamPublishedFileDetailsTests
{
    [Fact]
    public async Task ReadsSizesGivenAsStringsAndAsNumbers()
    {
        var handler = new FakeHandler("""
            {"response":{"result":1,"resultcount":3,"publishedfiledetails":[
              {"publishedfileid":"11","result":1,"file_size":"1234"},
              {"publishedfileid":12,"result":1,"file_size":5678},
              {"publishedfileid":"13","result":9}]}}
            """);
        var service = new SteamPublishedFileDetailsService(new HttpClient(handler),
            NullLogger<SteamPublishedFileDetailsService>.Instance);

        // Id 11 is asked for twice, but the body lists it once, with itemcount=3 and ids indexed 0
        // to 2 in first-seen order.
        var sizes = await service.GetPublishedFileSizesAsync([11, 12, 13, 11]);

        // Entry 13 has result 9 and no file_size, so it is absent; 11 and 12 parse alike whether
        // given as strings or numbers.
        Assert.Equal(new Dictionary<ulong, long> { [11] = 1234, [12] = 5678 }, sizes);
        Assert.Equal("itemcount=3&publishedfileids%5B0%5D=11&publishedfileids%5B1%5D=12&publishedfileids%5B2%5D=13",
            handler.Body);
    }

    private sealed class FakeHandler(string json) : HttpMessageHandler
    {
        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Body = await request.Content!.ReadAsStringAsync(ct);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        }
    }
}
