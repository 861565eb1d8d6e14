/*
 * Logs a debug "Entering" line on construction and an "Exiting" line on Dispose, for use around a
 * method body in a using block; CallerMemberName supplies the method name, and a null logger is
 * skipped.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace Belroto.Audit.Usage.Util;

public sealed class MethodScopeLogger : IDisposable
{
    private readonly ILogger logger;
    private readonly string methodName;

    public MethodScopeLogger(ILogger logger, [CallerMemberName] string methodName = "")
    {
        this.logger = logger;
        this.methodName = methodName;
        this.logger?.LogDebug("Entering {Method}", this.methodName);
    }
    public void Dispose()
    {
        this.logger?.LogDebug("Exiting {Method}", this.methodName);
    }
}
