/*
 * Exposes a list of MediatR notifications whose reference is set only during initialization, while
 * its contents stay mutable.
 */
using MediatR;

namespace dalrimex.MyDalrimex.Persistence.Interfaces;

public interface IHasEvent
{
    public List<INotification> Events { get; init; }
}
