// Stand-in for the EmbedIO library (not served here): base of Web API controllers; a new one serves each request.
namespace EmbedIO.WebApi;

/// <summary>
/// Unlike EmbedIO's controller, this stub exposes no HttpContext, Request or Response.
/// </summary>
public abstract class WebApiController
{
}
