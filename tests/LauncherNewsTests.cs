using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

public class LauncherNewsTests {
    private const string News = "{\"schema\":1,\"publishedUtc\":\"2026-12-14T12:00:00Z\","
        + "\"patchNotes\":{\"title\":\"Patch 1.0.1\",\"summary\":\"Fixes.\",\"dateUtc\":\"2026-12-14T12:00:00Z\",\"version\":\"1.0.1\"},"
        + "\"announcements\":[{\"title\":\"Older\",\"summary\":\"a\",\"dateUtc\":\"2026-12-01T00:00:00Z\"},{\"title\":\"Newer\",\"summary\":\"b\",\"dateUtc\":\"2026-12-10T00:00:00+00:00\",\"url\":\"https://example.invalid/n\"}],"
        + "\"notice\":{\"title\":\"Past\",\"body\":\"over\",\"startsUtc\":\"2020-01-01T00:00:00Z\",\"endsUtc\":\"2020-01-02T00:00:00Z\"},"
        + "\"serverStatus\":{\"state\":\"online\",\"updatedUtc\":\"2026-01-01T00:00:00Z\",\"expiresUtc\":\"2099-01-01T00:00:00Z\"}}";

    [Fact]
    public void NewsIsLiveThenCachedThenBuiltIn() {
        using (var server = new TestServer()) {
            var cache = Path.Combine(TestServer.NewFolder(), "News.signed.json");
            server.Signed("news.json", News);
            var live = new NewsService(server.Launcher(), cache).LoadAsync(CancellationToken.None).Result;
            Assert.Equal(NewsSource.Live, live.Source);
            Assert.Equal(new[] { "Newer", "Older" }, Array.ConvertAll(live.Data.announcements, article => article.title));
            Assert.Null(live.Data.notice);
            Assert.Equal("online", live.Data.serverStatus.state);
            // With the feed gone, the verified copy on disk is shown.
            byte[] removed;
            server.Files.TryRemove("news.json", out removed);
            var cached = new NewsService(server.Launcher(), cache).LoadAsync(CancellationToken.None).Result;
            Assert.Equal(NewsSource.Cached, cached.Source);
            Assert.Equal("Patch 1.0.1", cached.Data.patchNotes.title);
            // With no channel URL, nothing is downloaded and the verified copy is still shown.
            File.Delete(Path.Combine(server.ConfigDirectory, "Channel.url.txt"));
            Assert.Equal(NewsSource.Cached, new NewsService(server.Launcher(), cache).LoadAsync(CancellationToken.None).Result.Source);
            // A cache that fails its signature counts as missing.
            File.WriteAllText(Path.Combine(server.ConfigDirectory, "Channel.public.xml"), new System.Security.Cryptography.RSACryptoServiceProvider(2048).ToXmlString(false));
            Assert.Equal(NewsSource.Bundled, new NewsService(server.Launcher(), cache).LoadAsync(CancellationToken.None).Result.Source);
        }
        var unconfigured = new NewsService(new LauncherService(TestServer.NewFolder(), false), Path.Combine(TestServer.NewFolder(), "News.signed.json"));
        Assert.Equal(NewsSource.Bundled, unconfigured.LoadAsync(CancellationToken.None).Result.Source);
    }

    [Fact]
    public void OlderLiveNewsDoesNotReplaceTheCache() {
        using (var server = new TestServer()) {
            var cache = Path.Combine(TestServer.NewFolder(), "News.signed.json");
            server.Signed("news.json", News);
            new NewsService(server.Launcher(), cache).LoadAsync(CancellationToken.None).Wait();
            server.Signed("news.json", News.Replace("\"publishedUtc\":\"2026-12-14T12:00:00Z\"", "\"publishedUtc\":\"2026-12-13T12:00:00Z\"").Replace("Patch 1.0.1", "Replayed"));
            var shown = new NewsService(server.Launcher(), cache).LoadAsync(CancellationToken.None).Result;
            Assert.Equal(NewsSource.Cached, shown.Source);
            Assert.Equal("Patch 1.0.1", shown.Data.patchNotes.title);
        }
    }

    [Theory]
    [InlineData("\"schema\":1", "\"schema\":2")]
    [InlineData("\"schema\":1", "\"schema\":\"1\"")]
    [InlineData("\"publishedUtc\":\"2026-12-14T12:00:00Z\"", "\"publishedUtc\":\"2026-12-14T12:00:00+03:00\"")]
    [InlineData("\"publishedUtc\":\"2026-12-14T12:00:00Z\"", "\"publishedUtc\":\"2026-13-14T12:00:00Z\"")]
    [InlineData("\"version\":\"1.0.1\"", "\"version\":\"1.0.1\",\"extra\":1")]
    [InlineData("\"state\":\"online\"", "\"state\":\"Online\"")]
    [InlineData("\"endsUtc\":\"2020-01-02T00:00:00Z\"", "\"endsUtc\":\"2020-01-01T00:00:00Z\"")]
    [InlineData("\"url\":\"https://example.invalid/n\"", "\"url\":\"http://example.invalid/n\"")]
    [InlineData("\"url\":\"https://example.invalid/n\"", "\"url\":\"https://user@example.invalid/n\"")]
    [InlineData("\"title\":\"Older\"", "\"title\":\"Line\\u2028break\"")]
    [InlineData("\"summary\":\"a\"", "\"summary\":\"bell\\u0007\"")]
    [InlineData("\"summary\":\"a\"", "\"summary\":\"\\ud800\"")]
    public void ParserRefusesMalformedNews(string valid, string broken) {
        Assert.NotNull(LauncherNewsParser.ParsePayload(Encoding.UTF8.GetBytes(News)));
        Assert.Throws<InvalidDataException>(() => LauncherNewsParser.ParsePayload(Encoding.UTF8.GetBytes(News.Replace(valid, broken))));
    }

    [Fact]
    public void ParserAcceptsMultilineSummariesAndCapsAnnouncements() {
        Assert.NotNull(LauncherNewsParser.ParsePayload(Encoding.UTF8.GetBytes(News.Replace("\"summary\":\"a\"", "\"summary\":\"two\\r\\nlines\\tok\""))));
        var article = "{\"title\":\"t\",\"summary\":\"s\",\"dateUtc\":\"2026-12-01T00:00:00Z\"}";
        var thirteen = "[" + string.Join(",", System.Linq.Enumerable.Repeat(article, 13)) + "]";
        var start = News.IndexOf("[", StringComparison.Ordinal);
        var tooMany = News.Substring(0, start) + thirteen + News.Substring(News.IndexOf("]", start, StringComparison.Ordinal) + 1);
        Assert.Throws<InvalidDataException>(() => LauncherNewsParser.ParsePayload(Encoding.UTF8.GetBytes(tooMany)));
    }

    [Fact]
    public void SnapshotShowsNoticeAndStatusOnlyInsideTheirWindows() {
        var news = LauncherNewsParser.ParsePayload(Encoding.UTF8.GetBytes(News));
        var snapshot = new NewsSnapshot(news, NewsSource.Live);
        var starts = DateTimeOffset.Parse("2020-01-01T00:00:00Z");
        Assert.NotNull(snapshot.NoticeAt(starts));
        Assert.Null(snapshot.NoticeAt(starts.AddTicks(-1)));
        Assert.Null(snapshot.NoticeAt(starts.AddDays(1)));
        Assert.NotNull(snapshot.ServerStatusAt(DateTimeOffset.Parse("2026-01-01T00:00:00Z")));
        Assert.Null(snapshot.ServerStatusAt(DateTimeOffset.Parse("2099-01-01T00:00:00Z")));
    }
}
