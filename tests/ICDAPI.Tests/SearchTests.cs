/*
 * Exercises the API's search and autocode endpoints end to end. Requests go through a client from
 * the shared DefaultApi fixture, or from a fresh ApiFactory when a test needs other start options.
 * Each test sends a request, parses the body with ApiFactory.Json and inspects hits through the
 * helpers Hits, S, Get and Codes, which throw when an expected property is missing and so fail the
 * test. Foundation searches use the /icd/entity routes and linearization searches use the Mms
 * path. The last test reads back the analytics record the server writes for a search.
 */
using System.Net;
using System.Text.Json;
using AnalyticsCore;

namespace ICDAPI.Tests;

public class SearchTests : IClassFixture<DefaultApi>
{
    /// <summary>
    /// Prefix of foundation entity ids as they appear in response bodies; tests append an entity
    /// number to compare whole ids.
    /// </summary>
    private const string E = "http://id.who.int/icd/entity/";
    /// <summary>
    /// Relative path of the 2024-01 MMS linearization; endpoint names such as search and autocode
    /// are appended directly, so it must keep its trailing slash.
    /// </summary>
    private const string Mms = "/icd/release/11/2024-01/mms/";
    private readonly DefaultApi _api;

    public SearchTests(DefaultApi api)
    {
        _api = api;
    }

    /// <summary>
    /// GetProperty throws when destinationEntities is absent, so a response without a hit list
    /// fails here rather than looking like zero hits.
    /// </summary>
    private static JsonElement[] Hits(JsonElement r) => r.GetProperty("destinationEntities").EnumerateArray().ToArray();

    private static string S(JsonElement e, string p) => e.GetProperty(p).GetString();

    /// <summary>
    /// This helper checks no status code itself, so tests that expect an error status call GetAsync
    /// directly.
    /// </summary>
    private static async Task<JsonElement> Get(HttpClient c, string url) => await ApiFactory.Json(await c.GetAsync(url));

    /// <summary>
    /// Keeps the order of the hits, so comparing with an array checks both which codes came back
    /// and their ranking.
    /// </summary>
    private static string[] Codes(JsonElement r) => Hits(r).Select(h => S(h, "theCode")).ToArray();

    [Fact]
    public async Task FoundationSearch()
    {
        var c = _api.Client();
        var r = await Get(c, "/icd/entity/search?q=chol");
        Assert.False(r.GetProperty("error").GetBoolean());
        Assert.NotEqual(Guid.Empty, r.GetProperty("uniqueSearchId").GetGuid());
        Assert.Equal(E + "257068234", S(Hits(r)[0], "id"));
        Assert.Equal("<em class='found'>Chol</em>era", S(Hits(r)[0], "title"));

        // A POST with no body takes the same query-string parameters; with highlighting off the
        // title comes back plain, and the synonym that matched is reported in matchingPVs.
        r = await ApiFactory.Json(await c.PostAsync("/icd/entity/search?q=asiatic&propertiesToBeSearched=Synonym&highlightingEnabled=false&releaseId=2024-01", null));
        var h = Assert.Single(Hits(r));
        Assert.Equal("Cholera", S(h, "title"));
        var pv = h.GetProperty("matchingPVs")[0];
        Assert.Equal(("Synonym", "Asiatic cholera"), (S(pv, "propertyId"), S(pv, "label")));

        // nested under the matching parent unless flat
        r = await Get(c, "/icd/entity/search?q=escherichia&flatResults=false");
        h = Assert.Single(Hits(r));
        Assert.Equal(E + "1688127370", S(h, "id"));
        Assert.Contains(h.GetProperty("descendants").EnumerateArray(), d => S(d, "id") == E + "2000000001");
        // With subtreesFilter set to the child entity, that child itself is the single hit instead
        // of its parent.
        Assert.Equal(E + "2000000001", S(Assert.Single(Hits(await Get(c, $"/icd/entity/search?q=escherichia&subtreesFilter={E}2000000001"))), "id"));

        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/icd/entity/search?q=cholera&propertiesToBeSearched=Code")).StatusCode);
        // Asking this fixture for release 2023-01 gives 404 rather than an empty hit list.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/icd/entity/search?q=cholera&releaseId=2023-01")).StatusCode);
    }

