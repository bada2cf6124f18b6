/*
 * Tests the API with authorization switched on. AuthApi starts the identity provider's own test
 * host next to the API and sends the JWT bearer handler's backchannel requests into that in-memory
 * server, so tokens issued by the provider validate without any network. SignedInClient gets a
 * token from the provider by the client-credentials grant and puts it on an API client. Analytics
 * are written to a temporary folder, which the search test reads back and Dispose deletes. The
 * class fixture shares one AuthApi across the tests of AuthTests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using AnalyticsCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace ICDAPI.Tests;

/// <summary>The API in authorized mode, trusting the stand-in sign-in service run in-process</summary>
public class AuthApi : ApiFactory
{
    /// <summary>
    /// The same value is the provider's Issuer setting and the API's identityAuthority, so the
    /// issuer in issued tokens matches the authority the API checks; it also forms the token URL
    /// expected in the Swagger test.
    /// </summary>
    public const string Authority = "http://localhost";
    /// <summary>
    /// Static, so the folder is created once when the type is first used, and every AuthApi
    /// instance writes into and deletes that same folder.
    /// </summary>
    public static readonly string AnalyticsFolder = Directory.CreateTempSubdirectory().FullName;
    public readonly WebApplicationFactory<IdentityProvider.Program> Idp =
        new WebApplicationFactory<IdentityProvider.Program>().WithWebHostBuilder(b => b.UseSetting("Issuer", Authority));

    /// <summary>
    /// Replaces the base defaults: authorization becomes required, and analytics are saved into the
    /// temporary folder with the source identifier "authtest".
    /// </summary>
    public AuthApi() : base(("authorizationNotRequired", "false"), ("identityAuthority", Authority),
        ("saveAnalytics", "true"), ("analyticsFolderName", AnalyticsFolder), ("analyticsSourceIdentifier", "authtest"))
    {
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // ConfigureTestServices runs after the API's own registrations, so this change to the
        // options of the "Bearer" scheme is applied on top of them. Reading Idp.Server starts the
        // provider host if it is not yet running.
        builder.ConfigureTestServices(s => s.Configure<JwtBearerOptions>("Bearer", o => o.BackchannelHttpHandler = Idp.Server.CreateHandler()));
    }

    public async Task<HttpClient> SignedInClient()
    {
        // The client id, secret and scope must be ones the provider accepts; otherwise the status
        // assertion in Json fails before any token is read.
        var response = await Idp.CreateClient().PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = "icdapi-client",
            ["client_secret"] = "stub-secret-7f3a9c", ["scope"] = "icdapi_access",
        }));
        var token = (await Json(response)).GetProperty("access_token").GetString();
        var client = Client();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The API host stops first, then the provider. The analytics folder is deleted last, after
        // the host that writes into it.
        base.Dispose(disposing);
        Idp.Dispose();
        if (Directory.Exists(AnalyticsFolder)) Directory.Delete(AnalyticsFolder, true);
    }
}

public class AuthTests : IClassFixture<AuthApi>
{
    private readonly AuthApi _api;

    public AuthTests(AuthApi api)
    {
        _api = api;
    }

    [Fact]
    public async Task WithoutTokenRefusedWithTextOrBrowserLinks()
    {
        var response = await _api.Client().GetAsync("/icd/entity/257068234");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.StartsWith("Authentication failed.", await response.Content.ReadAsStringAsync());

        // Uses CreateClient rather than Client so that Accept holds only text/html, which makes
        // the 401 body an HTML page instead of plain text.
        var browser = _api.CreateClient();
        browser.DefaultRequestHeaders.Add("API-Version", "v2");
        browser.DefaultRequestHeaders.Add("Accept", "text/html");
        async Task<string> Html(string path)
        {
            var r = await browser.GetAsync(path);
            Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
            Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
            return await r.Content.ReadAsStringAsync();
        }
        var both = await Html("/icd/entity/257068234");
        // An entity that exists in both the linearization and the foundation gets links to both
        // browser views, each anchored at the entity id.
        Assert.Contains("(Mortality and Morbidity Statistics) by clicking <a href=https://icd.who.int/browse/2024-01/mms/en#257068234>", both);
        Assert.Contains("(Foundation) by clicking <a href=https://icd.who.int/browse/2024-01/foundation/en#257068234>", both);
        // An id that exists only in the foundation gets no linearization link.
        var foundationOnly = await Html("/icd/entity/2000000001");
        Assert.DoesNotContain("/mms/", foundationOnly);
        Assert.Contains("<a href=https://icd.who.int/browse/2024-01/foundation/en#2000000001>", foundationOnly);
        Assert.Contains("(http://id.who.int/icd/entity/999999999) does not exist in the classification", await Html("/icd/entity/999999999"));
        // the root of the entities and paths outside /icd/entity get the plain text
        Assert.DoesNotContain("does not exist", await Html("/icd/entity"));
        // Paths outside /icd/entity get the plain-text message even when HTML is asked for.
        Assert.StartsWith("Authentication failed.", await Html("/icd/release/11/2024-01/mms"));
    }

    [Fact]
    public async Task TokenOfTheSignInServiceOpensTheApiOthersAreRefused()
    {
        await ApiFactory.Json(await (await _api.SignedInClient()).GetAsync("/icd/entity/257068234"));

        // Signed with a freshly made RSA key that the provider never published. The issuer,
        // audience and claims look valid, so the refusal can only come from checking the signature
        // against the provider's keys.
        var forged = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = AuthApi.Authority, Audience = "icdapi", Expires = DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)) { KeyId = "forged" }, SecurityAlgorithms.RsaSha256),
            Claims = new Dictionary<string, object> { ["scope"] = "icdapi_access", ["client_id"] = "icdapi-client" },
        });
        var client = _api.Client();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", forged);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/icd/entity/257068234")).StatusCode);
    }

    [Fact]
    public async Task SearchRecordsTheClientIdOfTheToken()
    {
        var client = await _api.SignedInClient();
        await ApiFactory.Json(await client.GetAsync("/icd/release/11/2024-01/mms/search?q=cholera"));

        // Parses the first line of the analytics file with the same text-record format that the
        // analytics processor reads.
        var record = TextFileAnalyticsProcessor.CreateServersideAnalyticsFromTextFileRecord(ApiFactory.AnalyticsLines(AuthApi.AnalyticsFolder)[0]);
        // The client id comes from the token's client_id claim, which the provider set for the
        // client that signed in.
        Assert.Equal("icdapi-client", record.ICDAPIClientId);
        Assert.Equal("cholera", record.SearchText);
    }

    [Fact]
    public async Task SwaggerOffersClientCredentialsAtTheSignInService()
    {
        // Fetched without a token, so the Swagger document is open even in authorized mode.
        var doc = await ApiFactory.Json(await _api.CreateClient().GetAsync("/swagger/v2/swagger.json"));
        var flow = doc.GetProperty("components").GetProperty("securitySchemes").GetProperty("oauth2").GetProperty("flows").GetProperty("clientCredentials");
        Assert.Equal(AuthApi.Authority + "/connect/token", flow.GetProperty("tokenUrl").GetString());
    }
}
