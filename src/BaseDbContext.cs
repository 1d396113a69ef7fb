/*
 * Stamps audit fields and turns deletions of soft-deletable entities into updates just before each
 * save, then publishes the domain events queued on tracked entities through the mediator once the
 * save succeeds. Both save overrides follow the same order. Soft-delete conversion runs first, so
 * converted entries are already Modified when stamping runs; they get an update time and their
 * creation fields are protected. Then comes the database save, then event publishing. If the save
 * throws, no events are published.
 */
using dalrimex.MyDalrimex.Persistence.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.MyDalrimex.Persistence
{
    public class BaseDbContext : DbContext
    {
        /// <summary>
        /// Fallback user written into CreatedBy or UpdatedBy only when the entity left them null or
        /// empty.
        /// </summary>
        private const string DefaultUser = "anonymous";

        /// <summary>
        /// Null when the options-only constructor is used; publishing is then skipped and queued
        /// events stay on their entities.
        /// </summary>
        private readonly IMediator _mediator;

        public BaseDbContext(DbContextOptions options) : base(options)
        {
        }

        public BaseDbContext(DbContextOptions options, IMediator mediator) : this(options)
        {
            this._mediator = mediator;
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ManageSoftDeletable();
            SetIHistorisableProperties();

            var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

            // Awaited, so handlers are done with this context and their exceptions reach the
            // caller before the count is returned.
            await PublishEventsAsync(cancellationToken);

            return result;
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ManageSoftDeletable();
            SetIHistorisableProperties();

            var result = base.SaveChanges(acceptAllChangesOnSuccess);

            // Waited for on the caller's thread, so the caller never shares the context with it.
            PublishEventsAsync().GetAwaiter().GetResult();

            return result;
        }

        private static void SetIHistorisableProperties(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry)
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    var entityAdded = (IHistorisable)entry.Entity;

                    entityAdded.CreatedUTC = DateTime.UtcNow;
                    entityAdded.CreatedBy = string.IsNullOrEmpty(entityAdded.CreatedBy) ? DefaultUser : entityAdded.CreatedBy;

                    // Copied from the created time rather than read again, so a new row carries
                    // one identical instant in both fields.
                    entityAdded.UpdatedUTC = entityAdded.CreatedUTC;
                    entityAdded.UpdatedBy = string.IsNullOrEmpty(entityAdded.UpdatedBy) ? DefaultUser : entityAdded.UpdatedBy;
                    break;

                case EntityState.Modified:
                    var entityModified = (IHistorisable)entry.Entity;

                    entityModified.UpdatedUTC = DateTime.UtcNow;
                    entityModified.UpdatedBy = string.IsNullOrEmpty(entityModified.UpdatedBy) ? DefaultUser : entityModified.UpdatedBy;

                    // Marking the creation columns unmodified keeps the update from overwriting
                    // the stored creation values, whatever the entity now holds.
                    entry.Property("CreatedBy").IsModified = false;
                    entry.Property("CreatedUTC").IsModified = false;
                    break;
            }
        }

        private async Task PublishEventsAsync(CancellationToken cancellationToken = default)
        {
            if (this._mediator == null)
            {
                return;
            }

            var entriesWithEvent = ChangeTracker.Entries<IHasEvent>().Where(e => e.Entity.Events.Count > 0);

            foreach (var entity in entriesWithEvent)
            {
                // Copying and then clearing before any handler runs means each event is published
                // once, and events a handler raises on this entity stay queued for a later save.
                var events = entity.Entity.Events.ToArray();

                entity.Entity.Events.Clear();

                foreach (var domainEvent in events)
                {
                    await _mediator.Publish(domainEvent, cancellationToken);
                }
            }
        }

        private void SetIHistorisableProperties()
        {
            var entries = ChangeTracker.Entries<IHistorisable>();

            foreach (var entry in entries)
            {
                SetIHistorisableProperties(entry);
            }
        }

        private void ManageSoftDeletable()
        {
            var entries = ChangeTracker.Entries<ISoftDeletable>();

            foreach (var entry in entries)
            {
                if (entry.State == EntityState.Deleted)
                {
                    // The row is kept: the entry becomes an update that only records the deletion
                    // time, and the stamping that follows treats it as a modification.
                    entry.State = EntityState.Modified;

                    entry.Entity.DeletedUTC = DateTime.UtcNow;
                }
            }
        }
    }
}
