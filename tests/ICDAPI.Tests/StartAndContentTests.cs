/*
 * Checks how the API starts and serves content: start options that must abort startup,
 * warm-up-and-exit mode, header negotiation, foundation and linearization browsing, language
 * fallback, and the context, swagger and schema routes. Two-release tests share a TwoReleasesApi
 * fixture with 2023-01 in English and 2024-01 in English and Spanish, while the rest use
 * DefaultApi. xUnit creates each fixture once for the class, so tests change only the clients they
 * create, never the servers. Tests with broken options build and dispose their own ApiFactory, and
 * Value reads the text of a language-tagged property.
 */
using System.Net;
using System.Text.Json;

namespace ICDAPI.Tests;

/// <summary>
/// Server fixture with two releases loaded, so tests can see the default release, the release list
/// and a release lacking a language.
/// </summary>
public class TwoReleasesApi : ApiFactory
{
    public TwoReleasesApi() : base(("include", "2023-01_en,2024-01_en-es"))
    {
    }
}

public class StartAndContentTests : IClassFixture<DefaultApi>, IClassFixture<TwoReleasesApi>
{
    /// <summary>
    /// Base of linearization URIs in responses; a release id and linearization name are appended.
    /// </summary>
    private const string Release = "http://id.who.int/icd/release/11/";
    private readonly DefaultApi _api;
    private readonly TwoReleasesApi _two;

    public StartAndContentTests(DefaultApi api, TwoReleasesApi two)
    {
        _api = api;
        _two = two;
    }

    private static string Value(JsonElement e, string property) => e.GetProperty(property).GetProperty("@value").GetString();

    /// <summary>
    /// Each row is a start option that must stop the server from starting, with the text expected
    /// in the resulting exception.
    /// </summary>
    [Theory]
    [InlineData("acceptLicense", "false", "Accept license is not provided")]
    [InlineData("include", "2099-01_en", "Invalid classification version provided in the include 2099-01")]
    [InlineData("include", "2024-01_xx", "xx is not a valid language code for the release 2024-01")]
    public void StartStopsWithTheReason(string key, string value, string message)
    {
        // an unknown release is also looked up in the online version list: point that at this machine
        using var api = new ApiFactory((key, value), ("customVersionsUrl", "http://127.0.0.1:9/"));
        // Startup failures surface from CreateClient; matching against ex.ToString() also covers
        // messages carried by inner exceptions.
        var ex = Assert.ThrowsAny<Exception>(() => api.CreateClient());
        Assert.Contains(message, ex.ToString());
    }

    [Fact]
    public void WarmUpAndExitStopsOnItsOwn()
    {
        // Warm-up mode loads the data and ends by itself; exit code 0 and the loading line in the
        // output show it ran to completion.
        var (exitCode, output) = ApiFactory.WarmUpAndExit();
        Assert.Equal(0, exitCode);
        Assert.Contains("Loading cloud_2023-01-23_release-mms_en", output);
    }

    [Fact]
    public async Task ApiVersionAndAcceptHeaders()
    {
        var response = await _api.Client().GetAsync("/icd/entity");
        Assert.Equal("v2.5", response.Headers.GetValues("API-Version").Single());

        // A bare CreateClient client is built so the required headers can be added one at a time,
        // showing the server's answer to each one missing or wrong.
        var plain = _api.CreateClient();
        plain.DefaultRequestHeaders.Add("Accept", "application/json");
        response = await plain.GetAsync("/icd/entity");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("API-Version header missing", await response.Content.ReadAsStringAsync());

        // Version v1 is refused as deprecated with 404, not with the 400 of a missing header.
        plain.DefaultRequestHeaders.Add("API-Version", "v1");
        response = await plain.GetAsync("/icd/entity");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("deprecated", await response.Content.ReadAsStringAsync());

        // Version and language without Accept give 412 Precondition Failed.
        var noAccept = _api.CreateClient();
        noAccept.DefaultRequestHeaders.Add("API-Version", "v2");
        noAccept.DefaultRequestHeaders.Add("Accept-Language", "en");
        Assert.Equal((HttpStatusCode)412, (await noAccept.GetAsync("/icd/entity")).StatusCode);
    }

    [Fact]
    public async Task Foundation()
    {
        var client = _two.Client();
        var top = await ApiFactory.Json(await client.GetAsync("/icd/entity"));
        // Without releaseId this server answers from 2023-01; releaseId=2024-01 switches the
        // release.
        Assert.Equal("2023-01", top.GetProperty("releaseId").GetString());
        Assert.Contains("http://id.who.int/icd/entity/1435254666", ApiFactory.Strings(top, "child"));
        var top2024 = await ApiFactory.Json(await client.GetAsync("/icd/entity?releaseId=2024-01"));
        Assert.Equal("2024-01-21", top2024.GetProperty("releaseDate").GetString());

        var e = await ApiFactory.Json(await client.GetAsync("/icd/entity/1688127370?include=ancestor,descendant"));
        Assert.Equal("Intestinal infections due to Escherichia coli", Value(e, "title"));
        Assert.Contains("http://id.who.int/icd/entity/1435254666", ApiFactory.Strings(e, "ancestor"));
        Assert.Contains("http://id.who.int/icd/entity/2000000001", ApiFactory.Strings(e, "descendant"));
        // ancestor and descendant appear only when asked for through include.
        Assert.False((await ApiFactory.Json(await client.GetAsync("/icd/entity/1688127370"))).TryGetProperty("ancestor", out _));

        // child is not an accepted include value, so the request is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/icd/entity/1688127370?include=child")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/icd/entity/999")).StatusCode);
        // Release 2019-04 is not loaded on this server, so the entity lookup fails with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/icd/entity/257068234?releaseId=2019-04")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/icd/entity/1000000204?releaseId=2023-01")).StatusCode);
    }

