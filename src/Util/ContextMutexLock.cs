using System;
using System.Threading;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// Holds a mutex for the scope of a using block.
/// </summary>
public sealed class ContextMutexLock : IDisposable
{
    private readonly Mutex mutex;

    /// <exception cref="TimeoutException">The mutex was not taken within the timeout.</exception>
    public ContextMutexLock(Mutex mutex, TimeSpan timeout)
    {
        // An abandoned mutex still counts as acquired, so the constructor returns normally in that
        // case.
        try
        {
            if (!mutex.WaitOne(timeout))
            {
                throw new TimeoutException("Unable to acquire the mutex.");
            }
        }
        catch (AbandonedMutexException)
        {
            // the process that held it ended without releasing it: it is ours now
        }
        this.mutex = mutex;
    }

    public void Dispose()
    {
        // Mutex ownership is per thread, so dispose on the thread that constructed this, not after
        // an await.
        mutex.ReleaseMutex();
    }
}
