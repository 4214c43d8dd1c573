// Stand-in for the EmbedIO library (not served here): which HTTP listener to use (the stand-in always uses Kestrel).
namespace EmbedIO;

public enum HttpListenerMode
{
    EmbedIO,
    Microsoft
}
