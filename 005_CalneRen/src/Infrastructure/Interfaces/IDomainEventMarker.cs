namespace CalneRen.Infrastructure.Interfaces
{
    /// <summary>
    /// Marker for every domain event, whatever its source; handlers are stored by it.
    /// </summary>
    public interface IDomainEvent
    {
    }
}
