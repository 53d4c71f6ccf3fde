using System;
using System.Collections.Generic;

namespace VContainerFramework.Core
{
    /// <summary>
    /// Event bus keyed by an enum value. Listeners get the arguments passed to DispatchEvent; a
    /// disposed bus drops its listeners and ignores later dispatches.
    /// </summary>
    public class Event : IDisposable
    {
        private readonly object gate = new object();
        private readonly Dictionary<Enum, List<Action<object[]>>> listeners = new Dictionary<Enum, List<Action<object[]>>>();
        private bool disposed;

        public void AddListener(Enum eventType, Action<object[]> listener)
        {
            if (listener == null)
            {
                throw new ArgumentNullException(nameof(listener));
            }

            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                if (!listeners.TryGetValue(eventType, out var list))
                {
                    list = new List<Action<object[]>>();
                    listeners.Add(eventType, list);
                }

                list.Add(listener);
            }
        }

        public void RemoveListener(Enum eventType, Action<object[]> listener)
        {
            lock (gate)
            {
                if (listeners.TryGetValue(eventType, out var list))
                {
                    list.Remove(listener);
                }
            }
        }

        /// <summary>
        /// Listeners run outside the lock on a copy, so one may add or remove listeners while it
        /// runs.
        /// </summary>
        public void DispatchEvent(Enum eventType, params object[] args)
        {
            Action<object[]>[] snapshot;
            lock (gate)
            {
                if (disposed || !listeners.TryGetValue(eventType, out var list))
                {
                    return;
                }

                snapshot = list.ToArray();
            }

            foreach (var listener in snapshot)
            {
                listener(args);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                listeners.Clear();
            }
        }
    }
}
