// Stand-in for Prism (not served by any package registry): holds only the members Plugin.Platform.Equipment calls.
using System.Collections.Concurrent;

namespace Prism.Events;

public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

public abstract class EventBase;

/// <summary>Disposing it ends the subscription.</summary>
public sealed class SubscriptionToken : IDisposable
{
    private Action? _unsubscribe;

    internal SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

    public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<(SubscriptionToken Token, Action<TPayload> Action)> _subscribers = [];

    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        SubscriptionToken? token = null;
        token = new SubscriptionToken(() => { lock (_subscribers) _subscribers.RemoveAll(s => s.Token == token); });
        lock (_subscribers) _subscribers.Add((token, action));
        return token;
    }

    /// <summary>Calls every current subscriber in subscription order, on the publishing thread.</summary>
    public void Publish(TPayload payload)
    {
        Action<TPayload>[] actions;
        lock (_subscribers) actions = _subscribers.Select(s => s.Action).ToArray();
        foreach (var action in actions) action(payload);
    }
}

/// <summary>One event instance per event type.</summary>
public sealed class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, EventBase> _events = new();

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        => (TEventType)_events.GetOrAdd(typeof(TEventType), _ => new TEventType());
}
