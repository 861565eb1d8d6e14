using Microsoft.Extensions.Logging;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// What the program's App sets up for the core library.
/// </summary>
public static class App
{
    /// <summary>
    /// Null until the host sets it, and nothing is logged while it is null.
    /// </summary>
    public static ILoggerFactory? LoggerFactory { get; set; }
}