    [Fact]
    public async Task LinearizationSearch()
    {
        var c = _api.Client();
        var r = await Get(c, Mms + "search?q=cholera");
        Assert.Equal(("1A00", "01"), (S(Hits(r)[0], "theCode"), S(Hits(r)[0], "chapter")));

        r = await ApiFactory.Json(await c.PostAsync(Mms + "search?q=ehec&propertiesToBeSearched=IndexTerm", null));
        var h = Assert.Single(Hits(r));
        Assert.Equal("1A03", S(h, "theCode"));
        Assert.Equal("IndexTerm", S(h.GetProperty("matchingPVs")[0], "propertyId"));

        // chapterFilter keeps only hits in the given chapter: carcinoma has none in chapter 01 but
        // includes 2C61 in chapter 02.
        Assert.Empty(Hits(await Get(c, Mms + "search?q=carcinoma&chapterFilter=01")));
        Assert.Contains("2C61", Codes(await Get(c, Mms + "search?q=carcinoma&chapterFilter=02")));
        Assert.Equal(["1A03.0"], Codes(await Get(c, $"{Mms}search?q=escherichia&subtreesFilter={E}1315318900")));
        // toxigenic finds nothing by plain matching and yields exactly one code once
        // useFlexisearch is on.
        Assert.Empty(Hits(await Get(c, Mms + "search?q=toxigenic")));
        Assert.Equal(["1A03.1"], Codes(await Get(c, Mms + "search?q=toxigenic&useFlexisearch=true")));
        // blocks have no code: only found outside medical coding mode
        Assert.Empty(Hits(await Get(c, Mms + "search?q=gastroenteritis")));
        h = Assert.Single(Hits(await Get(c, Mms + "search?q=gastroenteritis&medicalCodingMode=false")));
        Assert.Equal(E + "135352227", S(h, "id"));

        // A search with no q is rejected with 400, and the body names the missing parameter.
        var bad = await c.GetAsync(Mms + "search");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("q parameter should contain a value", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LinearizationSearchInSpanish()
    {
        // Starts its own server with release 2024-01 in English and Spanish; the using disposes it
        // when the test ends.
        using var api = new ApiFactory(("include", "2024-01_en-es"));
        // Unaccented query words still match the accented Spanish synonym.
        var h = Hits(await Get(api.Client("es"), Mms + "search?q=colera%20asiatico&highlightingEnabled=false"))[0];
        Assert.Equal(("1A00", "Cólera"), (S(h, "theCode"), S(h, "title")));
        Assert.Equal("Cólera asiático", S(h.GetProperty("matchingPVs")[0], "label"));
    }

    [Fact]
    public async Task AutocodeFoundationAndLinearization()
    {
        var c = _api.Client();
        var r = await Get(c, "/icd/entity/autocode?searchText=Asiatic%20cholera");
        Assert.Equal((E + "257068234", "Asiatic cholera"), (S(r, "foundationURI"), S(r, "matchText")));
        r = await Get(c, Mms + "autocode?searchText=EHEC%20infection");
        // Linearization autocode reports the linearization code together with the foundation
        // entity that matched, here a descendant grouped under 1A03, while linearizationURI points
        // at the parent entity.
        Assert.Equal(("1A03", E + "2000000001"), (S(r, "theCode"), S(r, "foundationURI")));
        Assert.Equal("http://id.who.int/icd/release/11/2024-01/mms/1688127370", S(r, "linearizationURI"));

        // 2 of 3 words: below the default threshold 0.75
        Assert.Null(S(await Get(c, Mms + "autocode?searchText=asiatic%20cholera%20outbreak"), "theCode"));
        // Lowering matchThreshold to 0.6 admits the 2/3 ≈ 0.67 word match that 0.75 rejected.
        Assert.Equal("1A00", S(await Get(c, Mms + "autocode?searchText=asiatic%20cholera%20outbreak&matchThreshold=0.6"), "theCode"));

        // A subtreesFilter of entity 42 is rejected with 400 on both the foundation and
        // linearization autocode routes.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/icd/entity/autocode?searchText=cholera&subtreesFilter={E}42")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"{Mms}autocode?searchText=cholera&subtreesFilter={E}42")).StatusCode);
    }

    [Fact]
    public async Task SearchesAreSavedAsAnalytics()
    {
        // A fresh temp folder per run, so the single-line assertion below sees only this test's
        // records.
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var api = new ApiFactory(("saveAnalytics", "true"), ("analyticsFolderName", folder), ("analyticsSourceIdentifier", "searchtest"));
        var c = api.Client();
        // The rejected request comes first; Assert.Single below then shows it left no record and
        // only the successful search wrote a line.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync(Mms + "search")).StatusCode);
        var r = await Get(c, Mms + "search?q=cholera");

        // The stored line is parsed with the analytics processor, and its search id must equal the
        // one returned to the client.
        var rec = TextFileAnalyticsProcessor.CreateServersideAnalyticsFromTextFileRecord(Assert.Single(ApiFactory.AnalyticsLines(folder)));
        Assert.Equal(r.GetProperty("uniqueSearchId").GetGuid(), rec.UniqueSearchId);
        Assert.Equal(("cholera", "2024-01", "en", true), (rec.SearchText, rec.ICD11ReleaseId, rec.LanguageCode, rec.Found));
    }
}
