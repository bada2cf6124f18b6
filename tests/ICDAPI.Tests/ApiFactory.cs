using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace ICDAPI.Tests;

/// <summary>
/// The API as Program.Main and Startup join it, run on the test server in the container environment
/// with the settings a test gives on top of appsettings.json (as the command line would)
/// </summary>
public class ApiFactory : WebApplicationFactory<Startup>
{
    /// <summary>
    /// Defaults for every test; a setting a test gives under the same key replaces them.
    /// </summary>
    private readonly Dictionary<string, string> _settings = new()
    {
        ["acceptLicense"] = "true",
        ["authorizationNotRequired"] = "true",
        ["allowhttp"] = "true",
    };

    /// <summary>
    /// Pairs are applied in order, so a later pair with a repeated key wins.
    /// </summary>
    public ApiFactory(params (string Key, string Value)[] settings)
    {
        foreach (var (key, value) in settings)
        {
            _settings[key] = value;
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("container");
        // Kestrel runs with AllowSynchronousIO (Program.cs); the test server is set the same way
        builder.ConfigureServices(s => s.Configure<TestServerOptions>(o => o.AllowSynchronousIO = true));
        // Added after appsettings.json, so these values take precedence over it.
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(_settings));
    }

    /// <summary>A client sending the headers the API asks for</summary>
    public HttpClient Client(string language = "en")
    {
        // Redirects are not followed, so a test sees the redirect response itself.
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        client.DefaultRequestHeaders.Add("API-Version", "v2");
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(language));
        return client;
    }

    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // Fails the test unless the response is 200, before any JSON is parsed.
        Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>The folder of the calling test file</summary>
    public static string Root([CallerFilePath] string here = "") => Path.GetDirectoryName(here);

    /// <summary>The API's content root, as `dotnet run --project ICDAPI/src` has it</summary>
    public static string ContentRoot() => Path.GetFullPath(Path.Combine(Root(), "../../ICDAPI/src"));

    /// <summary>
    /// Runs the built program itself with warm-up-and-exit, as the README starts it, in its content root (port 0 binds a free port),
    /// in the given time zone if one is given; gives its exit code and output
    /// </summary>
    public static (int ExitCode, string Output) WarmUpAndExit(string timeZone = null, params string[] more)
    {
        // The program is run from the built assembly with only the 2023-01 MMS release loaded.
        // Extra arguments come last, after the fixed ones.
        var start = new ProcessStartInfo("dotnet", [typeof(Startup).Assembly.Location, "--urls", "http://127.0.0.1:0", "--authorizationNotRequired=true",
            "--acceptLicense=true", "--include=2023-01_en_mms", "--warm-up-and-exit=true", .. more])
        { WorkingDirectory = ContentRoot(), RedirectStandardOutput = true };
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "container";
        if (timeZone != null)
        {
            start.Environment["TZ"] = timeZone;
        }
        using var program = Process.Start(start);
        // Reading output starts before the wait, so the child cannot block on a full output pipe.
        var output = program.StandardOutput.ReadToEndAsync();
        // Fails if the program has not exited within two minutes.
        Assert.True(program.WaitForExit(120_000));
        return (program.ExitCode, output.Result);
    }

    public static string[] Strings(JsonElement e, string property) => e.GetProperty(property).EnumerateArray().Select(x => x.GetString()).ToArray();

    /// <summary>The lines of the one analytics file in the folder, read while the API still writes it</summary>
    public static string[] AnalyticsLines(string folder)
    {
        // FileShare.ReadWrite lets this read succeed while the API holds the file open for
        // writing. Single throws unless the folder holds exactly one file.
        using var reader = new StreamReader(new FileStream(Directory.GetFiles(folder).Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // Splitting on LF and trimming CR handles both line endings. Empty lines are dropped.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
    }
}

/// <summary>One API with the default settings, shared by the tests of a class</summary>
public class DefaultApi : ApiFactory
{
}
