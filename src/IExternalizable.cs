/*
 * Declares a nullable string ExternalReference that implementing types can read and write.
 */
namespace dalrimex.MyDalrimex.Persistence;

public interface IExternalizable
{
    public string? ExternalReference { get; set; }
}
