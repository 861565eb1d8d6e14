/*
 * Exports a log database in batches: each pass runs a log scan into a temporary directory,
 * continuing from the last record of the previous pass. It parses the scan output to find the new
 * last record and zips the output into the destination directory. The loop ends when a pass yields
 * no last record. The temporary directory is removed even if a step throws.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using NodaTime;
using Belroto.Audit.Usage.Services;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.LogConvert;

/// <summary>
/// perform the log conversion.
/// </summary>
public class LogConverter(LogConvert logConvert)
{
    /// <summary>
    /// performs the conversion
    /// </summary>
    /// <returns>task</returns>
    public async Task ConvertAsync()
    {
        // Null checks only; an empty string passes here.
        ArgumentNullException.ThrowIfNull(LogConvert.DbPath, "Log.nsf location must be specified");
        ArgumentNullException.ThrowIfNull(LogConvert.DestinationDirectory, "Destination directory must be specified");
        if (!Directory.Exists(LogConvert.DestinationDirectory))
        {
            Directory.CreateDirectory(LogConvert.DestinationDirectory);
        }

        // Taken once, so all archives of a run share one UTC timestamp prefix and differ only in
        // the sequence suffix.
        Instant ts = SystemClock.Instance.GetCurrentInstant();
        int seq = 0;

        Notes notes = new();
        string tempDir = FileUtils.GetTemporaryDirectory();
        string? lastRegisteredRecord = null;
        try
        {
            while (true)
            {
                seq++;
                // The first pass resumes from null; each later pass resumes from the last record
                // the previous pass parsed.
                await notes.RunLogScanAsync(LogConvert.DbServer, LogConvert.DbPath, tempDir, lastRegisteredRecord, 20000L).ConfigureAwait(false);
                string inFile = Path.Combine(tempDir, "logscan.txt");
                using (StreamReader outputTextStream = new StreamReader(inFile, Encoding.UTF8))
                {
                    (_, lastRegisteredRecord) = await Notes.DietParseAsync(outputTextStream).ConfigureAwait(false);
                }
                // A pass with no last record writes no archive, so the final empty scan is not
                // zipped.
                if (string.IsNullOrEmpty(lastRegisteredRecord))
                {
                    break;
                }
                // Gives names such as yyyyMMddHHmmss-001.zip, then -002. FileMode.Create
                // overwrites an existing file of the same name.
                string destinationZip = Path.Combine(LogConvert.DestinationDirectory, ts.ToString("yyyyMMddHHmmss", null) + $"-{seq:000}.zip");
                using (FileStream zipStream = new(destinationZip, FileMode.Create))
                using (ZipArchive archive = new(zipStream, ZipArchiveMode.Create))
                {
                    ZipArchiveEntry zipEntry = archive.CreateEntry(Path.GetFileName(inFile), CompressionLevel.Optimal);
                    using (Stream entryStream = zipEntry.Open())
                    {
                        using (FileStream fileToCompressStream = File.OpenRead(inFile))
                        {
                            await fileToCompressStream.CopyToAsync(entryStream);
                        }
                        // Both scan files are removed after zipping, so the next pass cannot pick
                        // up stale output.
                        File.Delete(inFile);
                        File.Delete(Path.Combine(tempDir, "log.txt"));
                    }
                }
            }
        }
        finally
        {
            FileUtils.DeleteTemporaryDirectory(tempDir);
        }
    }

    /// <summary>
    /// the log conversion to perform
    /// </summary>
    public LogConvert LogConvert { get; } = logConvert;
}
