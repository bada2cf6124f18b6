/*
 * Downloads a file over HTTP into a local folder and reports one of three results: a 404 gives
 * NotFound, another non-success status or a request error gives Failed, and all calls share one
 * static HttpClient.
 */
namespace AnalyticsCore.UtilityClasses;

public static class HttpHelper
{
    public enum GetWebFileResult
    {
        FileDownloaded,
        NotFound,
        Failed
    }

    private static readonly HttpClient _client = new HttpClient();

    /// <summary>
    /// Downloads url + fileName into folder/fileName
    /// </summary>
    public static async Task<GetWebFileResult> GetWebFileToLocalFolderAsync(string url, string folder, string fileName)
    {
        try
        {
            // The URL is a plain concatenation, so url must end with its separator, as "…/files/"
            // + "a.xml". Errors from creating the folder or writing the file are not caught and
            // reach the caller.
            using var response = await _client.GetAsync(url + fileName);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return GetWebFileResult.NotFound;
            }
            response.EnsureSuccessStatusCode();
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(Path.Combine(folder, fileName), await response.Content.ReadAsByteArrayAsync());
            return GetWebFileResult.FileDownloaded;
        }
        catch (HttpRequestException)
        {
            return GetWebFileResult.Failed;
        }
    }
}
