/*
 * Holds the BoxApi section and reads SynkClientId and Token from it anew on every property access;
 * a missing key gives null.
 */
using Box.Applications.Synk.Interfaces.Helpers;

namespace Box.Applications.Synk.Helpers;

/// <summary>
/// Liest die BoxApi-Einstellungen aus der Konfiguration.
/// </summary>
public class SettingsHelpers : ISettingsHelpers
{
    private readonly IConfigurationSection _boxApi;

    public SettingsHelpers(IConfiguration config)
    {
        _boxApi = config.GetSection("BoxApi");
    }

    public string SynkClientId => _boxApi.GetValue<string>("SynkClientId");

    public string Token => _boxApi.GetValue<string>("Token");
}