    [Fact]
    public async Task Linearization()
    {
        var client = _two.Client();
        var releases = await ApiFactory.Json(await client.GetAsync("/icd/release/11/mms"));
        // latestRelease names 2023-01 even though the release list below puts 2024-01 first.
        Assert.Equal(Release + "2023-01/mms", releases.GetProperty("latestRelease").GetString());
        Assert.Equal(new[] { Release + "2024-01/mms", Release + "2023-01/mms" }, ApiFactory.Strings(releases, "release"));

        var chapters = await ApiFactory.Json(await client.GetAsync("/icd/release/11/2024-01/mms"));
        // The sequence comparison checks the order of the chapters as well as their ids.
        Assert.Equal(new[] { "1435254666", "1630407678", "1920852714" }.Select(id => Release + "2024-01/mms/" + id), ApiFactory.Strings(chapters, "child"));

        var cholera = await ApiFactory.Json(await client.GetAsync("/icd/release/11/2024-01/mms/257068234?include=ancestor"));
        Assert.Equal("1A00", cholera.GetProperty("code").GetString());
        Assert.Equal("http://id.who.int/icd/entity/257068234", cholera.GetProperty("source").GetString());
        Assert.Contains(Release + "2024-01/mms/1435254666", ApiFactory.Strings(cholera, "ancestor"));
        // axisName is a full URI; only its last path segment is compared.
        Assert.Equal("hasSeverity", cholera.GetProperty("postcoordinationScale")[0].GetProperty("axisName").GetString().Split('/').Last());

        var other = await ApiFactory.Json(await client.GetAsync("/icd/release/11/2024-01/mms/1688127370/other"));
        Assert.Equal("1A03.Y", other.GetProperty("code").GetString());
        // Without a release id the unspecified residual lists one entry per loaded release, two
        // here.
        var versions = await ApiFactory.Json(await client.GetAsync("/icd/release/11/mms/1688127370/unspecified"));
        Assert.Equal(2, ApiFactory.Strings(versions, "release").Length);

        // lookup maps a foundation entity to the linearization entity that holds it: 2000000001
        // resolves to 1A03.
        var lookup = await ApiFactory.Json(await client.GetAsync("/icd/release/11/2024-01/mms/lookup?foundationUri=http://id.who.int/icd/entity/2000000001"));
        Assert.Equal("1A03", lookup.GetProperty("code").GetString());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/icd/release/11/2023-01/mms/1000000204")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/icd/release/11/2023-01/icf")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/icd/release/11/xyz")).StatusCode);
        // The morbidity name is redirected permanently to mms with the same entity id.
        var redirect = await client.GetAsync("/icd/release/11/2024-01/morbidity/257068234");
        Assert.Equal(HttpStatusCode.MovedPermanently, redirect.StatusCode);
        Assert.Equal("/icd/release/11/2024-01/mms/257068234", redirect.Headers.Location.ToString());

        // The default fixture serves the icf linearization for 2024-01, while the 2023-01 icf
        // request above is a 404.
        var walking = await ApiFactory.Json(await _api.Client().GetAsync("/icd/release/11/2024-01/icf/1000000413"));
        Assert.Equal("d450", walking.GetProperty("code").GetString());
    }

    [Fact]
    public async Task AcceptLanguage()
    {
        var es = await ApiFactory.Json(await _two.Client("es").GetAsync("/icd/release/11/2024-01/mms/257068234"));
        Assert.Equal("Cólera", Value(es, "title"));
        Assert.Equal("es", es.GetProperty("title").GetProperty("@language").GetString());
        // 2023-01 is loaded in English only, so a Spanish request gets 404 with a reason instead
        // of English text.
        var lacking = await _two.Client("es").GetAsync("/icd/release/11/2023-01/mms/257068234");
        Assert.Equal(HttpStatusCode.NotFound, lacking.StatusCode);
        Assert.Contains("Not available in the requested language", await lacking.Content.ReadAsStringAsync());
        var frEn = _two.Client();
        // Clearing first drops any Accept-Language the client already sends;
        // TryAddWithoutValidation sends the q-weighted list as written.
        frEn.DefaultRequestHeaders.AcceptLanguage.Clear();
        frEn.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "fr-CA,fr;q=0.8,en;q=0.5");
        // French is not loaded, so the answer comes in the next acceptable language, English.
        Assert.Equal("Cholera", Value(await ApiFactory.Json(await frEn.GetAsync("/icd/entity/257068234")), "title"));
    }

    [Fact]
    public async Task ContextsSwaggerAndSchema()
    {
        var client = _api.Client();
        var context = await ApiFactory.Json(await client.GetAsync("/icd/contexts/contextForTopLevel.json"));
        Assert.True(context.TryGetProperty("@context", out _));
        var swagger = await ApiFactory.Json(await client.GetAsync("/swagger/v2/swagger.json"));
        // The swagger document must list the linearization search route under its templated path.
        Assert.True(swagger.GetProperty("paths").TryGetProperty("/icd/release/11/{releaseId}/{linearizationname}/search", out _));
        // The schema route answers with a redirect to an external documentation page rather than
        // with content.
        var schema = await client.GetAsync("/icd/schema");
        Assert.Equal("https://icd.who.int/icdapi/docs/ICD-schema.html", schema.Headers.Location.ToString());
    }
}
