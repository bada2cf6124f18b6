/*
 * Tests the ICD-10 endpoints of the shared default API: the list of releases, the releases that
 * hold a code, entities of one release in English and Spanish, 404 cases, and a start-up check of
 * the release settings. Get passes the language to ApiFactory.Client, which sends it as
 * Accept-Language, and asserts 200.
 */
using System.Net;
using System.Text.Json;

namespace ICDAPI.Tests;

public class ICD10Tests : IClassFixture<DefaultApi>
{
    private const string R10 = "http://id.who.int/icd/release/10";
    private readonly DefaultApi _api;

    public ICD10Tests(DefaultApi api)
    {
        _api = api;
    }

    private async Task<JsonElement> Get(string url, string language = "en")
    {
        return await ApiFactory.Json(await _api.Client(language).GetAsync(url));
    }

    [Fact]
    public async Task ReleasesAndTopLevelOfARelease()
    {
        var all = await Get("/icd/release/10");
        Assert.Equal(R10, all.GetProperty("@id").GetString());
        Assert.Equal(R10 + "/2019", all.GetProperty("latestRelease").GetString());
        // Releases are listed newest first, and latestRelease is the first one in that list.
        Assert.Equal(new[] { R10 + "/2019", R10 + "/2016" }, ApiFactory.Strings(all, "release"));

        var top = await Get("/icd/release/10/2019");
        Assert.Equal(R10 + "/2019", top.GetProperty("@id").GetString());
        Assert.Equal(new[] { R10 + "/2019/I", R10 + "/2019/II" }, ApiFactory.Strings(top, "child"));
        Assert.Equal("2019-01-01", top.GetProperty("releaseDate").GetString());
        Assert.Equal("2019", top.GetProperty("releaseId").GetString());
    }

    [Fact]
    public async Task ReleasesThatHoldACode()
    {
        // A code given without a release returns its title plus the list of releases that contain
        // it.
        var a00 = await Get("/icd/release/10/A00");
        Assert.Equal("Cholera", a00.GetProperty("title").GetProperty("@value").GetString());
        Assert.Equal(R10 + "/2019/A00", a00.GetProperty("latestRelease").GetString());
        Assert.Equal(new[] { R10 + "/2019/A00", R10 + "/2016/A00" }, ApiFactory.Strings(a00, "release"));

        // A code found in only one release lists just that release.
        var a011 = await Get("/icd/release/10/A01.1");
        Assert.Equal(new[] { R10 + "/2019/A01.1" }, ApiFactory.Strings(a011, "release"));
    }

    [Fact]
    public async Task EntityInEnglishAndSpanish()
    {
        var en = await Get("/icd/release/10/2019/A00.0");
        Assert.Equal(R10 + "/2019/A00.0", en.GetProperty("@id").GetString());
        Assert.Equal("Cholera due to Vibrio cholerae 01, biovar cholerae", en.GetProperty("title").GetProperty("@value").GetString());
        Assert.Equal("A00.0", en.GetProperty("code").GetString());
        Assert.Equal("category", en.GetProperty("classKind").GetString());
        Assert.Equal(R10 + "/2019/A00", en.GetProperty("parent").GetString());
        Assert.Equal("Classical cholera", en.GetProperty("inclusion")[0].GetProperty("label").GetProperty("@value").GetString());
        // The browser link is built from the release, the language and the code.
        Assert.Equal("https://icd.who.int/browse10/2019/en#/A00.0", en.GetProperty("browserUrl").GetString());

        var es = await Get("/icd/release/10/2019/A00.0", "es");
        // The title's @language follows the Accept-Language header sent by Client.
        Assert.Equal("es", es.GetProperty("title").GetProperty("@language").GetString());
        Assert.Equal("Cólera debido a Vibrio cholerae 01, biotipo cholerae", es.GetProperty("title").GetProperty("@value").GetString());
        Assert.Equal("Cólera clásico", es.GetProperty("inclusion")[0].GetProperty("label").GetProperty("@value").GetString());

        // a chapter: its parent is the release, its note and children are given
        var chapter = await Get("/icd/release/10/2019/I");
        // A chapter's parent is the release URI itself, not another entity.
        Assert.Equal(R10 + "/2019", chapter.GetProperty("parent").GetString());
        Assert.Equal(new[] { R10 + "/2019/A00-A09" }, ApiFactory.Strings(chapter, "child"));
        Assert.StartsWith("Use additional code", chapter.GetProperty("note").GetProperty("@value").GetString());
    }

    [Fact]
    public async Task UnknownCodeOrReleaseIsNotFound()
    {
        // In order: an unknown code with no release, an unknown release, a code in an unknown
        // release, a code in a release that lacks it, and an unknown code in a known release.
        foreach (var url in new[] { "/icd/release/10/Z99", "/icd/release/10/2018", "/icd/release/10/2018/A00", "/icd/release/10/2016/A01.1", "/icd/release/10/2019/Z99" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await _api.Client().GetAsync(url)).StatusCode);
        }
        // 2016 is loaded in English only
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Client("es").GetAsync("/icd/release/10/2016/A00.0")).StatusCode);
    }

    [Theory]
    [InlineData("icd10Conf:versions:1:latest", "true")]
    [InlineData("icd10Conf:versions:0:latest", "false")]
    public void StartFailsUnlessExactlyOneReleaseIsLatest(string key, string value)
    {
        using var api = new ApiFactory((key, value));
        Assert.Throws<ConfigurationFileException>(() => api.CreateClient());
    }
}
