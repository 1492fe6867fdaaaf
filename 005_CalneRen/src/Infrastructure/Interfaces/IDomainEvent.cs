/*
 * Domain event that also exposes the object which raised it.
 */
namespace CalneRen.Infrastructure.Interfaces
{
    public interface IDomainEvent<out TSource> : IDomainEvent
    {
        TSource Source { get; }
    }
}
