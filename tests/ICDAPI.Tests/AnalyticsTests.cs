/*
 * Tests of the API's analytics recording, each starting the web API through ApiFactory with
 * settings that switch saving on or off and point it at a temporary folder from NewFolder, which
 * Dispose removes. Most tests make the API write a record, either a posted client click or a
 * search, then read the file that the TextFileAnalyticsProcessor is writing and parse its lines
 * back with that class's record readers. Others check the hour in the file name, the /adisk
 * listing, and the upload of the current file to a blob container served by a local Azurite
 * process when the API stops. The last test round-trips a bundle of merged records through
 * protobuf.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AnalyticsCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace ICDAPI.Tests;

public class AnalyticsTests : IDisposable
{
    /// <summary>
    /// Every folder handed out by NewFolder is listed here, so Dispose can delete each one
    /// recursively after the test, files the API wrote included.
    /// </summary>
    private readonly List<string> _folders = new();

    private string NewFolder()
    {
        _folders.Add(Directory.CreateTempSubdirectory("analytics").FullName);
        return _folders[^1];
    }

    public void Dispose() => _folders.ForEach(f => Directory.Delete(f, true));

    /// <summary>
    /// The extra settings come first, and saveAnalytics ("True" or "False") and analyticsFolderName
    /// are appended after them.
    /// </summary>
    private static ApiFactory Api(string folder, bool save = true, params (string, string)[] more) =>
        new(more.Append(("saveAnalytics", save.ToString())).Append(("analyticsFolderName", folder)).ToArray());

    /// <summary>
    /// The cast throws if the registered IAnalyticsProcessor is not a TextFileAnalyticsProcessor,
    /// so these tests rely on the text-file processor being the one in use.
    /// </summary>
    private static string CurrentFile(ApiFactory api) =>
        ((TextFileAnalyticsProcessor)api.Services.GetRequiredService<IAnalyticsProcessor>()).CurrentFileName;

    /// <summary>
    /// The entity type 2 sent here is read back as EntityTypeEnum.PostCoordinationCombination, as
    /// the assertion below expects.
    /// </summary>
    private static Task<HttpResponseMessage> PostClick(ApiFactory api, Guid id) =>
        api.Client().PostAsJsonAsync("/analytics/clientanalytics", new { uniqueSearchId = id, code = "1A00", uri = "u/257068234", bestMatchingText = "Cholera", selectedSearchResultEntityType = 2, sourceApp = "ect" });

    [Fact]
    public async Task ClientRecordIsAppendedOnlyWhenSavingIsOn()
    {
        var id = Guid.NewGuid();
        var folder = NewFolder();
        using (var api = Api(folder))
        {
            Assert.True((await PostClick(api, id)).IsSuccessStatusCode);
            var file = CurrentFile(api);
            // The doubled braces in the interpolated string become the regex quantifier {4}, so
            // the name must end in a date and a four-digit time.
            Assert.Matches($@"^{folder}/icdapi-local_0000_\d{{4}}-\d\d-\d\d-\d{{4}}\.txt$", file);
            var r = TextFileAnalyticsProcessor.CreateClientsideAnalyticsFromTextFileRecord(Assert.Single(File.ReadAllLines(file)));
            Assert.Equal((id, "1A00", "u/257068234", "Cholera", EntityTypeEnum.PostCoordinationCombination, "ect"),
                (r.UniqueSearchId, r.Code, r.URI, r.BestMatchingText, r.SelectedSearchResultEntityType, r.SourceApp));
        }
        folder = NewFolder();
        using (var api = Api(folder, save: false))
        {
            Assert.True((await PostClick(api, id)).IsSuccessStatusCode);
            // With saving off, not even an empty file may appear in the folder.
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
    }

    [Fact]
    public void FileNameTellsAfternoonFromMorning()
    {
        // a time zone where it is now afternoon, so that a 12-hour clock would name the file as in the morning
        var offset = (15 - DateTime.UtcNow.Hour + 24) % 24;
        // Worked example: at 20 UTC the offset is (15 - 20 + 24) % 24 = 19, and 19 becomes -5.
        // "Etc/GMT+5" is UTC-5 because the Etc zones reverse the sign, which gives a local hour of
        // 15.
        offset = offset > 12 ? offset - 24 : offset;
        var folder = NewFolder();
        Assert.Equal(0, ApiFactory.WarmUpAndExit($"Etc/GMT{-offset:+0;-0}", "--saveAnalytics=true", "--analyticsFolderName=" + folder).ExitCode);
        // The range [^8..^6] takes the two hour digits before "mm.txt". Requiring 13 to 23 rejects
        // a 12-hour reading such as 03.
        Assert.InRange(int.Parse(Assert.Single(Directory.GetFiles(folder))[^8..^6]), 13, 23);
    }

    [Fact]
    public async Task AdiskListsTheAnalyticsFolder()
    {
        var folder = NewFolder(); // given as "~/<path from the content root>"
        File.WriteAllText(folder + "/older.txt", "x");
        // The folder is given relative to the content root with a "~/" prefix, so this checks that
        // the API resolves that form to the same temporary folder.
        using var api = Api("~/" + Path.GetRelativePath(ApiFactory.ContentRoot(), folder));
        var response = await api.Client().GetAsync("/adisk");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The body lists full paths separated by CRLF. Both sides are normalised and sorted, so
        // the order does not matter, but the set must be exactly the current file plus the file
        // that already existed.
        Assert.Equal(new[] { CurrentFile(api), folder + "/older.txt" }.Order(), (await response.Content.ReadAsStringAsync()).Split("\r\n").Select(Path.GetFullPath).Order());
    }

    [Fact]
    public async Task SearchRecordWithLineBreaksInSubtreeFilterReadsBackAsOneRecord()
    {
        using var api = Api(NewFolder());
        // The filter holds CR, LF and CRLF inside it. The record must still take a single line,
        // and it reads back with those breaks removed.
        var sr = await ApiFactory.Json(await api.Client().GetAsync("/icd/entity/search?q=cholera&subtreesFilter=http://id.who.int/icd/entity/1435254666%0D%0A,a%0Ab%0Dc"));
        var r = TextFileAnalyticsProcessor.CreateServersideAnalyticsFromTextFileRecord(Assert.Single(File.ReadAllLines(CurrentFile(api))));
        Assert.Equal(sr.GetProperty("uniqueSearchId").GetGuid(), r.UniqueSearchId);
        Assert.Equal(("cholera", "http://id.who.int/icd/entity/1435254666,abc"), (r.SearchText, r.SubtreeFilter));
    }

    [Fact]
    public async Task StoppingPushesTheCurrentFileToBlobStorage()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 makes the OS pick a free port. The listener is stopped so that Azurite can bind
        // that port.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var azurite = Process.Start(Path.Combine(ApiFactory.Root(), "../../node_modules/.bin/azurite-blob"),
            $"--blobHost 127.0.0.1 --blobPort {port} --inMemoryPersistence --disableTelemetry --skipApiVersionCheck --silent");
        try
        {
            // This polls every 200 ms until Azurite accepts a connection. The exception filter
            // lets the error escape after 100 failed tries or once the process has exited.
            for (var i = 0; ; i++)
            {
                try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, port); break; }
                catch (SocketException) when (i < 100 && !azurite.HasExited) { await Task.Delay(200); }
            }
            var blobs = new CloudStorageAccount(CloudStorageAccount.DevelopmentStorageAccount.Credentials,
                new Uri($"http://127.0.0.1:{port}/devstoreaccount1"), null, null, null).CreateCloudBlobClient();
            // There are three cases: the plain SAS URI under analyticsAzureBlobSASURI, an encoded
            // form under ENSA, and no setting. Each case gets its own container, named after the
            // lowercased setting or "none".
            foreach (var setting in new[] { "analyticsAzureBlobSASURI", "ENSA", null })
            {
                var container = blobs.GetContainerReference(setting?.ToLower() ?? "none");
                await container.CreateAsync();
                var sas = container.Uri + container.GetSharedAccessSignature(new SharedAccessBlobPolicy
                    { Permissions = SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Write, SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(1) });
                while (sas.Length % 3 != 1) sas += "&x"; // so that its base64 ends in "=="
                // For ENSA the URI is base64 encoded, its padding is trimmed, and two characters
                // are wrapped on each side.
                var value = setting == "ENSA" ? "ab" + Convert.ToBase64String(Encoding.UTF8.GetBytes(sas)).TrimEnd('=') + "cd" : sas;
                string file;
                byte[] content;
                // Console output is captured for the "will not run" check and restored once the
                // API is disposed.
                var (log, console) = (new StringWriter(), Console.Out);
                Console.SetOut(log);
                // Disposing the API stops the host, and that is when the push must happen. The
                // file's bytes are read before that.
                using (var api = Api(NewFolder(), true, setting == null ? [] : [(setting, value)]))
                {
                    await PostClick(api, Guid.NewGuid());
                    file = CurrentFile(api);
                    content = File.ReadAllBytes(file);
                }
                Console.SetOut(console);
                var pushed = container.GetBlockBlobReference(Path.GetFileName(file));
                if (setting == null)
                {
                    Assert.Contains("analytics collection will not run", log.ToString());
                    Assert.True(File.Exists(file));
                    Assert.False(await pushed.ExistsAsync());
                    continue;
                }
                // After a push the local file must be gone, and the blob must hold exactly the
                // bytes read earlier.
                Assert.False(File.Exists(file), setting);
                var blob = new MemoryStream();
                await pushed.DownloadToStreamAsync(blob);
                Assert.Equal(content, blob.ToArray());
            }
        }
        finally
        {
            azurite.Kill(true);
            azurite.WaitForExit();
        }
    }

    [Fact]
    public void MergedBundleRoundTripsThroughProtobuf()
    {
        var record = new MergedICDAPISearchAnalytics
        {
            UniqueSearchId = Guid.NewGuid(), CreationDateTime = new DateTime(2024, 1, 21), ClientIp = "i", ICDAPIClientId = "c", ContainerId = "k", ICD11ReleaseId = "r",
            ICD11ReleaseDate = new DateTime(2024, 1, 21), APIVersion = 2, SearchText = "q", ChapterFiler = "01", SubtreeFilter = "s", FlexiSearchUsed = true, LanguageCode = "es",
            TimeTookInMs = 1.5, Found = true, Code = "1A00", URI = "u", BestMatchingText = "b", SelectedSearchResultEntityType = EntityTypeEnum.UnderShoreLine, SourceApp = "a",
        };
        // The two cases are a filled record next to a default one, and an empty bundle. Comparing
        // JSON text checks every property. It also fails if an empty bundle comes back as null
        // instead of an empty list.
        foreach (var records in new[] { [record, new MergedICDAPISearchAnalytics()], Array.Empty<MergedICDAPISearchAnalytics>() })
        {
            var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, new ICDAPISearchAnalyticsBundle(records));
            stream.Position = 0;
            var back = ProtoBuf.Serializer.Deserialize<ICDAPISearchAnalyticsBundle>(stream).AllAnalytics;
            Assert.Equal(JsonSerializer.Serialize(records), JsonSerializer.Serialize(back));
        }
    }
}
