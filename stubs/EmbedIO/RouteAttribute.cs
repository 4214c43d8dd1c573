// Stand-in for the EmbedIO library (not served here): marks a controller method as answering a verb and route.
namespace EmbedIO.Routing;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class RouteAttribute : Attribute
{
    public RouteAttribute(HttpVerbs verb, string route)
    {
        Verb = verb;
        Route = route;
    }

    public HttpVerbs Verb { get; }

    public string Route { get; }
}
