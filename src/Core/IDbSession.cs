using System;
using System.Threading.Tasks;

namespace Belroto.Audit.Usage.Core;

/// <summary>
/// A unit of work over the usage database, begun by <see cref="Data.BeginSession"/>.
/// </summary>
public interface IDbSession : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Tracks an existing entity so later changes to it are saved.
    /// </summary>
    void Attach(object entity);

    void Add(object entity);

    Task CommitAsync();
}
