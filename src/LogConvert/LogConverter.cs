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
public class LogConverter(LogConvert logImport)
{
    /// <summary>
    /// performs the conversion
    /// </summary>
    /// <returns>task</returns>
    public async Task ConvertAsync()
    {
        ArgumentNullException.ThrowIfNull(LogImport.DbPath, "Log.nsf location must be specified");
        ArgumentNullException.ThrowIfNull(LogImport.DestinationDirectory, "Destination directory must be specified");
        if (!Directory.Exists(LogImport.DestinationDirectory))
        {
            Directory.CreateDirectory(LogImport.DestinationDirectory);
        }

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
                await notes.RunLogScanAsync(LogImport.DbServer, LogImport.DbPath, tempDir, lastRegisteredRecord, 20000L).ConfigureAwait(false);
                string inFile = Path.Combine(tempDir, "logscan.txt");
                using (StreamReader outputTextStream = new StreamReader(inFile, Encoding.UTF8))
                {
                    (_, lastRegisteredRecord) = await Notes.DietParseAsync(outputTextStream).ConfigureAwait(false);
                }
                if (string.IsNullOrEmpty(lastRegisteredRecord))
                {
                    break;
                }
                string destinationZip = Path.Combine(LogImport.DestinationDirectory, ts.ToString("yyyyMMddHHmmss", null) + $"-{seq:000}.zip");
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
    /// the actual log file to import
    /// </summary>
    public LogConvert LogImport { get; } = logImport;
}
