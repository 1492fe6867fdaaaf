/*
 * Synchronous in-process publish/subscribe. Handlers are stored per event type, and Raise calls
 * each handler registered for the event's exact runtime type in registration order. Register hands
 * back a token whose disposal removes that one handler.
 */
using CalneRen.Infrastructure.Interfaces;

namespace CalneRen.Infrastructure.Services;

public sealed class DomainEventService : IDomainEventService, IDomainEventPublisher
{
    private readonly Dictionary<Type, List<Action<IDomainEvent>>> _handlers = new();

    public IDisposable Register<TEvent>(Action<TEvent> handler)
        where TEvent : IDomainEvent
    {
        var eventType = typeof(TEvent);
        if (!_handlers.TryGetValue(eventType, out var list))
        {
            list = new List<Action<IDomainEvent>>();
            _handlers[eventType] = list;
        }

        // Wrap the typed handler so we can store it in the dictionary
        var wrapper = new Action<IDomainEvent>(e => handler((TEvent)e));
        list.Add(wrapper);

        // Return a disposable that will unregister when disposed
        return new Subscription(() => Unregister<TEvent>(wrapper));
    }

    public void Unregister<TEvent>(Action<IDomainEvent> wrapper)
        where TEvent : IDomainEvent
    {
        var eventType = typeof(TEvent);
        if (_handlers.TryGetValue(eventType, out var list))
        {
            list.Remove(wrapper);
            // Empty lists are dropped, so the dictionary holds only types that still have
            // handlers.
            if (list.Count == 0)
                _handlers.Remove(eventType);
        }
    }

    public void Raise(IDomainEvent domainEvent)
    {
        var domainEventType = domainEvent.GetType();

        // Lookup uses GetType(), so a handler registered for a base class or interface of the
        // event is not called.
        if (_handlers.TryGetValue(domainEventType, out var list))
        {
            // Iterates a snapshot, so a handler may register or unregister during dispatch without
            // breaking the loop.
            foreach (var handler in list.ToList())
                handler(domainEvent);
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly Action _unsubscribe;
        private bool _disposed;

        public Subscription(Action unsubscribe)
            => _unsubscribe = unsubscribe;

        public void Dispose()
        {
            // Repeated Dispose calls unregister only once.
            if (_disposed) return;
            _unsubscribe();
            _disposed = true;
        }
    }
}
