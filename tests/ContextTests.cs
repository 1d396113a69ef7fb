/*
 * Checks what the context does on save for an item added or updated directly, without a
 * repository: creation and update stamps, soft deletion on remove, and publishing of queued events
 * through the mediator, or keeping them queued when the context has none.
 */
namespace dalrimex.MyDalrimex.Persistence.Tests;

public class ContextTests : DatabaseTest
{
    [Fact]
    public async Task SaveStampsInsertsAndKeepsCreationColumnsOnUpdate()
    {
        var item = new Item { Name = "first" };
        using (var context = NewContext())
        {
            context.Items.Add(item);
            await context.SaveChangesAsync();
        }
        var inserted = LoadItem(item.Id);

        Assert.Equal(inserted.CreatedUTC, inserted.UpdatedUTC);
        Assert.Equal("anonymous", inserted.CreatedBy);
        Assert.Equal("anonymous", inserted.UpdatedBy);

        using (var context = NewContext())
        {
            // A detached item with no creation values is updated, so the test shows the stored
            // CreatedUTC and CreatedBy survive rather than being overwritten by defaults, while
            // the given UpdatedBy is kept.
            context.Items.Update(new Item { Id = item.Id, Name = "second", UpdatedBy = "editor" });
            await context.SaveChangesAsync();
        }
        var updated = LoadItem(item.Id);

        Assert.Equal("second", updated.Name);
        Assert.True(updated.UpdatedUTC > inserted.UpdatedUTC);
        Assert.Equal("editor", updated.UpdatedBy);
        Assert.Equal(inserted.CreatedUTC, updated.CreatedUTC);
        Assert.Equal("anonymous", updated.CreatedBy);
    }

    [Fact]
    public async Task RemovingSoftDeletableKeepsRowWithDeletedUTC()
    {
        var item = new Item { Name = "removed" };
        using (var context = NewContext())
        {
            context.Items.Add(item);
            await context.SaveChangesAsync();
            context.Items.Remove(item);
            await context.SaveChangesAsync();
        }

        Assert.NotNull(LoadItem(item.Id).DeletedUTC);
    }

    [Fact]
    public async Task EventsReachHandlerAfterSaveAndStayQueuedWithoutMediator()
    {
        var published = new Item();
        // Received is shared by all tests, so each name gets a GUID and the assertions match by
        // prefix.
        published.Events.Add(new ItemSaved("published " + Guid.NewGuid()));
        var publishedSynchronously = new Item();
        publishedSynchronously.Events.Add(new ItemSaved("synchronous " + Guid.NewGuid()));
        var queued = new Item();
        queued.Events.Add(new ItemSaved("queued " + Guid.NewGuid()));

        using (var context = NewContext())
        {
            context.Items.Add(published);
            await context.SaveChangesAsync();
            // The handler waits 100 ms before recording, so this passes right after the save only
            // if saving awaits publication.
            Assert.Contains(ItemSavedHandler.Received, name => name.StartsWith("published "));
            context.Items.Add(publishedSynchronously);
            context.SaveChanges();
            Assert.Contains(ItemSavedHandler.Received, name => name.StartsWith("synchronous "));
        }
        // This context has no mediator: the event must stay in the list and never reach the
        // handler.
        using (var context = new TestDbContext(Options))
        {
            context.Items.Add(queued);
            await context.SaveChangesAsync();
        }

        Assert.Empty(published.Events);
        Assert.Single(queued.Events);
        Assert.DoesNotContain(ItemSavedHandler.Received, name => name.StartsWith("queued "));
    }
}
