/*
 * Repository over a DbContext that adds audit stamping after inserts and updates, soft deletion
 * for ISoftDeletable types, forced hard deletion, batched lookups by external reference, and
 * stage-then-save shortcuts. Stamping finds the entity's change-tracker entry by equality after
 * the base call has run, and only when T itself implements IHistorisable. Removal of a
 * soft-deletable type sets DeletedUTC and goes through the insert-or-update path; other types are
 * removed from the context. The AndSave methods stage the change, then return the count from
 * SaveChangesAsync.
 */
using Dalrimex.EntityFrameworkCore.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace dalrimex.MyDalrimex.Persistence
{
    public class BaseRepository<T, D> : BaseService<T, D>, IRepository<T, D> where T : class where D : DbContext
    {
        /// <summary>
        /// Fallback user for stamps set here; if the context also fills empty audit users at save
        /// time, it finds these already set.
        /// </summary>
        private const string defaultUser = "Synchro3P";

        public BaseRepository(D context) : base(context)
        {
        }
        public async Task<IEnumerable<T>> GetByEventAndExternalReferences<TEventExternalizable>(int eventId, IEnumerable<string> externalReferences) where TEventExternalizable : T, IEventIdentifiable, IExternalizable
        {
            List<T> result = new List<T>();

            // Null or empty references return an empty list without querying.
            if (externalReferences?.Any() ?? false)
            {
                // References are split into batches of at most NumberParametersMax values per
                // query, so 4500 references give three queries covering 0–1999, 2000–3999 and
                // 4000–4499; the sequence is enumerated again for the count and for every batch,
                // so it must yield the same items each time.
                var numberIterations = SqlServerHelper.GetNumberIterationsToGetEntities(externalReferences.Count());

                for (int i = 0; i < numberIterations; i++)
                {
                    var iterationExternalReferences = externalReferences.Skip(i * SqlServerHelper.NumberParametersMax).Take(SqlServerHelper.NumberParametersMax);

                    // T is only constrained to class, so the filter casts it to the two interfaces
                    // to reach EventId and ExternalReference.
                    var entitiesFromIteration = await Query().Where(r => ((IEventIdentifiable)r).EventId == eventId && iterationExternalReferences.Contains(((IExternalizable)r).ExternalReference)).ToListAsync();

                    result.AddRange(entitiesFromIteration);
                }
            }

            return result;
        }

        public override void InsertOrUpdate(T entity, List<string> ignoreProperties = null) 
        {
            base.InsertOrUpdate(entity, ignoreProperties);

            // Stamping follows the base call because the entry must be tracked to be found; an
            // untracked entity is left unstamped.
            SetIHistorisableProperties(entity);
        }

        public override async Task InsertOrUpdateAsync(T entity, List<string> ignoreProperties = null) 
        {
            await base.InsertOrUpdateAsync(entity, ignoreProperties);

            SetIHistorisableProperties(entity);
        }

        public override void InsertOrUpdateRange(IEnumerable<T> entities, List<string> ignoreProperties = null)
        {
            base.InsertOrUpdateRange(entities, ignoreProperties);

            if (typeof(IHistorisable).IsAssignableFrom(typeof(T)))
            {
                // Only entries whose runtime type is exactly T are matched, so instances of a
                // derived type aren't stamped here.
                var entries = Context.ChangeTracker.Entries().Where(e => e.Entity.GetType() == typeof(T));

                foreach (var entity in entities)
                {
                    // SingleOrDefault throws if two tracked entries of T are Equal to the same
                    // entity.
                    var entry = entries.SingleOrDefault(e => e.Entity.Equals(entity));

                    if (entry != null)
                    {
                        SetIHistorisableProperties(entry);
                    }
                }
            }
        }

        public override async Task RemoveAsync(params object[] key)
        {
            var entity = await FindAsync(key);

            if (entity != null)
            {
                await RemoveSoftDeletable(entity);
            }
        }

        public override async Task RemoveAsync(T entity)
        {
            if (entity != null)
            {
                await RemoveSoftDeletable(entity);
            }
        }

        public override async Task RemoveRangeAsync(IEnumerable<T> entities)
        {
            // The check is on T, not on each entity, so a range is either all soft-deleted or all
            // removed.
            if (typeof(ISoftDeletable).IsAssignableFrom(typeof(T)))
            {
                foreach (var entity in entities)
                {
                    ((ISoftDeletable)entity).DeletedUTC = DateTime.UtcNow;
                }

                await InsertOrUpdateRangeAsync(entities);
            }
            else
            {
                Context.RemoveRange(entities);
            }
        }

        /// <summary>
        /// Force methods always call Context.Remove, even for soft-deletable types; if D is a
        /// BaseDbContext, its save still turns that deletion into an update.
        /// </summary>
        public async Task RemoveForceAsync(params object[] key)
        {
            var entity = await FindAsync(key);

            if (entity != null)
            {
                Context.Remove(entity);
            }
        }

        public void RemoveForce(T entity)
        {
            if (entity != null)
            {
                Context.Remove(entity);
            }

        }

        public void RemoveRangeForce(IEnumerable<T> entities)
        {
            Context.RemoveRange(entities);
        }

        public async Task<int> InsertOrUpdateAndSaveAsync(T entity, List<string> ignoreProperties = null, CancellationToken cancellationToken = default)
        {
            await InsertOrUpdateAsync(entity, ignoreProperties);

            return await SaveChangesAsync(cancellationToken);
        }

        public async Task<int> InsertOrUpdateRangeAndSaveAsync(IEnumerable<T> entities, List<string> ignoreProperties = null, CancellationToken cancellationToken = default)
        {
            await InsertOrUpdateRangeAsync(entities, ignoreProperties);

            return await SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Key values bind after the token, so a call that passes keys must also supply the token
        /// as its first argument.
        /// </summary>
        public async Task<int> RemoveAndSaveAsync(CancellationToken cancellationToken = default, params object[] key)
        {
            await RemoveAsync(key);

            return await SaveChangesAsync(cancellationToken);
        }

        public async Task<int> RemoveAndSaveAsync(T entity, CancellationToken cancellationToken = default)
        {
            await RemoveAsync(entity);

            return await SaveChangesAsync(cancellationToken);
        }

        public async Task<int> RemoveRangeAndSaveAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
        {
            await RemoveRangeAsync(entities);

            return await SaveChangesAsync(cancellationToken);
        }

        public async Task<int> RemoveForceAndSaveAsync(CancellationToken cancellationToken = default, params object[] key)
        {
            await RemoveForceAsync(key);

            return await SaveChangesAsync(cancellationToken);
        }

        public async Task<int> RemoveForceAndSaveAsync(T entity, CancellationToken cancellationToken = default)
        {
            RemoveForce(entity);

            return await SaveChangesAsync(cancellationToken);
        }

        public async Task<int> RemoveRangeForceAndSaveAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
        {
            RemoveRangeForce(entities);

            return await SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Stamps whatever entry it gets: UpdatedUTC and UpdatedBy are set even for Unchanged
        /// entries, creation fields take the same instant only for Added ones, and Modified ones
        /// have their creation columns excluded from the update.
        /// </summary>
        private static void SetIHistorisableProperties(EntityEntry entry)
        {
            var entity = (IHistorisable)entry.Entity;

            entity.UpdatedUTC = DateTime.UtcNow;
            entity.UpdatedBy = string.IsNullOrEmpty(entity.UpdatedBy) ? defaultUser : entity.UpdatedBy;

            if (entry.State == EntityState.Added)
            {
                entity.CreatedUTC = entity.UpdatedUTC;
                entity.CreatedBy = string.IsNullOrEmpty(entity.CreatedBy) ? defaultUser : entity.CreatedBy;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Property("CreatedBy").IsModified = false;
                entry.Property("CreatedUTC").IsModified = false;
            }
        }

        private void SetIHistorisableProperties(T entity)
        {
            if (typeof(IHistorisable).IsAssignableFrom(typeof(T)))
            {
                // Searches tracked entries of every type by Equals; more than one match throws,
                // none skips stamping.
                var entry = Context.ChangeTracker.Entries().SingleOrDefault(e => e.Entity.Equals(entity));

                if (entry != null)
                {
                    SetIHistorisableProperties(entry);
                }
            }
        }

        private async Task RemoveSoftDeletable(T entity)
        {
            if (typeof(ISoftDeletable).IsAssignableFrom(typeof(T)))
            {
                ((ISoftDeletable)entity).DeletedUTC = DateTime.UtcNow;

                // Soft deletion is an update: with DeletedUTC set, the entity goes back through
                // InsertOrUpdateAsync, which also stamps it.
                await InsertOrUpdateAsync(entity);
            }
            else
            {
                Context.Remove(entity);
            }
        }
    }
}
