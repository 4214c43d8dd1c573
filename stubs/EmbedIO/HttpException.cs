// Stand-in for the EmbedIO library (not served here): an exception that answers the request with an HTTP status code.
namespace EmbedIO;

public class HttpException : Exception
{
    public HttpException(int statusCode, string message = null)
        : base(message ?? $"HTTP {statusCode}")
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }

    public static HttpException Unauthorized(string message = null) => new(401, message);
}
