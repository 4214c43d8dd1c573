/*
 * Issues and checks short-lived HMAC-SHA256 JSON Web Tokens that carry this client's SynkClientId.
 * A GET on /token signs a token, and a POST on /token validates a posted token and returns the id
 * from it. Both endpoints derive their key from Program.Secret, so a token validates only while
 * that secret is unchanged.
 */
using Box.Applications.Synk.Interfaces.Helpers;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Box.Applications.Synk.Controller;

/// <summary>
/// Softwaretoken-Service: schreibt Tokens für diesen Synk-Client und liest sie wieder.
/// </summary>
public class ApiController : WebApiController
{
    private const string ClientIdClaim = "SynkClientId";

    /// <summary>
    /// Gültigkeit eines geschriebenen Tokens.
    /// </summary>
    private static readonly TimeSpan TokenValidity = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The key is built anew on each access from the Base64 text in Program.Secret, and
    /// Convert.FromBase64String throws FormatException if that text is not valid Base64.
    /// </summary>
    private static SymmetricSecurityKey SigningKey => new(Convert.FromBase64String(Program.Secret));

    [Route(HttpVerbs.Get, "/token")]
    public string GetToken()
    {
        var clientId = Program._runner.Services.GetRequiredService<ISettingsHelpers>().SynkClientId;
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = new Dictionary<string, object> { { ClientIdClaim, clientId } },
            Expires = DateTime.UtcNow.Add(TokenValidity),
            SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256)
        });
    }

    [Route(HttpVerbs.Post, "/token")]
    public string ReadToken([JsonData] string token)
    {
        // With ClockSkew at zero, a token is rejected as soon as its five minutes are over, with
        // no grace period. No issuer or audience is written into the token, so neither is checked
        // here. The asynchronous validation is waited on synchronously.
        var result = new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            ClockSkew = TimeSpan.Zero,
            IssuerSigningKey = SigningKey
        }).GetAwaiter().GetResult();
        if (!result.IsValid)
        {
            throw HttpException.Unauthorized();
        }

        return result.Claims[ClientIdClaim] as string;
    }
}
