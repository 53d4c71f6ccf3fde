using System;
using System.Collections.Generic;

namespace VContainerFramework.Core
{
    /// <summary>
    /// Game-wide events that services publish and subscribe to.
    /// </summary>
    public enum VGameEvent
    {
        BackPressed
    }

    public interface IVEventSystem
    {
        void Subscribe(VGameEvent gameEvent, Action handler);

        void Unsubscribe(VGameEvent gameEvent, Action handler);

        void Publish(VGameEvent gameEvent);
    }

    /// <summary>
    /// Calls each subscriber of an event in subscription order; one that throws does not stop the
    /// others.
    /// </summary>
    public class VEventSystem : IVEventSystem
    {
        private readonly Dictionary<VGameEvent, List<Action>> _handlers = new Dictionary<VGameEvent, List<Action>>();

        public void Subscribe(VGameEvent gameEvent, Action handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            if (!_handlers.TryGetValue(gameEvent, out var list))
            {
                list = new List<Action>();
                _handlers.Add(gameEvent, list);
            }

            list.Add(handler);
        }

        public void Unsubscribe(VGameEvent gameEvent, Action handler)
        {
            if (_handlers.TryGetValue(gameEvent, out var list)) list.Remove(handler);
        }

        public void Publish(VGameEvent gameEvent)
        {
            if (!_handlers.TryGetValue(gameEvent, out var list)) return;
            foreach (var handler in list.ToArray())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"VEventSystem: {gameEvent} subscriber failed: {ex}");
                }
            }
        }
    }
}
