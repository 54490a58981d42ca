using System;
using System.Collections.Generic;

namespace Zalmenia.Com.Lib
{
    public enum Event_Global
    {
        IsRunning,
    }

    /// <summary>
    /// Process-wide events: the library sends them, a front end listens.
    /// </summary>
    public static class EventSystem
    {
        private static readonly Dictionary<Event_Global, Action<object>> listeners = [];

        public static void AddListener(Event_Global eventGlobal, Action<object> listener)
        {
            lock (listeners)
            {
                listeners[eventGlobal] = listeners.TryGetValue(eventGlobal, out var existing) ? existing + listener : listener;
            }
        }

        public static void SendEvent(Event_Global eventGlobal, object value)
        {
            Action<object> listener;
            lock (listeners)
            {
                listeners.TryGetValue(eventGlobal, out listener);
            }
            listener?.Invoke(value);
        }
    }
}
