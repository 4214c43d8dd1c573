// Stand-in for the EmbedIO library (not served here): binds a parameter to the request body read as JSON.
namespace EmbedIO.WebApi;

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class JsonDataAttribute : Attribute
{
}
