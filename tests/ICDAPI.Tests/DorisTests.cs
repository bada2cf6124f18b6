/*
 * Tests the doris endpoint, which takes the causes on a death certificate either as query
 * parameters (GET) or as a JSON certificate (POST). It answers with the selected code, its stem,
 * their URIs, a report and a reject flag. The first two tests use the shared default API. The
 * others each start their own ApiFactory with changed settings and dispose it when the test ends.
 */
using System.Net;
using System.Text;

namespace ICDAPI.Tests;

public class DorisTests : IClassFixture<DefaultApi>
{
    private const string Doris = "/icd/release/11/2024-01/doris";
    private const string Mms = "http://id.who.int/icd/release/11/2024-01/mms/";
    private readonly DefaultApi _api;

    public DorisTests(DefaultApi api)
    {
        _api = api;
    }

    /// <summary>
    /// Sends the JSON as a UTF-8 body with an application/json content type.
    /// </summary>
    private static StringContent Body(string json) => new StringContent(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task GetAnswersLowerLineWithClusterOrUri()
    {
        var client = _api.Client();
        // The cluster is escaped so that its '&' stays inside the parameter value instead of
        // starting a new query parameter.
        var r = await ApiFactory.Json(await client.GetAsync(Doris + "?sex=1&estimatedAge=P60Y&causeOfDeathCodeA=1A00&causeOfDeathCodeB=" + Uri.EscapeDataString("2C61.0&XK8G")));
        Assert.False(r.GetProperty("reject").GetBoolean());
        // The answer is line B's cluster, and both stemURI and uri point to the stem entity, so
        // the extension code changes neither URI.
        Assert.Equal("2C61.0", r.GetProperty("stemCode").GetString());
        Assert.Equal("2C61.0&XK8G", r.GetProperty("code").GetString());
        Assert.Equal(Mms + "1000000203", r.GetProperty("stemURI").GetString());
        Assert.Equal(Mms + "1000000203", r.GetProperty("uri").GetString());
        Assert.Contains("2C61.0&XK8G", r.GetProperty("report").GetString());

        // Line B is given by URI here. The residual URI ending in /other maps to the code 2C61.Y
        // and comes back unchanged as uri.
        r = await ApiFactory.Json(await client.GetAsync(Doris + "?sex=2&estimatedAge=P40Y&causeOfDeathCodeA=2C61.0&causeOfDeathUriB=" + Uri.EscapeDataString(Mms + "1000000202/other")));
        Assert.Equal("2C61.Y", r.GetProperty("code").GetString());
        Assert.Equal(Mms + "1000000202/other", r.GetProperty("uri").GetString());
    }

    [Fact]
    public async Task PostCertificateAnswersOrRejects()
    {
        var client = _api.Client();
        // Part1 is an array of lines: the first has a coded cluster and an interval, the second a
        // linearization URI. The answer here is the entity of the second line.
        var r = await ApiFactory.Json(await client.PostAsync(Doris, Body(
            "{\"AdministrativeData\":{\"Sex\":1,\"EstimatedAge\":\"P60Y\"},\"Part1\":[{\"Conditions\":[{\"Code\":\"2C61.0&XK8G\"}],\"Interval\":\"3 years\"},"
            + "{\"Conditions\":[{\"LinearizationURI\":\"" + Mms + "257068234\"}]}]}")));
        Assert.False(r.GetProperty("reject").GetBoolean());
        Assert.Equal("1A00", r.GetProperty("stemCode").GetString());
        Assert.Equal("1A00", r.GetProperty("code").GetString());
        Assert.Equal(Mms + "257068234", r.GetProperty("uri").GetString());

        // An unknown code is not an HTTP error: the answer is 200 with reject set to true and an
        // error text that names the code.
        r = await ApiFactory.Json(await client.PostAsync(Doris, Body("{\"Part1\":[{\"Conditions\":[{\"Code\":\"9Z99\"}]}]}")));
        Assert.True(r.GetProperty("reject").GetBoolean());
        Assert.Contains("9Z99", r.GetProperty("error").GetString());

        // Truncated JSON gives 400.
        var bad = await client.PostAsync(Doris, Body("{\"Part1\":[{\"Conditions\":"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // Part1 given as an object instead of an array also gives 400.
        bad = await client.PostAsync(Doris, Body("{\"Part1\":{\"Conditions\":[]}}"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task EngineOnlyForReleasesWithRulesVersion()
    {
        // The default rules version is empty and only one release gets its own version, so the
        // other included release has no engine to run.
        using var api = new ApiFactory(("include", "2023-01_en,2024-01_en"), ("dorisVersion_default", ""), ("dorisVersion_2024-01", "stand-in-2"));
        var client = api.Client();
        var no = await client.PostAsync("/icd/release/11/2023-01/doris", Body("{\"Part1\":[{\"Conditions\":[{\"Code\":\"1A00\"}]}]}"));
        Assert.Equal(HttpStatusCode.BadRequest, no.StatusCode);
        Assert.Contains("not supported", await no.Content.ReadAsStringAsync());
        // The release that has a rules version still answers through the usual path.
        var r = await ApiFactory.Json(await client.GetAsync(Doris + "?sex=1&estimatedAge=P60Y&causeOfDeathCodeA=1A01"));
        Assert.Equal("1A01", r.GetProperty("code").GetString());
    }

    [Fact]
    public async Task DisabledDorisAnswers501()
    {
        // With doris disabled, both GET and POST answer 501, even for requests that are otherwise
        // valid.
        using var api = new ApiFactory(("enableDoris", "false"));
        var client = api.Client();
        Assert.Equal(HttpStatusCode.NotImplemented, (await client.PostAsync(Doris, Body("{\"Part1\":[]}"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotImplemented, (await client.GetAsync(Doris + "?sex=1&causeOfDeathCodeA=1A00")).StatusCode);
    }
}
