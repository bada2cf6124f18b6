// Plain stand-in for the sign-in service the API trusts; not WHO's service.
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace IdentityProvider;

public class Program
{
    private const string ApiName = "icdapi";
    private const string Scope = "icdapi_access";

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        var rsa = RSA.Create(2048);
        var signingKey = new RsaSecurityKey(rsa) { KeyId = Guid.NewGuid().ToString("N") };
        var credentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256);
        var tokenHandler = new JsonWebTokenHandler();

        string IssuerFor(HttpRequest request)
        {
            var issuer = app.Configuration["Issuer"];
            if (string.IsNullOrWhiteSpace(issuer))
            {
                issuer = $"{request.Scheme}://{request.Host}";
            }
            return issuer.TrimEnd('/');
        }

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = IssuerFor(request);
            return Results.Json(new
            {
                issuer,
                jwks_uri = issuer + "/.well-known/openid-configuration/jwks",
                token_endpoint = issuer + "/connect/token",
                grant_types_supported = new[] { "client_credentials" },
                scopes_supported = new[] { Scope },
                token_endpoint_auth_methods_supported = new[] { "client_secret_basic", "client_secret_post" },
                id_token_signing_alg_values_supported = new[] { "RS256" },
                response_types_supported = new[] { "token" },
                subject_types_supported = new[] { "public" }
            });
        });

        app.MapGet("/.well-known/openid-configuration/jwks", () =>
        {
            var parameters = rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new
                    {
                        kty = "RSA",
                        use = "sig",
                        kid = signingKey.KeyId,
                        alg = "RS256",
                        n = Base64UrlEncoder.Encode(parameters.Modulus),
                        e = Base64UrlEncoder.Encode(parameters.Exponent)
                    }
                }
            });
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials")
            {
                return Results.BadRequest(new { error = "unsupported_grant_type" });
            }

            string clientId = form["client_id"];
            string clientSecret = form["client_secret"];
            string authorization = request.Headers.Authorization;
            if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                    var colon = decoded.IndexOf(':');
                    if (colon > 0)
                    {
                        clientId = Uri.UnescapeDataString(decoded.Substring(0, colon));
                        clientSecret = Uri.UnescapeDataString(decoded.Substring(colon + 1));
                    }
                }
                catch (FormatException)
                {
                    return Results.BadRequest(new { error = "invalid_client" });
                }
            }

            var client = app.Configuration.GetSection("Clients").GetChildren()
                .FirstOrDefault(c => c["ClientId"] == clientId);
            if (string.IsNullOrEmpty(clientId) || client == null || client["ClientSecret"] != clientSecret)
            {
                return Results.BadRequest(new { error = "invalid_client" });
            }

            string scope = form["scope"];
            if (!string.IsNullOrWhiteSpace(scope) && scope.Trim() != Scope)
            {
                return Results.BadRequest(new { error = "invalid_scope" });
            }

            var now = DateTime.UtcNow;
            var token = tokenHandler.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = IssuerFor(request),
                Audience = ApiName,
                IssuedAt = now,
                NotBefore = now,
                Expires = now.AddHours(1),
                SigningCredentials = credentials,
                Claims = new Dictionary<string, object>
                {
                    ["scope"] = Scope,
                    ["client_id"] = clientId,
                    ["jti"] = Guid.NewGuid().ToString("N")
                }
            });

            return Results.Json(new
            {
                access_token = token,
                expires_in = 3600,
                token_type = "Bearer",
                scope = Scope
            });
        });

        app.Run();
    }
}
