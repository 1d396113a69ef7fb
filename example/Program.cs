/*
 * Runs the persistence library end to end against PostgreSQL. It recreates the schema, then saves
 * three orders through a repository and looks them up by event and external reference. Next it
 * updates one order while keeping a column unwritten, soft-deletes another, has a duplicate
 * refused, and prints the stored rows. Each block gets its own context from NewContext, and all
 * contexts share one options object and one mediator, so every block reads what earlier blocks
 * saved rather than tracked objects.
 */
using System.ComponentModel.DataAnnotations.Schema;
using dalrimex.MyDalrimex.Persistence;
using dalrimex.MyDalrimex.Persistence.Helpers;
using dalrimex.MyDalrimex.Persistence.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

var connectionString = Environment.GetEnvironmentVariable("PERSISTENCE_CONNECTION")
    ?? "Host=localhost;Username=postgres;Password=postgres;Include Error Detail=true";
// Whatever database the connection string names is replaced by persistence_example, so the
// recreation below never touches another database.
var options = new DbContextOptionsBuilder()
    .UseNpgsql(new NpgsqlConnectionStringBuilder(connectionString) { Database = "persistence_example" }.ConnectionString)
    .Options;
// Handlers are found in the assembly holding Order, which registers OrderPlacedHandler.
var mediator = new ServiceCollection()
    .AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<Order>())
    .BuildServiceProvider()
    .GetRequiredService<IMediator>();

ShopContext NewContext() => new(options, mediator);

using (var context = NewContext())
{
    // Deleting before creating gives each run an empty schema, including the unique index on
    // ExternalReference.
    context.Database.EnsureDeleted();
    context.Database.EnsureCreated();
}

var orders = new[] { "A-1", "A-2", "A-3" }.Select(reference => new Order { EventId = 1, ExternalReference = reference, Note = "note of " + reference }).ToList();
// Only A-1 carries an event, so the handler should print once, during the save below.
orders[0].Events.Add(new OrderPlaced("A-1"));

using (var context = NewContext())
{
    var repository = new BaseRepository<Order, ShopContext>(context);
    await repository.InsertOrUpdateRangeAndSaveAsync(orders);

    // B-9 was never stored, so the expected count is 2.
    var found = await repository.GetByEventAndExternalReferences<Order>(1, new[] { "A-1", "A-3", "B-9" });
    Console.WriteLine($"Found {found.Count()} orders of event 1 among A-1, A-3 and B-9");
}

using (var context = NewContext())
{
    var repository = new BaseRepository<Order, ShopContext>(context);
    // The Id of A-2 makes this an update rather than an insert; Note is in the ignore list, so the
    // stored note stays "note of A-2".
    await repository.InsertOrUpdateAndSaveAsync(new Order { Id = orders[1].Id, EventId = 1, ExternalReference = "A-2", Note = "not written" }, new List<string> { nameof(Order.Note) });
    // Order is soft-deletable, so the row of A-3 stays with DeletedUTC set and is still listed
    // below.
    await repository.RemoveAndSaveAsync(default, orders[2].Id);

    try
    {
        // A-1 is already stored, so the unique index rejects this insert and the helper turns the
        // failure into an ArgumentException carrying the database's detail text.
        await PostgresExceptionHelper.HandlePostgresExceptionAsync(() => repository.InsertOrUpdateAndSaveAsync(new Order { EventId = 1, ExternalReference = "A-1" }));
    }
    catch (ArgumentException exception)
    {
        Console.WriteLine($"Duplicate refused: {exception.Message}");
    }
}

using (var context = NewContext())
{
    foreach (var order in context.Orders.OrderBy(o => o.Id))
    {
        Console.WriteLine($"{order.ExternalReference}: created {order.CreatedUTC:O} by {order.CreatedBy}, updated {order.UpdatedUTC:O} by {order.UpdatedBy}, note '{order.Note}', deleted {order.DeletedUTC?.ToString("O") ?? "no"}");
    }
}

public class Order : IHistorisable, ISoftDeletable, IHasEvent, IEventIdentifiable, IExternalizable
{
    public int Id { get; set; }
    public int EventId { get; set; }
    public string? ExternalReference { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedUTC { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime UpdatedUTC { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? DeletedUTC { get; set; }
    [NotMapped]
    public List<INotification> Events { get; init; } = new();
}

public record OrderPlaced(string ExternalReference) : INotification;

public class OrderPlacedHandler : INotificationHandler<OrderPlaced>
{
    public Task Handle(OrderPlaced notification, CancellationToken cancellationToken)
    {
        Console.WriteLine($"Handler: order {notification.ExternalReference} placed");

        return Task.CompletedTask;
    }
}

public class ShopContext : BaseDbContext
{
    public ShopContext(DbContextOptions options, IMediator mediator) : base(options, mediator)
    {
    }

    public DbSet<Order> Orders => Set<Order>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Order>().HasIndex(o => o.ExternalReference).IsUnique();
    }
}
