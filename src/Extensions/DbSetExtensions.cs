/*
 * Adds or updates an entity on a DbSet by first asking the database whether it already exists, in
 * sync and async forms; changes are only tracked until the context saves.
 */
using Microsoft.EntityFrameworkCore;

namespace dalrimex.MyDalrimex.Persistence.Extensions;

public static class DbSetExtensions
{
    public static void AddOrUpdate<TEntity>(this DbSet<TEntity> dbSet, TEntity entity) where TEntity : class
    {
        // The equality check runs as a database query, so each call costs a round trip before
        // anything is tracked.
        if (dbSet.Any(e => e == entity))
        {
            dbSet.Update(entity);
        }
        else
        {
            dbSet.Add(entity);
        }
    }

    public static async Task AddOrUpdateAsync<TEntity>(this DbSet<TEntity> dbSet, TEntity entity) where TEntity : class
    {
        if (await dbSet.AnyAsync(e => e == entity))
        {
            dbSet.Update(entity);
        }
        else
        {
            await dbSet.AddAsync(entity);
        }
    }
}
