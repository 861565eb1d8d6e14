/*
 * One log file on a server, keyed by server and file name, with its record times and an import
 * flag.
 */
namespace Belroto.Audit.Usage.Core.Usage;

public class LogFile
{
    public string Server { get; set; }

    public string FileName { get; set; }

    public string FirstRecordTime { get; set; }

    public string LastRecordTime { get; set; }

    public bool IsImported { get; set; }
}
