/*
 * Wraps one entity set of a context for querying, finding, inserting or updating, and removing,
 * without saving anything itself; callers commit with SaveChangesAsync. Inserts and updates go
 * through the AddOrUpdate extension, after which named properties can be kept out of an update by
 * clearing their modified flag.
 */
using dalrimex.MyDalrimex.Persistence.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Dalrimex.EntityFrameworkCore.Services;

public class BaseService<T, D> : IBaseService<T, D> where T : class where D : DbContext
{
    public BaseService(D context)
    {
        Context = context;
    }

    protected D Context { get; }

    public IQueryable<T> Query()
    {
        return Context.Set<T>();
    }

    public async Task<T?> FindAsync(params object[] key)
    {
        return await Context.Set<T>().FindAsync(key);
    }

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return Context.SaveChangesAsync(cancellationToken);
    }

    public virtual void InsertOrUpdate(T entity, List<string>? ignoreProperties = null)
    {
        Context.Set<T>().AddOrUpdate(entity);

        IgnoreProperties(entity, ignoreProperties);
    }

    public virtual async Task InsertOrUpdateAsync(T entity, List<string>? ignoreProperties = null)
    {
        await Context.Set<T>().AddOrUpdateAsync(entity);

        IgnoreProperties(entity, ignoreProperties);
    }

    /// <summary>
    /// The range forms go through the virtual single-entity forms, so an override of those
    /// reaches every entity.
    /// </summary>
    public virtual void InsertOrUpdateRange(IEnumerable<T> entities, List<string>? ignoreProperties = null)
    {
        foreach (var entity in entities)
        {
            InsertOrUpdate(entity, ignoreProperties);
        }
    }

    public virtual async Task InsertOrUpdateRangeAsync(IEnumerable<T> entities, List<string>? ignoreProperties = null)
    {
        foreach (var entity in entities)
        {
            await InsertOrUpdateAsync(entity, ignoreProperties);
        }
    }

    /// <summary>
    /// A key that matches no entity leaves the context unchanged.
    /// </summary>
    public virtual async Task RemoveAsync(params object[] key)
    {
        var entity = await FindAsync(key);

        if (entity != null)
        {
            Context.Remove(entity);
        }
    }

    /// <summary>
    /// Removal only marks the entity in the context; nothing is written until SaveChangesAsync.
    /// </summary>
    public virtual Task RemoveAsync(T entity)
    {
        Context.Remove(entity);

        return Task.CompletedTask;
    }

    public virtual Task RemoveRangeAsync(IEnumerable<T> entities)
    {
        Context.RemoveRange(entities);

        return Task.CompletedTask;
    }

    private void IgnoreProperties(T entity, List<string>? ignoreProperties)
    {
        var entry = Context.Entry(entity);

        // Only an entry in the Modified state is touched, so on insert every property is written
        // and the ignore list has no effect.
        if (entry.State == EntityState.Modified && ignoreProperties != null)
        {
            foreach (var propertyName in ignoreProperties)
            {
                // With the flag cleared the column is left out of the UPDATE and keeps its stored
                // value; a name that is not a property of T makes entry.Property throw.
                entry.Property(propertyName).IsModified = false;
            }
        }
    }
}
