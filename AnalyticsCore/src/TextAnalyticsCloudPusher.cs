/*
 * Hosted background service that uploads finished analytics text files to Azure Blob Storage.
 * StartAsync arms an hourly timer only when saving is enabled and a storage URI resolves. Each
 * tick lists the matching files in the analytics folder, skips the one TextFileAnalyticsProcessor
 * is still writing, prunes year-old files when there are more than 400, and uploads and then
 * deletes each file larger than 50 bytes. StopAsync flushes and closes the processor's current
 * file and uploads it as well, because no later tick will see it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System.Text;

namespace AnalyticsCore;

public class TextAnalyticsCloudPusher : IHostedService, IDisposable
{
    private const int RUN_EVERY_N_HOUR = 1;

    private readonly ILogger _logger;
    private Timer _timer;
    private IConfiguration _configuration;
    private TextFileAnalyticsProcessor _analyticsProcessor;
    private FileInfo _analyticsFnFileInfo;

    public static object CloudConfigurationManager { get; private set; }

    /// <summary>
    /// The folder setting has "~" replaced by the content root, and the directory, name and
    /// extension of the resulting path form the search pattern used by DoWork. Construction throws
    /// unless the injected processor is a TextFileAnalyticsProcessor, because the service calls its
    /// CurrentFileName, FlushTheFile and Dispose.
    /// </summary>
    public TextAnalyticsCloudPusher(IConfiguration configuration, ILogger<TextAnalyticsCloudPusher> logger, IHostingEnvironment theEnv, IAnalyticsProcessor analyticsProcessor)
    {
        _configuration = configuration;

        var analyticsFilePath = _configuration.GetValue<string>("analyticsFolderName").Replace("~", theEnv.ContentRootPath)
                                            + "/"
                                            + _configuration.GetValue<string>("analyticsSourceIdentifier");
        _analyticsFnFileInfo = new FileInfo(analyticsFilePath);

        if(analyticsProcessor is TextFileAnalyticsProcessor tfap)
        {
            _analyticsProcessor = tfap;
        }
        else
        {
            throw new Exception("TextAnalyticsCoudPusher only works with TextFileAnalyticsProcessor");
        }
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A null URI means neither analyticsAzureBlobSASURI nor ENSA is configured.
        Uri storageUri = GetStoreageUri();
        if (_configuration.GetValue<bool>("saveAnalytics") == false)
        {
            _logger.LogInformation("analytics saving is off. So analytics collection will not run");
        }
        else if(storageUri == null)
        {
            _logger.LogError("storage uri or ENSA is not provided. So analytics collection will not run");
        }
        else
        {
            _logger.LogInformation("TextAnalyticsCloudPusher timed Background Service is starting.");
            // The first run happens one hour after start, not immediately, and then every hour.
            _timer = new Timer(DoWork, null, TimeSpan.FromHours(RUN_EVERY_N_HOUR), TimeSpan.FromHours(RUN_EVERY_N_HOUR));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// As an async void timer callback, nothing awaits this method, so every exception has to be
    /// caught here.
    /// </summary>
    private async void DoWork(object state)
    {
        try
        {
            _logger.LogInformation("TextAnalyticsCloudPusher timed Background Service is working.");
            // Matches files whose name begins with the configured identifier's name and ends with
            // its extension, leaving out the file still open for writing so it is never uploaded
            // and deleted mid-use. The query is lazy and re-reads the directory each time it is
            // enumerated.
            var fileNamesWithDates = Directory.EnumerateFiles(_analyticsFnFileInfo.DirectoryName, _analyticsFnFileInfo.Name + "*" + _analyticsFnFileInfo.Extension)
                                              .Where(s => s != _analyticsProcessor.CurrentFileName);
            if (fileNamesWithDates.Any())
            {
                await PushFiles(fileNamesWithDates);
            }
        }
        catch(Exception exp)
        {
            _logger.LogError(exp, "Exception occurred at Text Analytics cloud pusher");
        }
    }

    private async Task PushFiles(IEnumerable<string> fileNames)
    {
        // Count() and the loop below each re-enumerate the directory, so files removed by
        // ClearOldFiles no longer appear in the upload loop.
        _logger.LogInformation($"There are {fileNames.Count()}  files to be pushed");
        if (fileNames.Count() > 400)
        {
            _logger.LogInformation("There are more than 400 files. Will clean the old files");
            ClearOldFiles(fileNames);
        }

        foreach (var file in fileNames)
        {
            FileInfo fi = new FileInfo(file);
            // Files of 50 bytes or less stay on disk and are checked again on each tick.
            if (fi.Length > 50)
            {
                await PushFileSimple(file);
            }
        }
    }

    /// <summary>
    /// Deletes files whose creation time is more than 365 days ago. A failed delete is logged and
    /// the loop moves on; the outer catch covers failures while enumerating.
    /// </summary>
    private void ClearOldFiles(IEnumerable<string> fileNames)
    {
        try
        {
            foreach (var file in fileNames)
            {
                FileInfo fi = new FileInfo(file);
                if ((DateTime.Now - fi.CreationTime).TotalDays > 365)
                {
                    try
                    {
                        File.Delete(file);
                        _logger.LogInformation("Deleted file " + file);
                    }
                    catch (Exception exp)
                    {
                        _logger.LogError(exp, "Exception during deletion of old analytics file");
                    }
                }
            }
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, "Exception during deletion of old analytics files..");
        }
    }


    /// <summary>
    /// Prefers the plain analyticsAzureBlobSASURI setting; otherwise it reads ENSA, drops two
    /// characters from each end, appends "==" and Base64-decodes the result as UTF-8. Returns null
    /// when both settings are missing; a malformed value throws from FromBase64String or the Uri
    /// constructor.
    /// </summary>
    public Uri GetStoreageUri()
    {
        string analyticsAzureBlobSASURI = _configuration.GetValue<string>("analyticsAzureBlobSASURI");
        if (analyticsAzureBlobSASURI == null)
        {
            analyticsAzureBlobSASURI = _configuration.GetValue<string>("ENSA");
            if (analyticsAzureBlobSASURI == null)
            {
                _logger.LogError("could not receive azure blob storage access token");
                return null;
            }
            //now Base64 decode -- receive the string from configuration standard base64 string 
            //use a simple base64 decoding not aes
            analyticsAzureBlobSASURI = analyticsAzureBlobSASURI.Substring(2, analyticsAzureBlobSASURI.Length - 4) + "==";
            byte[] data = Convert.FromBase64String(analyticsAzureBlobSASURI);
            analyticsAzureBlobSASURI = Encoding.UTF8.GetString(data);
        }
        return new Uri(analyticsAzureBlobSASURI);
    }

    /// <summary>
    /// Resolves the URI again for every file. The URI addresses a blob container, and the blob is
    /// named after the local file.
    /// </summary>
    private async Task PushFileSimple(string file)
    {
        Uri storageUri = GetStoreageUri();
        if(storageUri == null)
        {
            _logger.LogError("Skipping analytics logging because we don't have a proper storage URI");
            return;
        }
        CloudBlobContainer cloudBlobContainer = new CloudBlobContainer(storageUri);
        FileInfo fi = new FileInfo(file);
        try
        {
            CloudBlockBlob cloudBlockBlob = cloudBlobContainer.GetBlockBlobReference(fi.Name);
            cloudBlockBlob.Properties.ContentType = "text/plain";
            await cloudBlockBlob.UploadFromFileAsync(file);
            _logger.LogInformation("File pushed to blob storage " + fi.Name);

            // The local copy is deleted only after the upload succeeds; on failure the file stays
            // in the folder for the next tick.
            File.Delete(file);
            _logger.LogInformation("File deleted from local " + fi.Name);
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, "Error occurred saving blob");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Timed Background Service is stopping.");

        // Stops the timer from firing again before the current file is finished.
        _timer?.Change(Timeout.Infinite, 0);

        string prevAnalyticsFileName = _analyticsProcessor.CurrentFileName;
        // Flushing and then closing before the upload puts every buffered record in the file and
        // releases the writer's hold on it.
        _analyticsProcessor.FlushTheFile();
        _analyticsProcessor.Dispose();

        //now push the file, it might have a chance of not uploading
        _logger.LogInformation("Pushing the current file.");
        FileInfo fi = new FileInfo(prevAnalyticsFileName);
        // As in PushFiles, a file of 50 bytes or less is left on disk.
        if (fi.Length > 50)
        {
            await PushFileSimple(prevAnalyticsFileName);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Also disposes the shared processor, whose Dispose catches and logs its own errors.
        _analyticsProcessor.Dispose();
    }
}
