// Stand-in for the EmbedIO library (not served here): the HTTP verbs a route answers to.
namespace EmbedIO;

public enum HttpVerbs
{
    Any,
    Delete,
    Get,
    Head,
    Options,
    Patch,
    Post,
    Put
}
