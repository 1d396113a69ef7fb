/*
 * Tests the repository on top of the context. Its save forms stamp a different creator than a
 * plain save, and they leave ignored properties unwritten on update. Removal by key, entity or
 * range soft-deletes Items and deletes Tags. Items are looked up by event and external reference
 * in chunks.
 */
namespace dalrimex.MyDalrimex.Persistence.Tests;

public class RepositoryTests : DatabaseTest
{
    [Fact]
    public async Task InsertOrUpdateStampsAndLeavesIgnoredPropertiesUnwritten()
    {
        var item = new Item { Name = "new", Note = "kept" };
        using (var context = NewContext())
        {
            await new BaseRepository<Item, TestDbContext>(context).InsertOrUpdateAndSaveAsync(item);
        }
        var inserted = LoadItem(item.Id);

        // Through the repository the creator is Synchro3P, where a plain context save gives
        // anonymous.
        Assert.Equal("Synchro3P", inserted.CreatedBy);
        Assert.Equal("Synchro3P", inserted.UpdatedBy);

        using (var context = NewContext())
        {
            var repository = new BaseRepository<Item, TestDbContext>(context);
            // Note is ignored, so the stored "kept" survives while Name changes and the creation
            // columns stay as inserted.
            repository.InsertOrUpdate(new Item { Id = item.Id, Name = "changed", Note = "overwritten" }, new List<string> { nameof(Item.Note) });
            await repository.SaveChangesAsync();
        }
        var updated = LoadItem(item.Id);

        Assert.Equal("changed", updated.Name);
        Assert.Equal("kept", updated.Note);
        Assert.Equal(inserted.CreatedUTC, updated.CreatedUTC);
        Assert.Equal("Synchro3P", updated.CreatedBy);

        // Both new items of the range must be stamped.
        var range = new[] { new Item(), new Item() };
        using (var context = NewContext())
        {
            await new BaseRepository<Item, TestDbContext>(context).InsertOrUpdateRangeAndSaveAsync(range);
        }

        Assert.All(range, i => Assert.Equal("Synchro3P", LoadItem(i.Id).CreatedBy));
    }

    [Fact]
    public async Task RemovesSoftDeleteSoftDeletablesAndDeleteOthers()
    {
        using (var context = NewContext())
        {
            context.Items.AddRange(new Item(), new Item(), new Item());
            context.Tags.AddRange(new Tag { Name = "a" }, new Tag { Name = "b" }, new Tag { Name = "c" });
            await context.SaveChangesAsync();
        }

        using (var context = NewContext())
        {
            var items = new BaseRepository<Item, TestDbContext>(context);
            var tags = new BaseRepository<Tag, TestDbContext>(context);
            var firstItemId = context.Items.Min(i => i.Id);

            // default is the cancellation token, followed by the key.
            await items.RemoveAndSaveAsync(default, firstItemId);
            // ToList runs the query first, so the removal receives loaded, tracked items.
            await items.RemoveRangeAndSaveAsync(context.Items.Where(i => i.Id != firstItemId).ToList());
            await tags.RemoveAndSaveAsync(context.Tags.Single(t => t.Name == "a"));
            await tags.RemoveRangeAndSaveAsync(context.Tags.ToList());
        }

        using (var context = NewContext())
        {
            // All three items remain as rows with DeletedUTC set, while every tag is gone.
            Assert.Equal(3, context.Items.Count(i => i.DeletedUTC != null));
            Assert.Empty(context.Tags);
        }
    }

    [Fact]
    public async Task ForceRemovesDeleteRowsUnlessContextSoftDeletes()
    {
        var item = new Item();
        using (var context = NewContext())
        {
            context.Items.Add(item);
            context.Tags.AddRange(new Tag { Name = "a" }, new Tag { Name = "b" }, new Tag { Name = "c" });
            await context.SaveChangesAsync();
        }

        using (var context = NewContext())
        {
            var tags = new BaseRepository<Tag, TestDbContext>(context);

            // Forced removal deletes the Tag rows outright; for the Item the context still
            // soft-deletes, so its row is checked for DeletedUTC below.
            await tags.RemoveForceAndSaveAsync(default, context.Tags.Single(t => t.Name == "a").Id);
            await tags.RemoveForceAndSaveAsync(context.Tags.Single(t => t.Name == "b"));
            // After a and b, only c is left in this list.
            await tags.RemoveRangeForceAndSaveAsync(context.Tags.ToList());
            await new BaseRepository<Item, TestDbContext>(context).RemoveForceAndSaveAsync(context.Items.Single());

            Assert.Empty(context.Tags);
        }

        Assert.NotNull(LoadItem(item.Id).DeletedUTC);
    }

    [Fact]
    public async Task GetByEventAndExternalReferencesQueriesEveryChunk()
    {
        using (var context = NewContext())
        {
            // Both events share the references r0 to r2199, so only the event filter keeps event 2
            // rows out.
            context.Items.AddRange(Enumerable.Range(0, 2200).Select(i => new Item { EventId = 1, ExternalReference = "r" + i }));
            context.Items.AddRange(Enumerable.Range(0, 2200).Select(i => new Item { EventId = 2, ExternalReference = "r" + i }));
            await context.SaveChangesAsync();
        }
        // r50 to r2149 are 2100 references, plus one that was never stored; the sorted comparison
        // fails if a chunk is skipped or a row is returned twice.
        var references = Enumerable.Range(50, 2100).Select(i => "r" + i).ToList();

        using (var context = NewContext())
        {
            var found = await new BaseRepository<Item, TestDbContext>(context).GetByEventAndExternalReferences<Item>(1, references.Append("unknown"));

            Assert.All(found, i => Assert.Equal(1, i.EventId));
            Assert.Equal(references.Order(), found.Select(i => i.ExternalReference).Order());
        }
    }
}
