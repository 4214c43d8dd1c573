/*
 * Checks how ConnectionHelper moves between the BOX base URL and its secondary URL, with outages
 * driven through FakeBox.DeadHosts, where a listed host throws as if unreachable. The first test
 * expects a switch to the secondary URL while box.test is down and a return once it answers again.
 * The second expects an OfflineException from the connection check and an empty ActiveUrl when
 * both hosts are down.
 */
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Tests.Helpers;
using Xunit;

namespace Box.Applications.Synk.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task DeadBaseUrl_FallsOverToSecondaryAndBackAfterSecondaryDuration()
    {
        // A SecondaryDuration of 1 goes into BoxApi:SecondaryDuration, which keeps the way back to
        // the base URL within the five seconds polled below.
        var env = new TestEnv(secondaryDuration: 1);
        env.Box.DeadHosts.Add("box.test");

        Assert.True(await env.BoxHelpers.IsConnectedAndServerOk());
        Assert.Equal("http://box2.test", env.Connection.ActiveUrl);
        await env.BoxHelpers.GetRoutingsAsync(true);
        // The routings call must reach box2.test, which shows that later calls use the secondary
        // URL too, not only the check.
        Assert.Equal("box2.test/api/synk/client-1/routings", env.Box.Calls.Last());

        env.Box.DeadHosts.Clear();
        // Polls every 100 ms, up to 50 times, until the connection is back on the base URL.
        for (var i = 0; i < 50 && env.Connection.ActiveUrl != "http://box.test"; i++) await Task.Delay(100);
        Assert.Equal("http://box.test", env.Connection.ActiveUrl);
    }

    [Fact]
    public async Task BothUrlsDead_IsOffline_WhileACallWithoutUrlSwitchFailsOnTheBaseUrl()
    {
        var env = new TestEnv();
        env.Box.DeadHosts.UnionWith(["box.test", "box2.test"]);

        // GetRoutingsAsync fails here with the error of the base URL itself, not an
        // OfflineException; only the connection check reports offline.
        var notSwitched = await Assert.ThrowsAnyAsync<Exception>(() => env.BoxHelpers.GetRoutingsAsync(true));
        Assert.IsNotType<OfflineException>(notSwitched);
        await Assert.ThrowsAsync<OfflineException>(() => env.BoxHelpers.IsConnectedAndServerOk());
        Assert.Equal("", env.Connection.ActiveUrl);
    }
}
