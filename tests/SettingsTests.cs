/*
 * Tests RuntimeSettings: parsing command-line flags, an interactive console prompt that writes a
 * settings file, and how ConfigureAppSettings layers configuration sources. The BoxApi helper
 * writes a fresh JSON file, builds a host from RuntimeSettings made from the given arguments plus
 * that file, and returns the resulting BoxApi section. The tests then read keys from that section
 * to see which source won.
 */
using Box.Applications.Synk.WorkerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Box.Applications.Synk.Tests;

public class SettingsTests
{
    [Fact]
    public void ParseArgs_ReadsFlagsAndTakesSilentAndServiceOutOfTheExportPath()
    {
        var settings = new RuntimeSettings();

        // The last argument carries " silent service" and a trailing quote after the path. The
        // assertions expect ExportPath to be just "/tmp/export", with IsSilent and IsService set
        // from those trailing words.
        settings.ParseArgs(["SETDT:01.01.2021", "LOADERRUN", "VERSION:6.2.1", "-exportPath", "/tmp/export silent service\""]);

        Assert.Equal("01.01.2021", settings.SETDT);
        Assert.Equal("6.2.1", settings.Version);
        Assert.Equal("/tmp/export", settings.ExportPath);
        Assert.True(settings.IsRunByLoader && settings.IsSilent && settings.IsService);
    }

    [Fact]
    public void ReadSettingsFromUser_WritesTheSettingsFileAndAsksForADateUntilOneParses()
    {
        var file = Path.Combine(Path.GetTempPath(), "synk-prompt.json");
        // File.Delete does not throw for a missing file, so the prompt always starts without an
        // existing settings file.
        File.Delete(file);
        var input = Console.In;
        // The lines answer the prompts in order: client id, base URL, secret, token, then a fifth
        // answer. "morgen" is a date that fails to parse, so the prompt must ask again and accept
        // "01.01.2021".
        Console.SetIn(new StringReader("client-9\nhttp://box.test\nc2VjcmV0\ntok\nJ\nmorgen\n01.01.2021\n"));
        var settings = new RuntimeSettings();
        try
        {
            settings.ReadSettingsFromUser(file);
        }
        finally
        {
            // Console.In is restored in finally so later tests never read from this fake input,
            // even if the prompt throws.
            Console.SetIn(input);
        }

        var boxApi = new ConfigurationBuilder().AddJsonFile(file).Build().GetSection("BoxApi");
        Assert.Equal(["client-9", "http://box.test", "c2VjcmV0", "tok"],
            new[] { "SynkClientId", "BaseUrl", "Secret", "Token" }.Select(k => boxApi[k]));
        Assert.Equal("01.01.2021", settings.SETDT);
    }

    private static IConfigurationSection BoxApi(string localJson, params string[] args)
    {
        // A GUID in the name gives each call its own file, so calls cannot see each other's JSON.
        var file = Path.Combine(Path.GetTempPath(), "synk-local-" + Guid.NewGuid() + ".json");
        File.WriteAllText(file, localJson);
        var settings = new RuntimeSettings(args);
        using var host = new HostBuilder().ConfigureAppSettings(settings, file).Build();
        return host.Services.GetRequiredService<IConfiguration>().GetSection("BoxApi");
    }

    [Fact]
    public void ConfigureAppSettings_DefaultsThenFileThenCommandLine()
    {
        // With an empty file every value comes from the defaults.
        var defaults = BoxApi("{}");
        Assert.Equal(["https://vault-box.example", "https://vault-box-backup.example", "300", "60", "True"],
            new[] { "BaseUrl", "SecondaryUrl", "SecondaryDuration", "OfflineWaitDuration", "OfflineWaitDurationUseDefault" }.Select(k => defaults[k]));

        // The file sets BaseUrl and OfflineWaitDuration, and the command line overrides both. An
        // explicit wait duration turns OfflineWaitDurationUseDefault to False.
        var overridden = BoxApi("{\"BoxApi\":{\"BaseUrl\":\"http://file.test\",\"OfflineWaitDuration\":\"30\"}}",
            "-baseUrl", "http://cli.test", "-secondaryUrl", "http://cli2.test", "-secondaryDuration", "5", "-offlineWaitDuration", "42");
        Assert.Equal(["http://cli.test", "http://cli2.test", "5", "42", "False"],
            new[] { "BaseUrl", "SecondaryUrl", "SecondaryDuration", "OfflineWaitDuration", "OfflineWaitDurationUseDefault" }.Select(k => overridden[k]));

        // A negative wait of -3 is rejected, so the default 60 is kept and UseDefault stays True.
        var invalid = BoxApi("{\"BoxApi\":{\"OfflineWaitDuration\":\"-3\"}}");
        Assert.Equal(["60", "True"], new[] { "OfflineWaitDuration", "OfflineWaitDurationUseDefault" }.Select(k => invalid[k]));
    }
}
