// Stand-in for the BOX web API server (the maker's server, not to be had here): the Synk routes, answered from boxdata.json.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;

namespace BoxServer;

public record SearchRequest(string FilterDefinition, bool WithRendering, int Limit, int Skip);
public record HtmlRequest(string HtmlContent, bool Landscape);

public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var data = JsonNode.Parse(File.ReadAllText(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "boxdata.json")));
        string clientId = (string)data["client"]["id"], token = (string)data["client"]["token"];
        var reports = data["reports"].AsArray();
        JsonNode Report(Guid id) => reports.FirstOrDefault(r => Guid.Parse((string)r["id"]) == id);

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.Equals("/Ping", StringComparison.OrdinalIgnoreCase) || ctx.Request.Headers.Authorization == "Bearer " + token) await next();
            else ctx.Response.StatusCode = 401;
        });

        app.MapGet("/Ping", () => true);

        app.MapGet("/api/synk/{client}/config", (string client) => { lock (data) return client == clientId ? Results.Json(data["config"]) : Results.Content("null", "application/json"); });

        app.MapGet("/api/synk/{client}/routings", (string client, bool? hasPdfPath) =>
        {
            var results = new JsonObject();
            int routings = 0;
            lock (data)
                foreach (var r in client == clientId ? reports : [])
                {
                    var open = r["full_routing"].AsArray().Where(t => t["route_executed"] == null && (string)t["route_type"] is "Digital" or "Print").ToList();
                    if (open.Count == 0) continue;
                    results[(string)r["id"]] = new JsonObject(open.Select(t => KeyValuePair.Create((string)t["route_id"], t["route_validFrom"]?.DeepClone())));
                    routings += open.Count;
                }
            return new JsonObject { ["results"] = results, ["reports"] = results.Count, ["routings"] = routings };
        });

        app.MapPost("/api/synk/{client}/search", (string client, SearchRequest req) =>
        {
            var ids = new HashSet<Guid>();
            try { CollectIds(BsonDocument.Parse(req.FilterDefinition), false, ids); }
            catch (Exception e) { return Results.BadRequest(e.Message); }
            lock (data)
            {
                var hits = client == clientId ? reports.Where(r => ids.Contains(Guid.Parse((string)r["id"]))).ToList() : [];
                int skip = Math.Max(req.Skip, 0), limit = req.Limit > 0 ? req.Limit : int.MaxValue;
                var page = hits.Skip(skip).Take(limit).Select(r => r.DeepClone()).ToArray();
                return Results.Json(new JsonObject { ["results"] = new JsonArray(page), ["hasFollowers"] = hits.Count > (long)skip + limit });
            }
        });

        app.MapGet("/api/reports/{id:guid}/pdf", (Guid id) =>
        {
            lock (data)
            {
                var m = Report(id)?["full_maindetail"];
                return m == null ? Results.NotFound()
                    : Results.Json(Pdf.Write([$"Befund {m["main_AuftragsID"]}", $"Auftrag {m["main_uniqueJobID"]}", $"Patient {m["main_PatientName"]}"]));
            }
        });

        app.MapPost("/api/pdf/fromhtml", (HtmlRequest req) => Pdf.Write(HtmlLines(req.HtmlContent ?? ""), req.Landscape));

        app.MapGet("/api/sublabs/{origin}/classes", (string origin) => { lock (data) return data["subLabClasses"]?[origin]?.DeepClone() ?? new JsonArray(); });

        app.MapPut("/api/synk/{client}/reports/{id:guid}/routings/{routing:guid}",
            (string client, Guid id, Guid routing, [FromBody] Guid[] further) =>
        {
            lock (data)
            {
                var r = Report(id);
                if (r == null) return Results.NotFound();
                if (client != clientId) return Results.Json(false);
                var done = (further ?? []).Append(routing).ToHashSet();
                foreach (var t in r["full_routing"].AsArray())
                    if (done.Contains(Guid.Parse((string)t["route_id"]))) t["route_executed"] = DateTime.Now;
                return Results.Json(true);
            }
        });

        app.Run();
    }

    // Every Binary value under an "_id" key: subtype 3 is C# legacy byte order, 4 is standard.
    static void CollectIds(BsonValue v, bool underId, HashSet<Guid> ids)
    {
        if (v is BsonBinaryData b && underId && b.SubType is BsonBinarySubType.UuidLegacy or BsonBinarySubType.UuidStandard)
            ids.Add(b.ToGuid(b.SubType == BsonBinarySubType.UuidLegacy ? GuidRepresentation.CSharpLegacy : GuidRepresentation.Standard));
        else if (v is BsonDocument d) foreach (var e in d) CollectIds(e.Value, underId || e.Name == "_id", ids);
        else if (v is BsonArray a) foreach (var x in a) CollectIds(x, underId, ids);
    }

    // A plain stand-in for an HTML renderer: the text, one line per block.
    static IEnumerable<string> HtmlLines(string html)
    {
        var s = Regex.Replace(html, @"\s+", " ");
        s = Regex.Replace(s, @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<br\b[^>]*>|</(tr|p|h[1-6]|li|div|table|ul|ol)\s*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
        s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
        return s.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0);
    }
}
