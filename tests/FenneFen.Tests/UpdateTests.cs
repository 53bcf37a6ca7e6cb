/*
 * Tests the update checker against a fixed feed, and tests the filter on test-feed addresses.
 */
using System.Text;
using Xunit;

namespace FenneFen.Tests;

public class UpdateTests
{
    private sealed class Feed(string latest) : IUpdateFetching
    {
        public Task<byte[]> Fetch() =>
            Task.FromResult(Encoding.UTF8.GetBytes("{\"windows\":{\"latest\":\"" + latest + "\",\"notes\":\"New.\"}}"));
    }

    /// <summary>
    /// Runs one check with 1.4.0 as the current version and returns the notice kind handed to
    /// present.
    /// </summary>
    private static async Task<UpdateNoticeKind?> Check(string offered)
    {
        UpdateNoticeKind? shown = null;
        var checker = new UpdateChecker(new Feed(offered), new Defaults(Path.Combine(AppEnvironment.DataDirectory, Guid.NewGuid() + ".json")),
            "1.4.0", present: kind => shown = kind);
        await checker.CheckNow();
        return shown;
    }

    [Fact]
    public async Task ANewerVersionIsOfferedAndTheSameOneIsUpToDate()
    {
        Assert.IsType<UpdateNoticeKind.Available>(await Check("2.0.0"));
        Assert.IsType<UpdateNoticeKind.UpToDate>(await Check("1.4.0"));
        // TestFeed trims the address, and it returns null for a host that is not local.
        Assert.Equal("http://127.0.0.1:8480/version.json", UpdateFeed.TestFeed(_ => " http://127.0.0.1:8480/version.json "));
        Assert.Null(UpdateFeed.TestFeed(_ => "http://example.com:8480/version.json"));
    }
}
