/*
 * Maps each BOX API call onto a REST route and runs it through the IConnectionHelper, whose
 * clients the constructor initializes with the configured token. Calls specific to this client go
 * under a route built from the escaped SynkClientId. Every method does its request synchronously
 * and returns an already completed Task, so callers block until the response arrives. Only the
 * ping and the config call let the connection helper switch URL.
 */
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.Models;
using RestSharp;

namespace Box.Applications.Synk.Helpers;

/// <summary>
/// Alle Aufrufe der BOX-API; jeder läuft mit dem Token über den <see cref="IConnectionHelper"/>.
/// </summary>
public class BoxHelpers : IBoxHelpers
{
    private const string PingRoute = "/Ping";

    private readonly IConnectionHelper _connection;
    private readonly ISettingsHelpers _settings;

    public BoxHelpers(IConnectionHelper connection, ISettingsHelpers settings)
    {
        _connection = connection;
        _settings = settings;
        _connection.InitClients(_settings.Token);
    }

    /// <summary>
    /// A null SynkClientId becomes an empty segment, giving "/api/synk/"; any other id is
    /// percent-escaped, so "a b" gives "/api/synk/a%20b".
    /// </summary>
    private string SynkRoute => "/api/synk/" + Uri.EscapeDataString(_settings.SynkClientId ?? "");

    /// <summary>
    /// Shared by every call except the ping: builds the request, attaches the body as JSON only
    /// when one is given, passes the configured token to DoRequest and returns the deserialized
    /// Data of the response.
    /// </summary>
    private T Request<T>(Method method, string route, object body = null, bool allowUrlSwitch = false)
    {
        var request = new RestRequest(route, method);
        if (body != null)
        {
            request.AddJsonBody(body);
        }

        return _connection.DoRequest(c => c.ExecuteAsync<T>(request), _settings.Token, allowUrlSwitch: allowUrlSwitch).Data;
    }

    /// <summary>
    /// The ping passes no token and reports only whether the status code was a success; it ignores
    /// the bool body.
    /// </summary>
    public Task<bool> IsConnectedAndServerOk() =>
        Task.FromResult(_connection.DoRequest(c => c.ExecuteGetAsync<bool>(new RestRequest(PingRoute)), allowUrlSwitch: true).IsSuccessStatusCode);

    public Task<SynkConfigModel> GetSynkConfigAsync() =>
        Task.FromResult(Request<SynkConfigModel>(Method.Get, SynkRoute + "/config", allowUrlSwitch: true));

    /// <summary>
    /// bool.ToString gives "True" or "False", so the value is lowered to send "hasPdfPath=true" or
    /// "hasPdfPath=false".
    /// </summary>
    public Task<GetSynkRoutingsResponseModel> GetRoutingsAsync(bool hasPdfPath) =>
        Task.FromResult(Request<GetSynkRoutingsResponseModel>(Method.Get, SynkRoute + "/routings?hasPdfPath=" + hasPdfPath.ToString().ToLower()));

    public Task<SearchResponseModel> GetQueryAsync(SearchRequestModel searchModel) =>
        Task.FromResult(Request<SearchResponseModel>(Method.Post, SynkRoute + "/search", searchModel));

    public Task<byte[]> GetPdfByteArrayAsync(JSON_fulldata report) =>
        Task.FromResult(Request<byte[]>(Method.Get, "/api/reports/" + report.Id + "/pdf"));

    public Task<byte[]> GetPdfByteArrayAsync(PdfFromHtmlRequestModel request) =>
        Task.FromResult(Request<byte[]>(Method.Post, "/api/pdf/fromhtml", request));

    public Task<List<SubLabClass>> GetSubLabClassAsync(string originId) =>
        Task.FromResult(Request<List<SubLabClass>>(Method.Get, "/api/sublabs/" + Uri.EscapeDataString(originId ?? "") + "/classes"));

    /// <summary>
    /// The PUT result is read as bool and then dropped, so the returned Task carries no value.
    /// </summary>
    public Task UpdateRoutingAsync(JSON_fulldata report, Guid routingId, List<Guid> additionalRoutingIds) =>
        Task.FromResult(Request<bool>(Method.Put, SynkRoute + "/reports/" + report.Id + "/routings/" + routingId, additionalRoutingIds));
}
