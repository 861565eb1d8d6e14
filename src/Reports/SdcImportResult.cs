/*
 * Outcome of a configuration import: FromError gives a failed result holding just that message,
 * and FromSuccess gives a successful one whose Messages are the warnings, copied into a list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Belroto.Audit.Usage.Reports;

public class SdcImportResult
{
    public bool Success { get; set; }
    public List<string> Messages { get; set; } = [];

    public static SdcImportResult FromError(string error) => new SdcImportResult
    {
        Success = false,
        Messages = [error],
    };

    public static SdcImportResult FromSuccess(IEnumerable<string> warnings) => new SdcImportResult
    {
        Success = true,
        Messages = warnings.ToList(),
    };
}
