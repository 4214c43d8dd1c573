// Stand-in for the EmbedIO library (not served here): a web server, handed on to ASP.NET Core Kestrel.
using System.Net;
using EmbedIO.WebApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EmbedIO;

public class WebServer : IDisposable
{
    private readonly WebServerOptions _options = new();
    private readonly List<(string BaseRoute, WebApiModule Module)> _modules = new();
    private bool _cors;
    private WebApplication _app;
    private Task _running;

    public WebServer(Action<WebServerOptions> configure) => configure?.Invoke(_options);

    public WebServer WithCors()
    {
        _cors = true;
        return this;
    }

    // Sessions are not used by the program: accepted, nothing more.
    public WebServer WithLocalSessionManager() => this;

    public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
    {
        var module = new WebApiModule();
        configure?.Invoke(module);
        _modules.Add((baseRoute, module));
        return this;
    }

    // Starts listening in the background; the task ends when the server stops.
    public Task RunAsync(CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            foreach (var prefix in _options.UrlPrefixes)
            {
                // "*" and "+" (and host names) listen on every address.
                var uri = new Uri(prefix.Replace("://*", "://any").Replace("://+", "://any"));
                Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions> tls = o => { if (uri.Scheme == "https") o.UseHttps(_options.Certificate); };
                if (uri.Host == "localhost")
                    k.ListenLocalhost(uri.Port, tls);
                else if (IPAddress.TryParse(uri.Host, out var ip))
                    k.Listen(ip, uri.Port, tls);
                else
                    k.ListenAnyIP(uri.Port, tls);
            }
        });
        _app = builder.Build();
        if (_cors)
            _app.Use(async (ctx, next) =>
            {
                foreach (var h in new[] { "Origin", "Headers", "Methods" })
                    ctx.Response.Headers["Access-Control-Allow-" + h] = "*";
                if (HttpMethods.IsOptions(ctx.Request.Method))
                    ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                else
                    await next(ctx);
            });
        foreach (var (baseRoute, module) in _modules)
            module.Map(_app, baseRoute);
        return _running = _app.RunAsync(cancellationToken);
    }

    public void Dispose()
    {
        _app?.Lifetime.StopApplication();
        try { _running?.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { } // failed to start: nothing to stop
    }
}
