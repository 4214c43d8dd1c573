/*
 * Imitates the BOX server as an HttpMessageHandler, so the program's HttpClient calls are answered
 * in memory. Each request is first logged in Calls and refused when its host, or host plus path,
 * is in DeadHosts. All requests except /Ping are then checked for the bearer token and answered
 * from Config, from Reports or with a PDF built from the request. A PUT marks the routing named in
 * its path as executed, so later routing lists leave it out; tests fill the public members before
 * a run and read Calls and Updates after it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.JSONDefinition.JSON_enums;
using Box.Applications.Synk.Interfaces.Models;

namespace Box.Applications.Synk.Tests.Helpers;

/// <summary>
/// BOX answers for the tests, served through an HttpMessageHandler: BaseUrl is http://box.test, SecondaryUrl http://box2.test.
/// </summary>
public class FakeBox : HttpMessageHandler
{
    /// <summary>
    /// Served on /config; null is still answered with 200 and a JSON null, which is how a BOX
    /// without configuration is imitated.
    /// </summary>
    public SynkConfigModel Config { get; set; } = new();
    /// <summary>
    /// Feeds both the routing list and the search; PUTs mark their routings executed.
    /// </summary>
    public List<JSON_fulldata> Reports { get; } = new();
    public List<string> Updates { get; } = new();
    /// <summary>
    /// Hosts (or host plus path) that don't answer.
    /// </summary>
    public HashSet<string> DeadHosts { get; } = new();
    /// <summary>
    /// Host plus path of every request, including those to dead hosts; guarded by a lock, as
    /// requests may run in parallel.
    /// </summary>
    public List<string> Calls { get; } = new();

    /// <summary>
    /// Builds a report with one open routing (route_executed unset) and fresh ids; befDate defaults
    /// to now and the origin is fixed.
    /// </summary>
    public static JSON_fulldata Report(string order, string subType, string detail = "", routingTypes type = routingTypes.Digital,
        string printer = null, DateTime? befDate = null, DateTime? validFrom = null) => new()
    {
        Id = Guid.NewGuid(),
        full_maindetail = new JSON_maindetail
        {
            main_AuftragsID = order, main_uniqueJobID = "J-" + Guid.NewGuid().ToString("N")[..6],
            main_befDate = befDate ?? DateTime.Now, main_OriginID = "LAB-1"
        },
        full_routing = { new JSON_routing
        {
            route_id = Guid.NewGuid(), route_type = type, route_subtype = subType, route_subtypedetail = detail,
            route_printerDefinition = printer, route_validFrom = validFrom
        } }
    };

    /// <summary>
    /// Writes a settings file named after testname into the temp folder and returns its path. Its
    /// Token matches the bearer check in SendAsync, and calling it again with the same testname
    /// overwrites the same file.
    /// </summary>
    public static string WriteSettings(string testname)
    {
        var file = Path.Combine(Path.GetTempPath(), "synk-" + testname + ".json");
        File.WriteAllText(file, "{\"BoxApi\":{\"SynkClientId\":\"client-1\",\"BaseUrl\":\"http://box.test\",\"SecondaryUrl\":\"http://box2.test\"," +
                                "\"Secret\":\"" + Convert.ToBase64String(new byte[32]) + "\",\"Token\":\"tok\"}}");
        return file;
    }

    protected override void Dispose(bool disposing)
    {
        // Shared across runs: the host disposes its HttpClient, the box stays.
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        // Recorded before the dead-host check, so tests can see that an unanswered call was tried.
        lock (Calls) Calls.Add(request.RequestUri.Host + path);
        // Matching on host plus path lets a test kill one endpoint, such as box.test/Ping, while
        // config and routings still answer.
        if (DeadHosts.Contains(request.RequestUri.Host) || DeadHosts.Contains(request.RequestUri.Host + path))
        {
            // Throwing instead of returning an error status imitates a host that cannot be reached
            // at all.
            throw new HttpRequestException("BOX nicht erreichbar");
        }

        // Only /Ping goes without the token; every other request needs exactly the header Bearer
        // tok or gets 401.
        if (path != "/Ping" && request.Headers.Authorization?.ToString() != "Bearer tok")
        {
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        // The body is needed by search, which matches report ids in it, and by fromhtml, which
        // echoes it into the PDF.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        // Arms are tried in order, so the fixed paths win over the suffix and prefix rules. A
        // report PDF such as /api/reports/{id}/pdf contains its own path, so each one differs, and
        // any other PUT counts as a routing update.
        object answer = path switch
        {
            "/Ping" => true,
            "/api/synk/client-1/config" => Config,
            "/api/synk/client-1/routings" => Routings(),
            "/api/synk/client-1/search" => new SearchResponseModel
            {
                Results = Reports.Where(r => body.Contains(r.Id.ToString(), StringComparison.OrdinalIgnoreCase)).ToList()
            },
            "/api/pdf/fromhtml" => Encoding.UTF8.GetBytes("%PDF-1.4 " + body),
            _ when path.EndsWith("/pdf") => Encoding.UTF8.GetBytes("%PDF-1.4 " + path),
            _ when path.StartsWith("/api/sublabs/") => new List<object>(),
            _ when request.Method == HttpMethod.Put => Update(path),
            _ => null
        };
        // A null answer means 404, except on config paths, where it stays a 200 with null content;
        // byte arrays are written as base64 JSON strings by System.Text.Json.
        return answer == null && !path.EndsWith("/config")
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(answer, answer?.GetType() ?? typeof(object), options: JsonSerializerOptions.Web) };
    }

    /// <summary>
    /// Lists only routings not yet executed, grouped by report id and mapped to their validFrom;
    /// for two reports with one and two open routings, Reports is 2 and Routings is 3.
    /// </summary>
    private GetSynkRoutingsResponseModel Routings()
    {
        var open = Reports.Where(r => r.full_routing.Any(x => x.route_executed == null)).ToList();
        return new GetSynkRoutingsResponseModel
        {
            Results = open.ToDictionary(r => r.Id, r => r.full_routing.Where(x => x.route_executed == null)
                .ToDictionary(x => x.route_id, x => x.route_validFrom)),
            Reports = open.Count,
            Routings = open.Sum(r => r.full_routing.Count(x => x.route_executed == null))
        };
    }

    private object Update(string path)
    {
        lock (Updates) Updates.Add(path);
        // The routing id is whatever follows routings/ in the path; a path without it makes
        // Guid.Parse throw.
        var routingId = Guid.Parse(Regex.Match(path, "routings/(.+)$").Groups[1].Value);
        foreach (var routing in Reports.SelectMany(r => r.full_routing).Where(x => x.route_id == routingId))
        {
            // Marks every routing with that id as executed, so the next routing list leaves it
            // out.
            routing.route_executed = DateTime.Now;
        }

        return true;
    }
}
