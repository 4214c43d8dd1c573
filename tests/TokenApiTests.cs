/*
 * Checks that a token from ApiController.GetToken reads back as the configured client id and that
 * ReadToken rejects an altered token with HTTP 401. The test sets static Program.Secret and
 * Program._runner, so it runs in the "Program" collection, where xUnit runs tests one at a time
 * rather than in parallel.
 */
using Box.Applications.Synk.Controller;
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Interfaces.Helpers;
using EmbedIO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Box.Applications.Synk.Tests;

[Collection("Program")]
public class TokenApiTests
{
    [Fact]
    public void Token_IsReadBackWithTheClientId_AndRefusedOnceChanged()
    {
        // Fixed 32-byte key, base64-encoded.
        Program.Secret = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        Program._runner = new HostBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string> { ["BoxApi:SynkClientId"] = "client-7" }))
            .ConfigureServices(s => s.AddTransient<ISettingsHelpers, SettingsHelpers>())
            .Build();
        var api = new ApiController();

        var token = api.GetToken();
        var parts = token.Split('.');
        // Swaps the last character of the second dot-separated segment between 'A' and 'B', so the
        // token always changes.
        parts[1] = parts[1][..^1] + (parts[1][^1] == 'A' ? 'B' : 'A');

        Assert.Equal("client-7", api.ReadToken(token));
        Assert.Equal(401, Assert.Throws<HttpException>(() => api.ReadToken(string.Join('.', parts))).StatusCode);
    }
}
