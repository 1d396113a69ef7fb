/*
 * Declares a single nullable UTC deletion timestamp for implementing types.
 */
namespace dalrimex.MyDalrimex.Persistence;

public interface ISoftDeletable
{
    public DateTime? DeletedUTC { get; set; }
}
