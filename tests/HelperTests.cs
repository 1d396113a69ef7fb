/*
 * Tests the helpers directly: the chunk count for large lookups, AddOrUpdate adding new tags and
 * updating stored ones, and the translation of PostgreSQL failures into ArgumentException.
 */
using dalrimex.MyDalrimex.Persistence.Extensions;
using dalrimex.MyDalrimex.Persistence.Helpers;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.MyDalrimex.Persistence.Tests;

public class HelperTests : DatabaseTest
{
    [Fact]
    public void ChunkCountCoversTheCountWithNoEmptyChunk()
    {
        // 4000 splits into two chunks with no third, empty one, while 4500 needs a third.
        Assert.Equal(3, SqlServerHelper.GetNumberIterationsToGetEntities(4500));
        Assert.Equal(2, SqlServerHelper.GetNumberIterationsToGetEntities(4000));
    }

    [Fact]
    public async Task AddOrUpdateAddsNewAndUpdatesStoredEntities()
    {
        var first = new Tag { Name = "first" };
        var second = new Tag { Name = "second" };
        using (var context = NewContext())
        {
            context.Tags.AddOrUpdate(first);
            await context.Tags.AddOrUpdateAsync(second);
            await context.SaveChangesAsync();
        }

        using (var context = NewContext())
        {
            // These tags are detached but carry stored Ids, so they update the existing rows
            // rather than adding new ones.
            context.Tags.AddOrUpdate(new Tag { Id = first.Id, Name = "first renamed" });
            await context.Tags.AddOrUpdateAsync(new Tag { Id = second.Id, Name = "second renamed" });
            await context.SaveChangesAsync();

            Assert.Equal(new[] { "first renamed", "second renamed" }, context.Tags.OrderBy(t => t.Id).Select(t => t.Name));
        }
    }

    [Fact]
    public async Task PostgresFailureBecomesArgumentExceptionWithDetail()
    {
        using var context = NewContext();
        context.Tags.Add(new Tag { Name = "twice" });
        await context.SaveChangesAsync();
        context.Tags.Add(new Tag { Name = "twice" });

        // The failed tag stays in the context as Added, so the async call meets the same unique
        // violation.
        var exception = Assert.Throws<ArgumentException>(() => PostgresExceptionHelper.HandlePostgresException(() => context.SaveChanges()));
        var asyncException = await Assert.ThrowsAsync<ArgumentException>(() => PostgresExceptionHelper.HandlePostgresExceptionAsync(() => context.SaveChangesAsync()));

        // The message is the detail text of the unique violation.
        Assert.Equal("Key (\"Name\")=(twice) already exists.", exception.Message);
        Assert.Equal(exception.Message, asyncException.Message);

        var other = new DbUpdateException("not from Postgres");
        // Any other exception is rethrown as the same instance, unchanged.
        Assert.Same(other, Assert.Throws<DbUpdateException>(() => PostgresExceptionHelper.HandlePostgresException(() => throw other)));
        Assert.Same(other, await Assert.ThrowsAsync<DbUpdateException>(() => PostgresExceptionHelper.HandlePostgresExceptionAsync(() => throw other)));
    }
}
