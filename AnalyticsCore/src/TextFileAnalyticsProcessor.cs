/*
 * Analytics sink that appends each record as one tab-separated UTF-8 line to a local text file,
 * tagged "1" for server-side and "2" for client-side records, and parses such lines back into
 * record objects. Writes are buffered and flushed on every tenth record. Once the current file is
 * more than an hour old, the next server-side record rotates to a new file named with the instance
 * id and the time. Every access to the writer happens under fileLock, and the retired files are
 * what TextAnalyticsCloudPusher uploads.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAzure.Storage.Table;
using System.Text;

namespace AnalyticsCore;


public class TextFileAnalyticsProcessor : IAnalyticsProcessor, IDisposable
{
    /// <summary>
    /// The count behind this runs across both record types; see the flush check in the Process
    /// methods.
    /// </summary>
    private const int FLUSH_EVERY_N_RECORD = 10;
    private const int CHANGE_FILE_EVERY_N_HOUR = 1;

    private StreamWriter analyticsStream;
    private uint _recordsProcessed;
    private DateTime fileCreationDate;
    private string _currentFileName;
    private string _analyticsFileNameHeader;
    private ILogger<TextFileAnalyticsProcessor> _logger;

    public bool AsyncImplementation => false;
    public string CurrentFileName => _currentFileName;
    public string AnalyticsFileNameHeader => _analyticsFileNameHeader;

    /// <summary>
    /// Guards analyticsStream, which rotation replaces while request threads may be writing.
    /// </summary>
    object fileLock = new object();

    public TextFileAnalyticsProcessor(IConfiguration conf, ILogger<TextFileAnalyticsProcessor> logger)
    {
        // Unlike in the pusher, "~" is not expanded here; the folder value is used as given.
        _analyticsFileNameHeader = conf.GetValue<string>("analyticsFolderName")
                                            + "/"
                                            + conf.GetValue<string>("analyticsSourceIdentifier");
        _logger = logger;
        // A failure here is only logged and leaves analyticsStream unset; later writes then fail
        // inside their own try blocks and are logged too.
        try
        {
            lock (fileLock)
            {
                PrepareFile(_analyticsFileNameHeader);
            }
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, "Exception occurred while preparing the analytics file");
        }
    }

    /// <summary>
    /// Opens a new file and resets the age clock used for rotation.
    /// </summary>
    private void PrepareFile(string analyticsFileNameHeader)
    {
        FileInfo fi = new FileInfo(analyticsFileNameHeader);
        fileCreationDate = DateTime.Now;
        // When set, the instance id is cut to its first 10 characters; when it is absent or empty,
        // "0000" is used.
        string? instanceId = Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID");
        if (string.IsNullOrEmpty(instanceId))
        {
            instanceId = "0000";
        }
        else
        {
            instanceId = instanceId.Substring(0, Math.Min(10, instanceId.Length));
        }

        // Pattern: full header path, "_", instance id, "_", local time as yyyy-MM-dd-HHmm, ".txt".
        // For example, header out/log with no instance id gives out/log_0000_ followed by the time
        // and .txt.
        string newFileName = fi.FullName + "_" + instanceId + "_" + fileCreationDate.ToString("yyyy-MM-dd-HHmm") + ".txt";
        // Append mode means two preparations within the same minute reuse one file instead of
        // truncating it.
        analyticsStream = new StreamWriter(newFileName, append: true, Encoding.UTF8);
        // Records stay in the writer's buffer until an explicit Flush, Close or Dispose.
        analyticsStream.AutoFlush = false;
        _currentFileName = newFileName;
        _logger.LogInformation("Prepared text analytics file:" + newFileName);
    }

    /// <summary>
    /// Closes the old writer and opens the new file under the lock, so no record is written to a
    /// closed stream during rotation. The retired file stops being CurrentFileName and so becomes
    /// eligible for upload.
    /// </summary>
    public void ChangeFile()
    {
        try
        {
            lock (fileLock)
            {
                analyticsStream.Close();
                analyticsStream.Dispose();
                _logger.LogInformation("analytics file is retired:" + _currentFileName);

                PrepareFile(_analyticsFileNameHeader);
            }
        }
        catch(Exception exp)
        {
            _logger.LogError(exp, "Exception occurred in Change file");
        }
    }

    public void ProcessServersideAnalytics(ICDAPISearchAnalyticsServerSide serversideAnalytics)
    {
        // Only server-side records trigger rotation. With the one-hour limit, a record arriving 61
        // minutes after the file was opened rotates it; the check compares local times.
        if ((DateTime.Now - fileCreationDate).TotalHours > CHANGE_FILE_EVERY_N_HOUR)
        {
            ChangeFile();
        }

        // A line break inside a field would split the one-line record. SubtreeFilter has CR and LF
        // removed; SearchText has CR, LF and tab turned into spaces, so its words stay apart and
        // the column count holds.
        if(serversideAnalytics?.SubtreeFilter != null)
        {
            serversideAnalytics.SubtreeFilter = serversideAnalytics.SubtreeFilter.Replace("\r", "").Replace("\n", "");
        }

        if(serversideAnalytics?.SearchText != null)
        {
            serversideAnalytics.SearchText = serversideAnalytics.SearchText.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        }

        try
        {
            lock (fileLock)
            {
                // Field order must match CreateServersideAnalyticsFromTextFileRecord: 16 columns,
                // with index 0 the tag "1" and index 15 Found.
                analyticsStream.Write("1\t");
                analyticsStream.Write(serversideAnalytics.UniqueSearchId);
                analyticsStream.Write('\t');
                // Stored in UTC through the current culture's default DateTime format, which the
                // reader's DateTime.Parse has to read back.
                analyticsStream.Write(serversideAnalytics.CreationDateTime.ToUniversalTime());
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.ClientIp);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.ICDAPIClientId);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.ContainerId);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.ICD11ReleaseId);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.ICD11ReleaseDate.ToShortDateString());
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.APIVersion);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.SearchText);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.ChapterFiler);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.SubtreeFilter);
                analyticsStream.Write('\t');
                // Booleans are written as True or False, the form Convert.ToBoolean reads back.
                analyticsStream.Write(serversideAnalytics.FlexiSearchUsed);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.LanguageCode);
                analyticsStream.Write('\t');
                analyticsStream.Write(serversideAnalytics.TimeTookInMs);
                analyticsStream.Write('\t');
                analyticsStream.WriteLine(serversideAnalytics.Found);

                // The counter is incremented after this check, so the 1st, 11th, 21st record and
                // so on trigger a flush, with up to nine records held in the buffer between
                // flushes.
                if (_recordsProcessed % FLUSH_EVERY_N_RECORD == 0)
                {
                    analyticsStream.Flush();
                }
            }
        }
        catch(Exception exp)
        {
            _logger.LogError(exp, "Exception occurred in writing to analytics stream");
        }
        // Counted even when the write failed.
        _recordsProcessed++;
    }

    /// <summary>
    /// There is no rotation check here, so client-side records go to whichever file is current.
    /// </summary>
    public void ProcessClientsideAnalytics(ICDAPISearchAnalyticsClientSide clientsideAnalytics)
    {
        try
        {
            lock (fileLock)
            {
                // Seven columns with tag "2"; the order must stay in step with
                // CreateClientsideAnalyticsFromTextFileRecord.
                analyticsStream.Write("2\t");
                analyticsStream.Write(clientsideAnalytics.UniqueSearchId);
                analyticsStream.Write('\t');
                analyticsStream.Write(clientsideAnalytics.Code);
                analyticsStream.Write('\t');
                analyticsStream.Write(clientsideAnalytics.URI);
                analyticsStream.Write('\t');
                analyticsStream.Write(clientsideAnalytics.BestMatchingText);
                analyticsStream.Write('\t');
                // The enum is written by name, for example Real, which Enum.Parse in the reader
                // accepts.
                analyticsStream.Write(clientsideAnalytics.SelectedSearchResultEntityType);
                analyticsStream.Write('\t');
                analyticsStream.WriteLine(clientsideAnalytics.SourceApp);

                // Uses the same shared counter and flush rule as the server-side path.
                if (_recordsProcessed % FLUSH_EVERY_N_RECORD == 0)
                {
                    analyticsStream.Flush();
                }
            }
        }
        catch(Exception exp)
        {
            _logger.LogError(exp, "Exception occurred in writing to analytics stream");
        }
        _recordsProcessed++;                
    }

    /// <summary>
    /// Returns null for a line not tagged "1", for a line with fewer than 16 columns, and for any
    /// field that fails to parse; extra columns are ignored.
    /// </summary>
    public static ICDAPISearchAnalyticsServerSide CreateServersideAnalyticsFromTextFileRecord(string line)
    {
        string[] parts = line.Split('\t');

        if (parts[0] != "1")
        {
            return null;
        }

        ICDAPISearchAnalyticsServerSide obj = new ICDAPISearchAnalyticsServerSide();
        try
        {
            obj.UniqueSearchId = Guid.Parse(parts[1]);
            obj.CreationDateTime = DateTime.Parse(parts[2]);
            obj.ClientIp = parts[3];
            obj.ICDAPIClientId = parts[4];
            obj.ContainerId = parts[5];
            obj.ICD11ReleaseId = parts[6];
            obj.ICD11ReleaseDate = DateTime.Parse(parts[7]);
            obj.APIVersion = Convert.ToByte(parts[8]);
            obj.SearchText = parts[9];
            obj.ChapterFiler = parts[10];
            obj.SubtreeFilter = parts[11];
            obj.FlexiSearchUsed = Convert.ToBoolean(parts[12]);
            obj.LanguageCode = parts[13];
            obj.TimeTookInMs = Convert.ToDouble(parts[14]);
            obj.Found = Convert.ToBoolean(parts[15]);
            return obj;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Same contract for tag "2": returns null unless there are at least seven columns, a valid
    /// Guid, and an entity type name or number that Enum.Parse accepts.
    /// </summary>
    public static ICDAPISearchAnalyticsClientSide CreateClientsideAnalyticsFromTextFileRecord(string line)
    {
        string[] parts = line.Split('\t');

        if (parts[0] != "2")
        {
            return null;
        }

        ICDAPISearchAnalyticsClientSide obj = new ICDAPISearchAnalyticsClientSide();
        try
        {
            obj.UniqueSearchId = Guid.Parse(parts[1]); 
            obj.Code = parts[2];
            obj.URI = parts[3];
            obj.BestMatchingText = parts[4];
            obj.SelectedSearchResultEntityType = Enum.Parse<EntityTypeEnum>(parts[5]);
            obj.SourceApp = parts[6];
            return obj;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The pusher calls this before shutdown so buffered records reach disk.
    /// </summary>
    public void FlushTheFile()
    {
        try
        {
            lock (fileLock)
            {
                analyticsStream.Flush();
            }
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, "Exception occurred in flushing the file");
        }
    }

    /// <summary>
    /// Only the synchronous methods are supported, matching AsyncImplementation returning false.
    /// </summary>
    public Task ProcessServersideAnalyticsAsync(ICDAPISearchAnalyticsServerSide serversideAnalytics)
    {
        throw new NotSupportedException();
    }

    public Task ProcessClientsideAnalyticsAsync(ICDAPISearchAnalyticsClientSide clientsideAnalytics)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// After this the writer is closed, so later Process calls fail and are logged rather than
    /// thrown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            lock (fileLock)
            {
                analyticsStream.Close();
                analyticsStream.Dispose();
            }
        }
        catch(Exception exp)
        {
            _logger.LogError(exp, "Exception occurred in closing analytics file");
        }
    }
}
