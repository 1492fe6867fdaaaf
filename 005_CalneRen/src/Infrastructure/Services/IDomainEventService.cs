/*
 * Separates raising events from managing handlers: publishers can only Raise, while the full
 * service also registers typed handlers and returns an IDisposable for each registration.
 */
using CalneRen.Infrastructure.Interfaces;
using System;

namespace CalneRen.Infrastructure.Services
{
    public interface IDomainEventPublisher
    {
        void Raise(IDomainEvent domainEvent);
    }
    public interface IDomainEventService : IDomainEventPublisher
    {
        IDisposable Register<TEvent>(Action<TEvent> handler)
            where TEvent : IDomainEvent;

        void Unregister<TEvent>(Action<IDomainEvent> wrapper)
            where TEvent : IDomainEvent;
    }
}
