using Microsoft.EntityFrameworkCore;

namespace Dalrimex.EntityFrameworkCore.Services;

public interface IBaseService<T, D>
    where T : class
    where D : DbContext
{
    IQueryable<T> Query();
    Task<T?> FindAsync(params object[] key);
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A new entity is inserted, a stored one updated; on update the properties named in
    /// ignoreProperties are not written.
    /// </summary>
    void InsertOrUpdate(T entity, List<string>? ignoreProperties = null);
    Task InsertOrUpdateAsync(T entity, List<string>? ignoreProperties = null);
    void InsertOrUpdateRange(IEnumerable<T> entities, List<string>? ignoreProperties = null);
    Task InsertOrUpdateRangeAsync(IEnumerable<T> entities, List<string>? ignoreProperties = null);
    Task RemoveAsync(params object[] key);
    Task RemoveAsync(T entity);
    Task RemoveRangeAsync(IEnumerable<T> entities);
}
