/*
 * Declares a repository contract for entity type T over context type D, extending IBaseService
 * with lookup by event and external references plus remove and insert-or-update operations, most
 * paired with a variant that also saves.
 */
using Dalrimex.EntityFrameworkCore.Services;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.MyDalrimex.Persistence;

public interface IRepository<T, D> : IBaseService<T, D>
    where T : class
    where D : DbContext
{
    /// <summary>
    /// The type argument must be a T that also implements IEventIdentifiable and IExternalizable,
    /// which gives it EventId and ExternalReference.
    /// </summary>
    Task<IEnumerable<T>> GetByEventAndExternalReferences<TEventExternalizable>(int eventId, IEnumerable<string> externalReferences) where TEventExternalizable : T, IEventIdentifiable, IExternalizable;
    Task RemoveForceAsync(params object[] key);
    void RemoveForce(T entity);
    void RemoveRangeForce(IEnumerable<T> entities);
    Task<int> InsertOrUpdateAndSaveAsync(T entity, List<string>? ignoreProperties = null, CancellationToken cancellationToken = default);
    Task<int> InsertOrUpdateRangeAndSaveAsync(IEnumerable<T> entities, List<string>? ignoreProperties = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Because params must come last, the cancellation token comes before the key values, so key
    /// values passed by position need a token first.
    /// </summary>
    Task<int> RemoveAndSaveAsync(CancellationToken cancellationToken = default, params object[] key);
    Task<int> RemoveAndSaveAsync(T entity, CancellationToken cancellationToken = default);
    Task<int> RemoveRangeAndSaveAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default);
    Task<int> RemoveForceAndSaveAsync(CancellationToken cancellationToken = default, params object[] key);
    Task<int> RemoveForceAndSaveAsync(T entity, CancellationToken cancellationToken = default);
    Task<int> RemoveRangeForceAndSaveAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default);
}
