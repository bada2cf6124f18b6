/*
 * Tests the HTML pages of the coding tool and the browser. The tests cover redirects from the
 * short paths, the page direction for each language, the asset files a page links to, 404s for
 * unknown combinations, turning the coding tool off, and the /refresh endpoint reloading release
 * files from disk. The first test uses the shared default API. The others build their own
 * ApiFactory, whose settings sit on top of appsettings.json, and dispose it when done.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace ICDAPI.Tests;

public class PagesTests : IClassFixture<DefaultApi>
{
    private readonly DefaultApi _api;

    public PagesTests(DefaultApi api)
    {
        _api = api;
    }

    [Fact]
    public async Task CodingToolAndBrowserPages()
    {
        var client = _api.Client();
        foreach (var url in new[] { "/ct", "/ct11" })
        {
            var r = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            // Client turns automatic redirects off, so the 302 and its Location header reach the
            // test instead of being followed.
            Assert.Equal("/ct/2024-01/mms/en", r.Headers.Location.ToString());
        }
        foreach (var url in new[] { "/ct/2024-01/mms/en", "/browse/2024-01/mms/en" })
        {
            var html = await client.GetStringAsync(url);
            Assert.Contains("dir=\"ltr\"", html);
            // Collects the css and js files under /ct11/ect/ linked by href or src. Exactly two
            // must be linked, and each must be served.
            var files = Regex.Matches(html, "(?:href|src)=\"(/ct11/ect/[^\"]+\\.(?:css|js))\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, files.Count);
            foreach (var f in files)
            {
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(f)).StatusCode);
            }
        }
        // a language the release lacks, an unknown linearization, a release without MMS
        foreach (var url in new[] { "/ct/2024-01/mms/es", "/browse/2024-01/xyz/en", "/ct/2019/mms/en" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url)).StatusCode);
        }
    }

    [Fact]
    public async Task RightToLeftAndCodingToolOff()
    {
        // Includes the release with Arabic as well, so the right-to-left case can be checked
        // beside a left-to-right one.
        using (var api = new ApiFactory(("include", "2024-01_en-es-ar")))
        {
            var client = api.Client();
            Assert.Contains("dir=\"rtl\"", await client.GetStringAsync("/ct/2024-01/mms/ar"));
            Assert.Contains("lang=\"es\" dir=\"ltr\"", await client.GetStringAsync("/browse/2024-01/mms/es"));
        }
        // With the coding tool disabled, even the short path gives 404 instead of a redirect.
        using var off = new ApiFactory(("icd11Conf:EnableCodingTool", "false"));
        Assert.Equal(HttpStatusCode.NotFound, (await off.Client().GetAsync("/ct")).StatusCode);
    }

    [Fact]
    public async Task RefreshServesReloadedDailyVersionOnly()
    {
        // The release JSON files next to the test assembly are copied into a temporary folder, so
        // that editing them leaves the originals unchanged.
        var cloud = Path.Combine(Path.GetDirectoryName(typeof(PagesTests).Assembly.Location), "cloud");
        var dir = Directory.CreateTempSubdirectory("pages-refresh").FullName;
        var settings = new List<(string, string)>();
        // Two releases: index 0 is the default and has daily updates, while index 1 has neither.
        foreach (var (i, ver, file, daily) in new[] { (0, "2024-01", "icd11_2024-01-21.json", "true"), (1, "2023-01", "icd11_2023-01-23.json", "false") })
        {
            var p = $"icd11Conf:versions:{i}:";
            File.Copy(Path.Combine(cloud, file), Path.Combine(dir, file));
            // Each release needs its source file, identifier, default flag, update flag, one
            // language and one mms linearization; browserUrl is set to "NA" for the release and
            // for its linearization.
            settings.AddRange(new[] { (p + "source", Path.Combine(dir, file)), (p + "versionIdentifier", ver), (p + "defaultVersion", (i == 0).ToString()),
                (p + "dailyUpdates", daily), (p + "languages:0", "en"), (p + "browserUrl", "NA"),
                (p + "linearizations:0:linearizationId", "mms"), (p + "linearizations:0:browserUrl", "NA") });
        }
        using var api = new ApiFactory(settings.ToArray());
        var client = api.Client();
        async Task<string> Title(string url) => (await ApiFactory.Json(await client.GetAsync(url))).GetProperty("title").GetProperty("@value").GetString();
        Assert.Equal("Cholera", await Title("/icd/entity/257068234"));

        foreach (var file in Directory.GetFiles(dir))
        {
            // Renames the title in every copy, so both releases' files change on disk.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"Title\":{\"en\":\"Cholera\"", "\"Title\":{\"en\":\"Cholera renamed\""));
        }
        Assert.Contains("Refresh Completed", await client.GetStringAsync("/refresh"));

        // Only the release with daily updates is reloaded; the other keeps the old title even
        // though its file changed. /icd/entity without releaseId follows the default release.
        Assert.Equal("Cholera renamed", await Title("/icd/release/11/2024-01/mms/257068234"));
        Assert.Equal("Cholera renamed", await Title("/icd/entity/257068234"));
        Assert.Equal("Cholera", await Title("/icd/release/11/2023-01/mms/257068234"));
        Assert.Equal("Cholera", await Title("/icd/entity/257068234?releaseId=2023-01"));
        Directory.Delete(dir, true);
    }
}
