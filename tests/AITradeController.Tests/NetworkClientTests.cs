/*
 * Exercises the network services against HTTP servers on loopback ports: the licence check, the
 * saved last good check, the teacher feed and copy settings, and the update check with hot update.
 * It also covers EA file cleanup, post-update cleanup, TradingView symbol mapping and headlines,
 * and the prompt library. Each service exposes a static base URL or folder, which a test points at
 * its Loopback server or at a temporary folder before calling it. A closed loopback port acts as
 * an unreachable server. These settings are static, so each test sets the ones it uses itself
 * rather than relying on an earlier test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AITradeController.Services;

namespace AITradeController.Tests;

/// <summary>The network clients, against loopback listeners that these tests run; no outside host.</summary>
public class NetworkClientTests
{
    /// <summary>An HTTP server on a free loopback port that answers every request through the handler.</summary>
    private sealed class Loopback : IDisposable
    {
        /// <summary>
        /// The listener lives as long as the instance; Dispose closes it, which makes the pending
        /// GetContextAsync fail and ends the serving loop.
        /// </summary>
        private readonly HttpListener _l = new();
        public string Url { get; }
        /// <summary>
        /// Path and query of each request in arrival order, so a test can check what a client asked
        /// for; the serving loop adds entries from another thread under a lock on the list.
        /// </summary>
        public List<string> Paths { get; } = new();

        /// <summary>
        /// The handler receives the path with its query and the request body as text, and returns
        /// the status code and the body to send.
        /// </summary>
        public Loopback(Func<string, string, (int Status, string Body)> handler)
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _l.Prefixes.Add(Url);
            _l.Start();
            // Requests are served one at a time on a background task, and the handler runs before
            // the response is closed. A variable the handler sets is therefore already set when
            // the client's awaited call returns.
            _ = Task.Run(async () =>
            {
                while (_l.IsListening)
                {
                    HttpListenerContext c;
                    // A failed wait, as happens after Close, ends the loop quietly instead of
                    // faulting the task.
                    try { c = await _l.GetContextAsync(); } catch { return; }
                    // The whole body is read as text before the handler runs, so the handler can
                    // parse the JSON the client posted.
                    var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    var path = c.Request.Url!.PathAndQuery;
                    lock (Paths) Paths.Add(path);
                    var (status, text) = handler(path, body);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    c.Response.StatusCode = status;
                    c.Response.OutputStream.Write(bytes);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => _l.Close();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port, which is read back and then released
        // so a Loopback or a closed URL can use it.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    /// <summary>A loopback URL on which nothing listens.</summary>
    private static string ClosedUrl() => $"http://127.0.0.1:{FreePort()}/";

    [Fact]
    public async Task LicenceCheck_UnreachableServer_IsNetworkErrorNotAThrow()
    {
        // Nothing listens on this port, so the connection is refused; CheckAsync is expected to
        // report that as NetworkError rather than throw.
        LicenseCheckService.BaseUrl = ClosedUrl();
        var r = await LicenseCheckService.CheckAsync(5012345);
        Assert.Equal(LicenseCheckService.Outcome.NetworkError, r.Outcome);
    }

    [Fact]
    public async Task LicenceCheck_Replies_DenialKeepsReason_AndNothingUnsignedPasses()
    {
        string? sent = null;
        // The handler captures reply by reference, so reassigning it before each call changes the
        // next answer without starting a new server.
        var reply = (0, "");
        using var srv = new Loopback((_, body) => { sent = body; return reply; });
        LicenseCheckService.BaseUrl = srv.Url;

        // A code 4003 reply with status denied is expected to give Denied and to keep the reason
        // and expiry exactly as the data holds them.
        reply = (200, """{"code":4003,"message":"授权已到期","data":{"status":"denied","reason":"expired","expiry":"2026-01-31"}}""");
        var denied = await LicenseCheckService.CheckAsync(5012345);
        Assert.Equal(LicenseCheckService.Outcome.Denied, denied.Outcome);
        Assert.Equal("expired", denied.Reason);
        Assert.Equal("2026-01-31", denied.Expiry);
        // The request carries the account and the fields every lornetra.com call sends.
        var req = JsonNode.Parse(sent!)!;
        Assert.Equal("5012345", (string?)req["account"]);
        Assert.Equal(UpdateService.MachineTag(), (string?)req["machine"]);
        // The signed reply text repeats the machine tag, so two calls must return the same tag.
        Assert.Equal(UpdateService.MachineTag(), UpdateService.MachineTag());
        Assert.Equal("pro", (string?)req["channel"]);

        // An "ok" for this account, machine and nonce, but with a signature no key of the licence
        // server made, is not a pass.
        using (var fake = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            var nonce = "";
            // This server echoes the client's nonce and signs account|machine|ok|expiry|nonce with
            // ECDSA P-256 over SHA-256, using a key made just for this test. Every field matches
            // the request, so BadSignature can only come from the signature check.
            using var signing = new Loopback((_, body) =>
            {
                nonce = (string)JsonNode.Parse(body)!["nonce"]!;
                var text = $"5012345|{UpdateService.MachineTag()}|ok|2099-01-01|{nonce}";
                var sig = Convert.ToBase64String(fake.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));
                return (200, JsonSerializer.Serialize(new { code = 0, message = "", data = new { account = "5012345", machine = UpdateService.MachineTag(), status = "ok", expiry = "2099-01-01", nonce, sig } }));
            });
            LicenseCheckService.BaseUrl = signing.Url;
            Assert.Equal(LicenseCheckService.Outcome.BadSignature, (await LicenseCheckService.CheckAsync(5012345)).Outcome);
        }

        LicenseCheckService.BaseUrl = srv.Url;
        // A 200 reply that is not the expected JSON gives BadSignature, not a pass. Replies 503
        // and 429 give NetworkError.
        reply = (200, "<html>captive portal</html>");
        Assert.Equal(LicenseCheckService.Outcome.BadSignature, (await LicenseCheckService.CheckAsync(5012345)).Outcome);
        reply = (503, "busy");
        Assert.Equal(LicenseCheckService.Outcome.NetworkError, (await LicenseCheckService.CheckAsync(5012345)).Outcome);
        reply = (429, "slow down");
        Assert.Equal(LicenseCheckService.Outcome.NetworkError, (await LicenseCheckService.CheckAsync(5012345)).Outcome);
    }

    [Fact]
    public void LastGoodCheck_IsKeptPerAccount_AndAFutureTimeIsNoCheck()
    {
        using var dir = new TestDir();
        // LastOkPath is static, and pointing it into the temporary folder keeps these saves inside
        // the test.
        LicenseCheckService.LastOkPath = Path.Combine(dir.Path, "license_ok.json");
        var a = DateTime.Now.AddHours(-3);
        var b = DateTime.Now.AddMinutes(-5);
        // Saves for two accounts share one file, and each account reads back only its own time; an
        // unsaved account gives null.
        LicenseCheckService.SaveLastOk(111, a);
        LicenseCheckService.SaveLastOk(222, b);
        Assert.Equal(a, LicenseCheckService.LoadLastOk(111));
        Assert.Equal(b, LicenseCheckService.LoadLastOk(222));
        Assert.Null(LicenseCheckService.LoadLastOk(333));

        // A saved time 30 days ahead reads back as null for that account, while the other account
        // keeps its earlier time.
        LicenseCheckService.SaveLastOk(111, DateTime.Now.AddDays(30));
        Assert.Null(LicenseCheckService.LoadLastOk(111));
        Assert.Equal(b, LicenseCheckService.LoadLastOk(222));
    }

    [Fact]
    public async Task TeacherFeed_Outcomes()
    {
        var reply = (0, "");
        using var srv = new Loopback((_, _) => reply);
        LicenseCheckService.BaseUrl = srv.Url;

        // The feed reply mixes nulls with values. A null is_demo is expected to stay null, a null
        // created_at to become an empty string, and a negative profit to come through as given.
        reply = (200, """{"code":0,"data":{"mode":"pick","latest_id":42,"server_ts":1767225600,"teacher":{"id":7,"title":"金牌教学","is_demo":null,"copy_allowed":true},"events":[{"id":41,"kind":"open","created_at":null,"symbol":"XAUUSD","lots":0.1},{"id":42,"kind":"close","created_at":"2026-01-01 08:00","symbol":"XAUUSD","profit":-3.5}]}}""");
        var found = await LicenseCheckService.FetchTeacherFeedAsync(1, 40);
        Assert.Equal(LicenseCheckService.FeedOutcome.Found, found.Outcome);
        Assert.Equal(42, found.LatestId);
        Assert.Equal(7, found.Teacher!.Id);
        Assert.Null(found.Teacher.IsDemo);
        Assert.Equal("", found.Events[0].CreatedAt);
        Assert.Equal(-3.5, found.Events[1].Profit);

        // Mode none maps to NoTeacher. The agent_ui block is still read, and Events is expected to
        // be a list rather than null.
        reply = (200, """{"code":0,"data":{"mode":"none","teacher":null,"pick_count":2,"agent_ui":{"text_style":"brief"}}}""");
        var none = await LicenseCheckService.FetchTeacherFeedAsync(1, 0);
        Assert.Equal(LicenseCheckService.FeedOutcome.NoTeacher, none.Outcome);
        Assert.Equal("brief", none.AgentUi!.TextStyle);
        Assert.NotNull(none.Events);

        // 404 has its own NotFound outcome; 429 is a plain Error whose message mentions
        // too-frequent requests.
        reply = (404, "not found");
        Assert.Equal(LicenseCheckService.FeedOutcome.NotFound, (await LicenseCheckService.FetchTeacherFeedAsync(1, 0)).Outcome);
        reply = (429, "");
        var limited = await LicenseCheckService.FetchTeacherFeedAsync(1, 0);
        Assert.Equal(LicenseCheckService.FeedOutcome.Error, limited.Outcome);
        Assert.Contains("频繁", limited.Error);

        // Copy settings: a server refusal comes back as Ok=false with its message.
        reply = (200, """{"code":4101,"message":"这个教学盘没有开通跟单"}""");
        var copy = await LicenseCheckService.CopySetAsync(1, "XAUUSD", true);
        Assert.False(copy.Ok);
        Assert.Equal("这个教学盘没有开通跟单", copy.Error);
    }

    [Fact]
    public async Task UpdateCheck_NoticeCodeIsAnAnswer_AndAnErrorThrowsItsMessage()
    {
        var reply = (0, "");
        using var srv = new Loopback((_, _) => reply);
        UpdateService.BaseUrl = srv.Url;

        // Code 2004 is treated as a notice, so the update info still comes back with the code and
        // message kept. The nonzero code 5001 below instead throws InvalidOperationException
        // carrying the message.
        reply = (200, """{"code":2004,"message":"本次更新需要重新拖 EA","data":{"has_update":true,"latest_version":"3.6","released":"2026-07-01","files":[]}}""");
        var info = await UpdateService.CheckAsync("3.5", 1, "sys");
        Assert.True(info.HasAnyUpdate);
        Assert.Equal(2004, info.Code);
        Assert.Equal("本次更新需要重新拖 EA", info.Message);

        reply = (200, """{"code":5001,"message":"账号未授权"}""");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAsync("3.5", 1));
        Assert.Equal("账号未授权", ex.Message);
    }

    [Fact]
    public async Task HotUpdate_InstallsOnlyAVerifiedEa()
    {
        using var dir = new TestDir();
        var experts = dir.Sub("Experts");
        // StagingDir is static and is set to a folder inside the temporary directory for this
        // test.
        UpdateService.StagingDir = Path.Combine(dir.Path, "staging");
        var ea = "EA v3.6 bytes";
        using var srv = new Loopback((_, _) => (200, ea));
        var file = new UpdateService.UpdateFile
        {
            Name = "lornetra.com-C3 v3.6.ex5", Url = srv.Url + "ea", Kind = "ea",
            Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ea)))
        };
        var info = new UpdateService.UpdateInfo { HasEaUpdate = true, LatestVersion = "3.6", Files = { file } };

        // With a matching hash, the call returns false yet installs the downloaded bytes under the
        // file's own name in the Experts folder.
        Assert.False(await UpdateService.ApplyHotUpdateAsync(info, experts));
        Assert.Equal(ea, File.ReadAllText(Path.Combine(experts, file.Name)));

        File.Delete(Path.Combine(experts, file.Name));
        // Here the hash no longer matches the download, so the call is expected to throw and leave
        // Experts empty.
        file.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.ApplyHotUpdateAsync(info, experts));
        Assert.Empty(Directory.GetFiles(experts));
    }

    [Fact]
    public void CleanupOldEaFiles_RemovesOnlyOlderVersionsOfTheKeptEa()
    {
        using var dir = new TestDir();
        var experts = dir.Sub("Experts");
        var t = DateTime.UtcNow.AddDays(-10);
        // The names cover another EA, an older version written in other case, an older .ex5 and
        // its .mq5 source, the unversioned name, the running version and a newer one.
        foreach (var n in new[] { "MyOwnEA.ex5", "LORNETRA.COM-C3 v3.4.ex5", "lornetra.com-C3 v3.5.ex5", "lornetra.com-C3 v3.5.mq5", "lornetra.com-C3.ex5", "lornetra.com-C3 v3.6.ex5", "lornetra.com-C3 v9.9.ex5" })
        {
            // Oldest first: the running v3.6 is older only than v9.9, which a hot update installed.
            File.WriteAllText(Path.Combine(experts, n), "x");
            // Each file gets a write time one hour after the previous one, so the array order runs
            // from oldest to newest.
            File.SetLastWriteTimeUtc(Path.Combine(experts, n), t = t.AddHours(1));
        }

        // Keep entries may be bare names or full paths. Of the seven files, only the v3.4 name
        // (matched ignoring case) and the v3.5 .ex5 are expected to go, giving 2. The .mq5, the
        // other EA, both kept files and the newer v9.9 stay.
        var n1 = UpdateService.CleanupOldEaFiles(experts, new[] { "lornetra.com-C3 v3.6.ex5", Path.Combine(experts, "lornetra.com-C3.ex5") });

        Assert.Equal(2, n1);
        Assert.Equal(new[] { "MyOwnEA.ex5", "lornetra.com-C3 v3.5.mq5", "lornetra.com-C3 v3.6.ex5", "lornetra.com-C3 v9.9.ex5", "lornetra.com-C3.ex5" },
            Directory.GetFiles(experts).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void CleanupAfterUpdate_TellsTheResultAndRemovesSwappedOutFiles()
    {
        using var dir = new TestDir();
        // AppDir is static and aims the cleanup at the temporary folder instead of the running
        // program's folder.
        UpdateService.AppDir = dir.Path;
        var exe = Path.Combine(dir.Path, "AITradeController.exe");
        File.WriteAllText(exe, "new");
        File.WriteAllText(exe + ".old", "old");
        File.WriteAllText(Path.Combine(dir.Sub("runtimes"), "lib.dll.old"), "old");

        // The version in --updated= is AppInfo.Version with .2 appended and gives updated. The
        // .old files are removed, including those in subfolders, leaving only the exe.
        Assert.Equal("updated", UpdateService.CleanupAfterUpdate(new[] { "--updated=" + AppInfo.Version + ".2" }));
        Assert.Equal(new[] { exe }, Directory.GetFiles(dir.Path, "*", SearchOption.AllDirectories));
        // A different version in the argument gives failed, and no argument at all gives an empty
        // string.
        Assert.Equal("failed", UpdateService.CleanupAfterUpdate(new[] { "--updated=99.9" }));
        Assert.Equal("", UpdateService.CleanupAfterUpdate(Array.Empty<string>()));
    }

    [Fact]
    public void MapSymbol_BrokerNamesToTradingView_AndIdeaFeeds()
    {
        // Broker suffixes such as .m, # and a trailing m are stripped, and GOLD maps to the XAUUSD
        // symbol. An unrecognised name or null falls back to that same symbol.
        Assert.Equal("OANDA:XAUUSD", TradingViewNewsService.MapSymbol("XAUUSD.m"));
        Assert.Equal("OANDA:XAUUSD", TradingViewNewsService.MapSymbol("GOLD#"));
        Assert.Equal("FX:EURUSD", TradingViewNewsService.MapSymbol("EURUSDm"));
        Assert.Equal("BITSTAMP:BTCUSD", TradingViewNewsService.MapSymbol("BTCUSD"));
        Assert.Equal("OANDA:XAUUSD", TradingViewNewsService.MapSymbol("ABCDEF"));
        Assert.Equal("OANDA:XAUUSD", TradingViewNewsService.MapSymbol(null));
        Assert.Equal("黄金", TradingViewNewsService.DisplayName("OANDA:XAUUSD"));
        // DisplayName gives a Chinese name for the gold symbol and the bare pair for others.
        Assert.Equal("EURUSD", TradingViewNewsService.DisplayName("FX:EURUSD"));

        Assert.NotEmpty(TradingViewNewsService.IdeaFeeds);
        Assert.Contains(TradingViewNewsService.IdeaFeeds, f => f.Feed == "cn_XAUUSD_recent" && f.Label.Length > 0);
    }

    [Fact]
    public async Task Headlines_CacheFirst_ThenTradingViewDirect_WithEnglishFallback()
    {
        using var cache = new Loopback((_, _) => (200, """{"updatedAt":1767225600,"lang":"zh","items":[{"id":"a","title":"金价走高","source":"财联社","bodyFile":"s/a.json","publishedUnix":1767225000}]}"""));
        // Any request without lang=en gets an empty list, so items from this server can only come
        // from the English request.
        using var tv = new Loopback((path, _) => path.Contains("lang=en")
            ? (200, """{"items":[{"id":"b","title":"Gold rises","provider":"reuters","published":1767225100,"storyPath":"/news/b"}]}""")
            : (200, """{"items":[]}"""));
        var svc = new TradingViewNewsService();
        // Both bases are static, so each step of this test changes them to switch which source can
        // answer.
        TradingViewNewsService.CacheBase = cache.Url;
        TradingViewNewsService.TvBase = tv.Url;

        var (items, lang) = await svc.GetHeadlinesAsync("OANDA:XAUUSD", 80);
        Assert.Equal("缓存", svc.LastSource);
        Assert.Equal(1767225600, svc.LastCacheUpdatedAt);
        // The cached item's bodyFile is what makes HasBody true.
        Assert.True(items.Single().HasBody);
        Assert.Equal("zh", lang);

        // With the cache unreachable, the service reads TradingView directly. LastCacheUpdatedAt
        // resets to 0, and the provider field becomes Source.
        TradingViewNewsService.CacheBase = ClosedUrl();
        (items, lang) = await svc.GetHeadlinesAsync("OANDA:XAUUSD", 80);
        Assert.Equal("TradingView", svc.LastSource);
        Assert.Equal(0, svc.LastCacheUpdatedAt);
        Assert.Equal("en", lang);
        Assert.Equal("reuters", items.Single().Source);
        // The symbol reaches the query string URL-encoded, with the colon as %3A.
        Assert.Contains(tv.Paths, p => p.Contains("symbol=OANDA%3AXAUUSD"));

        TradingViewNewsService.TvBase = ClosedUrl();
        // With both sources unreachable, the call is expected to throw InvalidOperationException
        // rather than return an empty list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetHeadlinesAsync("OANDA:XAUUSD", 80));
    }

    [Fact]
    public async Task PromptLibrary_DetailHashMatchesTheAppliedPromptsHash()
    {
        var reply = (0, "");
        using var srv = new Loopback((_, _) => reply);
        PromptLibraryService.BaseUrl = srv.Url;
        var svc = new PromptLibraryService();

        reply = (200, """{"code":0,"data":{"libraryVersion":"2026.07","items":[{"id":"trend","name":"趋势","contentHash":"abc"},{"id":"range","name":"震荡"}]}}""");
        var m = await svc.GetManifestAsync();
        Assert.Equal(2, m.Count);
        // The manifest is fetched by a request whose query carries action=manifest, and both items
        // are read even though one has no contentHash.
        Assert.Contains("action=manifest", srv.Paths.Last());

        reply = (200, """{"code":0,"data":{"item":{"id":"trend","prompts":{"ai1":"看图","ai2":"风控","ai3":"盯盘"}}}}""");
        var d = await svc.GetDetailAsync("trend");
        // The same text PromptsPage hashes for the prompts in use.
        var local = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("看图\n---\n风控\n---\n盯盘"))).ToLowerInvariant();
        // The detail reply has no contentHash. The expected value is the lower-case hex SHA-256 of
        // the ai1, ai2 and ai3 prompts joined in that order by a newline, ---, and a newline.
        Assert.Equal(local, d.Item.ContentHash);

        reply = (200, """{"code":4004,"message":"模板已下架"}""");
        // A nonzero code on the detail call throws InvalidOperationException whose message is the
        // server's text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetDetailAsync("gone"));
        Assert.Equal("模板已下架", ex.Message);
    }
}
