// Stand-in for the EmbedIO library (not served here): the options of a web server.
using System.Security.Cryptography.X509Certificates;

namespace EmbedIO;

public class WebServerOptions
{
    internal X509Certificate2 Certificate { get; private set; }

    internal List<string> UrlPrefixes { get; } = new();

    public WebServerOptions WithCertificate(X509Certificate2 certificate)
    {
        Certificate = certificate;
        return this;
    }

    public WebServerOptions WithUrlPrefix(string urlPrefix)
    {
        UrlPrefixes.Add(urlPrefix);
        return this;
    }

    // Kestrel serves in every mode.
    public WebServerOptions WithMode(HttpListenerMode mode) => this;
}
