/*
 * Read-only access to this client's SynkClientId and BOX API token.
 */
namespace Box.Applications.Synk.Interfaces.Helpers;

public interface ISettingsHelpers
{
    string SynkClientId { get; }

    string Token { get; }
}
