using System.Net;

namespace ICDAPI.Tests;

public class StartAndContentTests : IClassFixture<DefaultApi>
{
    private readonly DefaultApi _api;

    public StartAndContentTests(DefaultApi api)
    {
        _api = api;
    }

    [Fact]
    public async Task FoundationEntityWithAncestorsAndDescendants()
    {
        var e = await ApiFactory.Json(await _api.Client().GetAsync("/icd/entity/1688127370?include=ancestor,descendant"));
        Assert.Equal("Intestinal infections due to Escherichia coli", e.GetProperty("title").GetProperty("@value").GetString());
        Assert.Contains(e.GetProperty("ancestor").EnumerateArray(), a => a.GetString() == "http://id.who.int/icd/entity/1435254666");
        Assert.Contains(e.GetProperty("descendant").EnumerateArray(), a => a.GetString() == "http://id.who.int/icd/entity/2000000001");
    }
}
