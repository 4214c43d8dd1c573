/*
 * Contract for running RestSharp calls against the active URL, with optional token and otp values
 * and a flag that allows a URL switch.
 */
using RestSharp;

namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IConnectionHelper
{
    string ActiveUrl { get; }

    void InitClients(string token);

    RestResponse<T> DoRequest<T>(Func<IRestClient, Task<RestResponse<T>>> restCall, string? token = null,
        string? otp = null, bool allowUrlSwitch = false);
}
