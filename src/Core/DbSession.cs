using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Belroto.Audit.Usage.Core;

/// <summary>
/// Owns one context from the factory and disposes it, saving pending changes first unless
/// IsSaveOnDispose is cleared.
/// </summary>
public class DbSession : IDbSession
{
    #region IDisposable
    private bool disposedValue;

    public DbSession(IDbContextFactory<UsageDbContext> dbContextFactory)
    {
        this.UsageDbContext = dbContextFactory.CreateDbContext();
        // Commit on dispose is on by default; clear it to drop changes that were never committed.
        this.IsSaveOnDispose = true;
    }

    /// <summary>
    /// The EF database context.
    /// </summary>
    public UsageDbContext UsageDbContext
    {
        get; private set;
    }

    /// <summary>
    /// Attach an entity to the database context so it returns in queries.
    /// </summary>
    /// <param name="entity"></param>
    public void Attach(object entity)
    {
        this.UsageDbContext.Attach(entity);
    }

    /// <summary>
    /// Add the entity to the database.
    /// </summary>
    /// <param name="entity"></param>
    public void Add(object entity)
    {
        this.UsageDbContext.Add(entity);
    }

    /// <summary>
    /// Commit the changes to the database.
    /// </summary>
    public async Task CommitAsync()
    {
        await this.UsageDbContext.SaveChangesAsync();
    }

    /// <summary>
    /// True to commit changes when object is disposed.
    /// </summary>
    public bool IsSaveOnDispose
    {
        get; set;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposedValue)
        {
            if (disposing)
            {
                // The context is disposed even when the save throws; the exception still reaches
                // the caller.
                try
                {
                    if (IsSaveOnDispose)
                    {
                        this.UsageDbContext.SaveChanges();
                    }
                }
                finally
                {
                    this.UsageDbContext.Dispose();
                }
            }

            // Set whether or not disposing, so a second call does nothing.
            this.disposedValue = true;
        }
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        // This does not set disposedValue; DisposeAsync then calls Dispose(false), which sets it
        // without saving or disposing again.
        if (!this.disposedValue)
        {
            try
            {
                if (IsSaveOnDispose)
                {
                    await this.UsageDbContext.SaveChangesAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                await this.UsageDbContext.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore().ConfigureAwait(false);
        // Only marks the session disposed, since disposing is false and the async path already
        // saved.
        Dispose(disposing: false);
        GC.SuppressFinalize(this);
    }
    #endregion
}
