/*
 * Tests the server list against FakeApi, whose Respond delegate each test sets, and UDP sockets on
 * 127.0.0.1. ApiServersService, UpdateServersContentService and PingService are shared by all of a
 * test's loaders and refreshers, and they write into one ServerStore. Load messages go through a
 * private StrongReferenceMessenger and are captured with Record. Ping and refresh results arrive
 * on WeakReferenceMessenger.Default under _recipient, which Dispose unregisters. A UdpResponder
 * socket answers every query and a bare bound socket never answers, so the tests see both a
 * measured ping and the timeout value 999.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Managers;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Services.API;
using DraneLix.Services.Server;
using DraneLix.Services.stores;
using DraneLix.Services.Tags;
using Microsoft.Extensions.Logging.Abstractions;
using OBNOVELDesktop.Core.Exceptions;

namespace DraneLix.Tests;

/// <summary>
/// The server list against a fake API handler and UDP responders on 127.0.0.1. The services are
/// joined as the container joins them. ServerLoadingManager.LoadServers begins on the WPF
/// dispatcher, so a load starts at the call it makes, ServersLoaderService.LoadServers, with the
/// manager subscribed to the loader as in the program.
/// The pings are timed on the wall clock, so this class runs alone, not beside other tests.
/// </summary>
[CollectionDefinition("Wall clock", DisableParallelization = true)]
[Collection("Wall clock")]
public class ServerListTests : IDisposable
{
    /// <summary>
    /// xUnit creates the class once per test, so every test starts with a fresh handler that
    /// answers 404 until Respond is set.
    /// </summary>
    private readonly FakeApi _api = new();
    private readonly ApiServersService _apiService;
    private readonly ServerStore _store = new();
    /// <summary>
    /// NewServerFetcher reads QueryThreads from these settings; one test raises it to 5 before
    /// loading.
    /// </summary>
    private readonly SettingsStore _settings = new() { Settings = Settings.Defaults() };
    private readonly PingService _ping = new(NullLogger<PingService>.Instance);
    private readonly UpdateServersContentService _content;
    private readonly StrongReferenceMessenger _messenger = new();
    /// <summary>
    /// Only a registration key for the process-wide WeakReferenceMessenger.Default. Dispose
    /// unregisters it so that a handler from a finished test cannot complete on a later test's
    /// messages.
    /// </summary>
    private readonly object _recipient = new();

    public ServerListTests()
    {
        _apiService = new ApiServersService(_api.Client, NullLogger<ApiServersService>.Instance);
        _content = new UpdateServersContentService(_store, new FilterStore(), _ping,
            NullLogger<UpdateServersContentService>.Instance);
    }

    public void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(_recipient);
        _ping.Dispose();
    }

    [Fact]
    public async Task LoadReadsEveryPageIntoTheStoreAndAnnouncesIt()
    {
        // Two pages, each with two servers whose third octet is the page number, so the load
        // should store four addresses.
        _api.Respond = (request, _) => Json(Page(PageOf(request), 2,
            Item($"10.0.{PageOf(request)}.1:27016"), Item($"10.0.{PageOf(request)}.2:27016")));
        var updates = Record<ServersUpdatedMessage>();

        await NewLoader().LoadServers();

        Assert.Equal(["10.0.1.1:27016", "10.0.1.2:27016", "10.0.2.1:27016", "10.0.2.2:27016"],
            _store.Servers.Select(s => s.Address).Order());
        // The expected sequence is one Reset followed by a single Add carrying the loaded servers.
        Assert.Equal([ServerUpdateType.Reset, ServerUpdateType.Add], updates.Select(u => u.Value.Type));
    }

    [Fact]
    public async Task LaterPagesAreFetchedByQueryThreadsWorkersAtOnce()
    {
        // totalPages is 6, so pages 2 to 6 are five later pages, one for each of the five workers.
        _settings.Settings.QueryThreads = 5;
        var inFlight = 0;
        var allFiveAtOnce = new TaskCompletionSource();
        _api.Respond = async (request, _) =>
        {
            var page = PageOf(request);
            if (page > 1)
            {
                // The fifth concurrent request completes allFiveAtOnce, which releases every
                // waiting request at once.
                if (Interlocked.Increment(ref inFlight) == 5) allFiveAtOnce.TrySetResult();
                // The two-second bound lets a fetcher that runs fewer requests at once still
                // finish. In that case the assertion fails instead of the test hanging.
                await Task.WhenAny(allFiveAtOnce.Task, Task.Delay(TimeSpan.FromSeconds(2)));
                Interlocked.Decrement(ref inFlight);
            }
            return await Json(Page(page, 6, Item($"10.0.{page}.1:27016")));
        };

        await NewLoader().LoadServers();

        Assert.True(allFiveAtOnce.Task.IsCompleted);
    }

    [Fact]
    public async Task EmptyPageEndsWithTheErrorMessageAndARefreshReloads()
    {
        // An empty body, which the loader reports as an empty response.
        _api.Respond = (_, _) => Json("");
        // Without the manager, whose state and progress need the WPF dispatcher, the loader's own
        // events can be read directly.
        var loader = NewLoader(withManager: false);
        var errors = new ConcurrentQueue<string>();
        var states = new ConcurrentQueue<bool>();
        var progress = new ConcurrentQueue<(int, int, int)>();
        var servers = new ConcurrentQueue<DayZServer>();
        loader.ServerFetchingError += errors.Enqueue;
        loader.LoadingStateChanged += (_, isRefreshing) => states.Enqueue(isRefreshing);
        loader.ServerProgressChanged += (percent, processed, total) => progress.Enqueue((percent, processed, total));
        // ServersUpdated hands over batches, which are flattened into one queue so their servers
        // can be counted.
        loader.ServersUpdated += batch => batch.ForEach(servers.Enqueue);

        await loader.LoadServers();

        Assert.Equal("Server returned empty response", errors.Last());
        Assert.Empty(servers);

        _api.Respond = (_, _) => Json(Page(1, 1, Item("10.0.0.1:27016")));
        await loader.LoadServers(isRefresh: true);

        // A successful refresh raises ServerFetchingError with an empty string, which clears the
        // earlier message.
        Assert.Equal("", errors.Last());
        Assert.Single(servers);
        // Both of the last state changes carry true, because this load was started with isRefresh.
        Assert.All(states.TakeLast(2), Assert.True);
        // The final progress is 100 percent, with processed and total both 1.
        Assert.Equal((100, 1, 1), progress.Last());
    }

    [Fact]
    public async Task ALoadAnnouncesOnlyTheServersItAdds()
    {
        // Pushed by the Home list's promoted servers before the list loads.
        _content.AddUniqueServers([new DayZServer { Ip = "10.0.0.1", QueryPort = 27016 }]);
        _api.Respond = (_, _) => Json(Page(1, 1, Item("10.0.0.1:27016"), Item("10.0.0.2:27016")));
        var updates = Record<ServersUpdatedMessage>();

        await NewLoader().LoadServers();

        Assert.Equal(["10.0.0.2:27016"], updates.SelectMany(u => u.Value.Servers).Select(s => s.Address));
    }

    [Fact]
    public async Task StopLoadingEndsARunningLoad()
    {
        var laterPageAsked = new TaskCompletionSource();
        _api.Respond = async (request, ct) =>
        {
            // Page 1 reports three pages. Every later request waits until its token is cancelled,
            // so only StopLoading can end the load.
            if (PageOf(request) == 1) return await Json(Page(1, 3, Item("10.0.0.1:27016")));
            laterPageAsked.TrySetResult();
            await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage();
        };
        var loader = NewLoader();

        var load = loader.LoadServers();
        // Stopping waits until a later page is actually in flight, so cancellation hits a running
        // request.
        await laterPageAsked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await loader.StopLoading();
        await load.WaitAsync(TimeSpan.FromSeconds(10));

        // Only page 1's server reached the store.
        Assert.Single(_store.Servers);
    }

    [Fact]
    public async Task PingRefresherSendsTheMeasuredPingAndTheTimeoutValue()
    {
        using var responder = new UdpResponder();
        // Bound but never read, so a ping to its port gets no reply and times out.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var answering = Server(responder.Port);
        var unanswered = Server(((IPEndPoint)silent.Client.LocalEndPoint!).Port);
        _content.AddUniqueServers([answering, unanswered]);
        var sent = new ConcurrentDictionary<string, int?>();
        var bothSent = new TaskCompletionSource();
        // Collects the latest ping sent for each loopback server. The task completes once both
        // addresses have appeared in any of the messages.
        WeakReferenceMessenger.Default.Register<ServersDataUpdatedMessage>(_recipient, (_, m) =>
        {
            foreach (var s in m.UpdatedServers.Where(s => s.Ip == "127.0.0.1")) sent[s.Address] = s.Ping;
            if (sent.Count == 2) bothSent.TrySetResult();
        });
        var refresher = new ServerPingRefresher(NullLogger<IServerRefresher>.Instance, _content, _ping);
        await refresher.StartAsync(CancellationToken.None);

        await refresher.QueueRefresh(answering);
        await refresher.QueueRefresh(unanswered);
        await bothSent.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await refresher.StopAsync(CancellationToken.None);

        AssertMeasured(sent[answering.Address]);
        // The unanswered server gets 999, the timeout value, not null or -1.
        Assert.Equal(999, sent[unanswered.Address]);
        // The server objects in the store carry the same values as the messages.
        Assert.Equal(sent[answering.Address], answering.Ping);
        Assert.Equal(999, unanswered.Ping);
    }

    [Fact]
    public async Task PingsQueuedAfterClearBufferReachTheGrid()
    {
        using var responder = new UdpResponder();
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var answering = Server(responder.Port);
        var flushed = new TaskCompletionSource<int?>();
        WeakReferenceMessenger.Default.Register<ServersDataUpdatedMessage>(_recipient, (_, m) =>
        {
            var s = m.UpdatedServers.FirstOrDefault(s => s.Address == answering.Address);
            if (s is not null) flushed.TrySetResult(s.Ping);
        });
        var refresher = new ServerPingRefresher(NullLogger<IServerRefresher>.Instance, _content, _ping);
        await refresher.StartAsync(CancellationToken.None);

        // More than the 10 pings at once, so some are still queued when a refresh clears the buffer.
        for (var i = 0; i < 20; i++) await refresher.QueueRefresh(Server(((IPEndPoint)silent.Client.LocalEndPoint!).Port));
        // The answering server is queued after the buffer is cleared, and its ping must still be
        // sent and reported.
        refresher.ClearBuffer();
        await refresher.QueueRefresh(answering);
        var ping = await flushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await refresher.StopAsync(CancellationToken.None);

        AssertMeasured(ping);
    }

    [Fact]
    public async Task APingToASilentPortAfterALateReplyGivesTheTimeoutValue()
    {
        using var late = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var refresh = new CancellationTokenSource();
        // The receive starts before the ping, so the query's source endpoint is known and the late
        // reply can be aimed at it.
        var query = late.ReceiveAsync();
        var cancelled = _ping.GetPingAsync("127.0.0.1", ((IPEndPoint)late.Client.LocalEndPoint!).Port, refresh.Token);
        var asked = await query.WaitAsync(TimeSpan.FromSeconds(10));
        refresh.Cancel();
        // A ping ended by cancellation returns 0 rather than the timeout value.
        Assert.Equal(0, await cancelled);

        // The reply comes after its ping has ended; the next ping must not take it as its own.
        await late.SendAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41 }, asked.RemoteEndPoint);

        // The silent port never answers. Getting 999 shows the stale reply was not counted as this
        // ping's answer.
        Assert.Equal(999, await _ping.GetPingAsync("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port));
    }

    [Fact]
    public async Task RefreshingOneServerStoresItsFreshDataAndPing()
    {
        using var responder = new UdpResponder();
        var stored = Server(responder.Port);
        _content.AddUniqueServers([stored]);
        // Only /servers/{address} for the stored server answers, with 42 players. Every other
        // address gets 404, which GetServerAsync turns into null at the end of the test.
        _api.Respond = (request, _) => request.RequestUri!.AbsolutePath == $"/servers/{stored.Address}"
            ? Json(Item(stored.Address, players: 42))
            : Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var refreshed = new TaskCompletionSource<DayZServer>();
        WeakReferenceMessenger.Default.Register<ServersDataUpdatedMessage>(_recipient, (_, m) =>
        {
            // Skips any message whose server still has Ping -2 and waits for a later one.
            var s = m.UpdatedServers.FirstOrDefault(s => s.Address == stored.Address && s.Ping != -2);
            if (s is not null) refreshed.TrySetResult(s);
        });
        var refresher = new ServerRefresher(NullLogger<IServerRefresher>.Instance, _content, _ping, _apiService);
        await refresher.StartAsync(CancellationToken.None);

        // TryRefresh returns true when the server is accepted for refreshing.
        Assert.True(refresher.TryRefresh(stored));
        var sent = await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await refresher.StopAsync(CancellationToken.None);

        // The message carries the stored instance itself, updated in place, not a copy.
        Assert.Same(stored, sent);
        Assert.Equal(42, stored.Players);
        AssertMeasured(stored.Ping);
        Assert.Null(await _apiService.GetServerAsync("127.0.0.1:1"));
    }

    [Fact]
    public async Task HealthIsAvailableOnlyWhenHealthAnswers()
    {
        var health = new ServerHealthService(_api.Client, NullLogger<IServerHealthService>.Instance);

        // Only a 200 from /health counts. A 503 and a thrown HttpRequestException both give false
        // rather than an exception.
        _api.Respond = (request, _) => Task.FromResult(new HttpResponseMessage(
            request.RequestUri!.AbsolutePath == "/health" ? HttpStatusCode.OK : HttpStatusCode.NotFound));
        Assert.True(await health.CheckServerHealth());

        _api.Respond = (_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        Assert.False(await health.CheckServerHealth());

        _api.Respond = (_, _) => throw new HttpRequestException("refused");
        Assert.False(await health.CheckServerHealth());
    }

    [Fact]
    public async Task MapsItemsWithAndWithoutDetailedInfoAndAnUnknownOs()
    {
        _api.Respond = (_, _) => Json(Page(1, 1,
            """
            {"addr":"10.0.0.1:27016","gameport":2302,"name":"Detailed","players":"12","max_players":60,"os":"w",
             "detailedInfo":{"ip":"10.0.0.2","port_query":27017,"password":true,"first_person":true,
               "time":"22:10","day_acceleration":4.0,"night_acceleration":8.0,"description":"PvE #+ch",
               "mods":[{"id":1559212036,"title":"CF"}]}}
            """,
            """{"addr":"10.0.0.3:27020","gameport":2402,"name":"Plain","os":"mac"}"""));

        var page = await _apiService.GetServersAsync(1, 500);

        Assert.Equal(1, page.TotalPages);
        var detailed = page.Servers[0];
        // The address comes from detailedInfo, "12" is parsed to 12, "w" maps to Windows, and Ping
        // starts at -1.
        Assert.Equal(("10.0.0.2:27017", (ushort)2302, 12, ServerOs.Windows, -1), (detailed.Address, detailed.GamePort, detailed.Players, detailed.OS, detailed.Ping));
        // TimeAcceleration is expected to be 8, the night_acceleration value.
        Assert.Equal((true, true, true, 8f), (detailed.HasDetailedInfo, detailed.PasswordRequired, detailed.FirstPerson!.Value, detailed.TimeAcceleration!.Value));
        Assert.Equal((1559212036UL, "CF"), (Assert.Single(detailed.Mods).WorkshopId, detailed.Mods[0].Name));
        var plain = page.Servers[1];
        // Without detailedInfo, the top-level address is used, "mac" maps to Unknown, and both
        // flags are false.
        Assert.Equal(("10.0.0.3:27020", (ushort)2402, ServerOs.Unknown, false, false), (plain.Address, plain.GamePort, plain.OS, plain.HasDetailedInfo, plain.PasswordRequired));
        Assert.Empty(plain.Mods);
    }

    [Fact]
    public async Task APageWithZeroServersIsAnEmptyResponse()
    {
        // A page that has a valid shape but no servers is treated as an empty response and thrown.
        _api.Respond = (_, _) => Json(Page(1, 1));

        await Assert.ThrowsAsync<EmptyServerResponseException>(() => _apiService.GetServersAsync(1, 500));
    }

    /// <summary>
    /// The loader with its fetcher and the manager subscribed to it, as the container builds them.
    /// The manager passes the loader's state and progress on through the WPF dispatcher, which
    /// this host lacks, so a test that reads them takes the loader's own events, without the manager.
    /// </summary>
    private ServersLoaderService NewLoader(bool withManager = true)
    {
        var loader = new ServersLoaderService(new NewServerFetcher(_apiService, _settings),
            NullLogger<IServersLoaderService>.Instance, new DescriptionTagService(new TagParser()));
        // The manager is not kept in a variable; its constructor subscribes it to the loader, as
        // the container's wiring does.
        if (withManager) _ = new ServerLoadingManager(NullLogger<ServerLoadingManager>.Instance, loader, null!, _content, _messenger,
            new ServerPingRefresher(NullLogger<IServerRefresher>.Instance, _content, _ping));
        return loader;
    }

    private ConcurrentQueue<T> Record<T>() where T : class
    {
        var received = new ConcurrentQueue<T>();
        // The queue is its own recipient, so every call registers separately. Messages may come
        // from worker threads, hence ConcurrentQueue.
        _messenger.Register<T>(received, (_, m) => received.Enqueue(m));
        return received;
    }

    // A reply gives the time it took, under the 2000 ms receive timeout; 999 is the timeout value.
    private static void AssertMeasured(int? ping)
    {
        // 999 lies inside the range, so it is excluded by a separate check.
        Assert.InRange(ping!.Value, 1, 1999);
        Assert.NotEqual(999, ping);
    }

    private static DayZServer Server(int queryPort) =>
        new() { Ip = "127.0.0.1", QueryPort = (ushort)queryPort, GamePort = 2302, Players = 1, MaxPlayers = 60, Ping = -1 };

    private static int PageOf(HttpRequestMessage request) =>
        int.Parse(System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query)["page"]!);

    private static string Page(int page, int totalPages, params string[] items) =>
        $$"""{"page":{{page}},"totalPages":{{totalPages}},"hasNext":{{(page < totalPages ? "true" : "false")}},"servers":[{{string.Join(",", items)}}]}""";

    private static string Item(string addr, int players = 5) =>
        $$"""{"addr":"{{addr}}","gameport":2302,"name":"Server {{addr}}","players":{{players}},"max_players":60,"os":"l"}""";

    private static Task<HttpResponseMessage> Json(string body) =>
        Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });

    private sealed class FakeApi : HttpMessageHandler
    {
        /// <summary>
        /// Relative paths such as servers/… and health resolve against this base address.
        /// </summary>
        public FakeApi() => Client = new HttpClient(this) { BaseAddress = new Uri("http://api.test/") };

        public HttpClient Client { get; }

        public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Respond { get; set; } =
            (_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Respond(request, ct);
    }

    /// <summary>
    /// A game server's query port: answers every datagram after a short delay, as a server does.
    /// </summary>
    private sealed class UdpResponder : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free loopback port, which Port reads back.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

        /// <summary>
        /// The answer loop runs in the background from construction until Dispose closes the
        /// socket.
        /// </summary>
        public UdpResponder() => _ = AnswerAsync();

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

        public void Dispose() => _udp.Dispose();

        private async Task AnswerAsync()
        {
            try
            {
                while (true)
                {
                    var query = await _udp.ReceiveAsync();
                    // The short wait keeps the measured ping above zero, inside the range
                    // AssertMeasured accepts.
                    await Task.Delay(15);
                    await _udp.SendAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 1, 2, 3, 4 }, query.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }
    }
}
