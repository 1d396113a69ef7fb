/*
 * Declares a readable and writable integer EventId for implementing types.
 */
namespace dalrimex.MyDalrimex.Persistence;

public interface IEventIdentifiable
{
    public int EventId { get; set; }
}
