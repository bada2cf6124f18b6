/*
 * Tests the codeinfo endpoint of the shared default API. The tests cover how a single code, a
 * postcoordinated cluster or a cluster split across extra path segments is parsed, normalized and
 * resolved into a stem URI and axis URIs, and which 404 messages come back for codes that fail.
 * Get asserts 200 and returns the parsed JSON. NotFound asserts 404 and reads the body as a single
 * JSON string.
 */
using System.Net;
using System.Text.Json;

namespace ICDAPI.Tests;

public class CodeInfoTests : IClassFixture<DefaultApi>
{
    /// <summary>
    /// Request prefix; the code is appended as one or more further path segments.
    /// </summary>
    private const string Mms = "/icd/release/11/2024-01/mms/codeinfo/";
    private const string Uri = "http://id.who.int/icd/release/11/2024-01/mms/";
    private readonly DefaultApi _api;

    public CodeInfoTests(DefaultApi api)
    {
        _api = api;
    }

    private async Task<JsonElement> Get(string path) => await ApiFactory.Json(await _api.Client().GetAsync(path));

    /// <summary>Asserts 404 with the error message (sent as a JSON string) containing the given text</summary>
    private async Task NotFound(string path, string message)
    {
        var response = await _api.Client().GetAsync(path);
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // GetString throws if the body is not a JSON string, so this also checks the body's shape.
        Assert.Contains(message, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetString());
    }

    [Fact]
    public async Task StemCode()
    {
        var e = await Get(Mms + "1A00");
        Assert.Equal("1A00", e.GetProperty("code").GetString());
        Assert.Equal("1A00", e.GetProperty("stemCode").GetString());
        Assert.Equal(Uri + "257068234", e.GetProperty("stemId").GetString());
        Assert.Equal(Uri + "codeinfo/1A00", e.GetProperty("@id").GetString());
    }

    [Fact]
    public async Task ClusterAsExtraRoutesAndEncodedSlash()
    {
        // Three spellings of one cluster: a literal slash that splits it into route segments, an
        // escaped slash, and all lower case. Each must give the same upper-case code with & and /
        // decoded.
        foreach (var path in new[] { "2C61.0%26XK8G/1A00%26XS25", "2C61.0%26XK8G%2F1A00%26XS25", "2c61.0%26xk8g%2f1a00%26xs25" })
        {
            var e = await Get(Mms + path);
            // '&' attaches extension codes to the preceding stem and '/' starts a second stem;
            // that second stem shows up under associatedWith.
            Assert.Equal("2C61.0&XK8G/1A00&XS25", e.GetProperty("code").GetString());
            Assert.Equal("2C61.0", e.GetProperty("stemCode").GetString());
            Assert.Equal(Uri + "1000000203", e.GetProperty("stemId").GetString());
            Assert.Equal(new[] { Uri + "257068234" }, ApiFactory.Strings(e, "associatedWith"));
            Assert.Equal(new[] { Uri + "1000000312" }, ApiFactory.Strings(e, "laterality"));
            Assert.Equal(new[] { Uri + "1000000304" }, ApiFactory.Strings(e, "hasSeverity"));
        }
    }

    [Fact]
    public async Task FlexibleModeTakesEachCodesRoleFromTheCode()
    {
        // Here '/' stands before the extension XK8G and '&' before the stem 1A00. Flexible mode
        // regroups the codes by their kind, giving 2C61.0&XK8G/1A00.
        var e = await Get(Mms + "2C61.0/XK8G%261A00?flexiblemode=true");
        Assert.Equal("2C61.0&XK8G/1A00", e.GetProperty("code").GetString());
        Assert.Equal(new[] { Uri + "257068234" }, ApiFactory.Strings(e, "associatedWith"));
        // without flexible mode the swapped separators are an error
        await NotFound(Mms + "2C61.0/XK8G%261A00", "'XK8G' is an extension code");
    }

    [Fact]
    public async Task ConvertToTerminalCodesGivesTheUnspecifiedChild()
    {
        // 2C61 has children, so this option turns it into its unspecified child .Z, and stemId
        // gains the /unspecified suffix.
        var e = await Get(Mms + "2C61%26XK9K?convertToTerminalCodes=true");
        Assert.Equal("2C61.Z&XK9K", e.GetProperty("code").GetString());
        Assert.Equal("2C61.Z", e.GetProperty("stemCode").GetString());
        Assert.Equal(Uri + "1000000202/unspecified", e.GetProperty("stemId").GetString());
        Assert.Equal(new[] { Uri + "1000000313" }, ApiFactory.Strings(e, "laterality"));
        // and in a cluster given as extra route segments
        Assert.Equal("2C61.Z&XK9K/1A00", (await Get(Mms + "2C61%26XK9K/1A00?convertToTerminalCodes=true")).GetProperty("code").GetString());
        // a leaf stem stays as it is
        Assert.Equal("1A00", (await Get(Mms + "1A00?convertToTerminalCodes=true")).GetProperty("code").GetString());
        // Without the option, a stem that has children is returned as given.
        Assert.Equal("2C61", (await Get(Mms + "2C61")).GetProperty("code").GetString());
    }

    [Fact]
    public async Task UnknownCodeOrExtensionNotAllowedIsNotFoundWithMessage()
    {
        await NotFound(Mms + "9Z99", "'9Z99' is not found");
        // XK8G is a known extension but is not allowed on this stem, so the request fails with a
        // message rather than being dropped silently.
        await NotFound(Mms + "1A00%26XK8G", "'XK8G' cannot be used to postcoordinate '1A00'");
    }

    [Fact]
    public async Task IcfCodeInUpperCaseIsFound()
    {
        // The code is typed in upper case, and the answer gives it in lower case as the
        // classification spells it.
        var e = await Get("/icd/release/11/2024-01/icf/codeinfo/B1100");
        Assert.Equal("b1100", e.GetProperty("code").GetString());
        Assert.Equal("http://id.who.int/icd/release/11/2024-01/icf/1000000404", e.GetProperty("stemId").GetString());
    }
}
