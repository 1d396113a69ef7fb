/*
 * Defines the entities and context the tests save, plus the base class that gives each test class
 * its own freshly recreated PostgreSQL database and hands out contexts bound to it. Item
 * implements the history, soft-delete, event and external-reference interfaces, while Tag
 * implements none and serves as the plain, hard-deleted case.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using dalrimex.MyDalrimex.Persistence.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace dalrimex.MyDalrimex.Persistence.Tests;

public class Item : IHistorisable, ISoftDeletable, IHasEvent, IEventIdentifiable, IExternalizable
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Note { get; set; }
    public int EventId { get; set; }
    public string? ExternalReference { get; set; }
    public DateTime CreatedUTC { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime UpdatedUTC { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? DeletedUTC { get; set; }
    [NotMapped]
    public List<INotification> Events { get; init; } = new();
}

/// <summary>
/// Neither historised nor soft-deletable; its name is unique.
/// </summary>
public class Tag
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public record ItemSaved(string Name) : INotification;

public class ItemSavedHandler : INotificationHandler<ItemSaved>
{
    /// <summary>
    /// Static so tests can read what any handler instance received; a concurrent bag because test
    /// classes run in parallel and may publish at the same time.
    /// </summary>
    public static readonly ConcurrentBag<string> Received = new();

    public async Task Handle(ItemSaved notification, CancellationToken cancellationToken)
    {
        // The delay lets tests tell whether a save waits for its handlers.
        await Task.Delay(100, cancellationToken);

        Received.Add(notification.Name);
    }
}

public class TestDbContext : BaseDbContext
{
    /// <summary>
    /// Built without a mediator, to show events staying queued.
    /// </summary>
    public TestDbContext(DbContextOptions options) : base(options)
    {
    }

    public TestDbContext(DbContextOptions options, IMediator mediator) : base(options, mediator)
    {
    }

    public DbSet<Item> Items => Set<Item>();
    public DbSet<Tag> Tags => Set<Tag>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The unique name lets tests provoke a database constraint failure.
        modelBuilder.Entity<Tag>().HasIndex(t => t.Name).IsUnique();
    }
}

/// <summary>
/// Each test class has a database of its own, created afresh before each of its tests, so that
/// classes running in parallel never share one.
/// </summary>
public abstract class DatabaseTest
{
    /// <summary>
    /// One mediator for all test classes, with handlers registered from the test assembly.
    /// </summary>
    private static readonly IMediator Mediator = new ServiceCollection()
        .AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<ItemSavedHandler>())
        .BuildServiceProvider()
        .GetRequiredService<IMediator>();

    protected DatabaseTest()
    {
        var connectionString = Environment.GetEnvironmentVariable("PERSISTENCE_CONNECTION")
            ?? "Host=localhost;Username=postgres;Password=postgres;Include Error Detail=true";
        // For ContextTests the database is persistence_contexttests.
        var builder = new NpgsqlConnectionStringBuilder(connectionString) { Database = "persistence_" + GetType().Name.ToLowerInvariant() };

        Options = new DbContextOptionsBuilder().UseNpgsql(builder.ConnectionString).Options;

        using var context = NewContext();
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();
    }

    protected DbContextOptions Options { get; }

    protected TestDbContext NewContext()
    {
        return new TestDbContext(Options, Mediator);
    }

    /// <summary>
    /// A new context makes sure the values come from the database, not from an instance still
    /// tracked.
    /// </summary>
    protected Item LoadItem(int id)
    {
        using var context = NewContext();

        return context.Items.Single(i => i.Id == id);
    }
}
