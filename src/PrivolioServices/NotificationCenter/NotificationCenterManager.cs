using System;
using System.Collections.Generic;
using System.Linq;

namespace NotificationCenter
{
    /// <summary>
    /// A notification, posted by name to the observers of that name.
    /// </summary>
    public class Notification
    {
        public Notification(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets the name that the notification was posted under.
        /// </summary>
        public string Name { get; private set; }
    }

    /// <summary>
    /// Hands each notification posted by name to the observers added for that name, on the
    /// posting thread.
    /// </summary>
    public sealed class NotificationCenterManager
    {
        private static readonly NotificationCenterManager s_instance = new NotificationCenterManager();

        private readonly Dictionary<string, List<Action<Notification>>> m_observers = new Dictionary<string, List<Action<Notification>>>();

        public static NotificationCenterManager Instance
        {
            get
            {
                return s_instance;
            }
        }

        public void AddObserver(Action<Notification> observer, string name)
        {
            lock (m_observers)
            {
                if (!m_observers.ContainsKey(name))
                {
                    m_observers[name] = new List<Action<Notification>>();
                }
                m_observers[name].Add(observer);
            }
        }

        public void PostNotification(string name)
        {
            List<Action<Notification>> observers;
            lock (m_observers)
            {
                if (!m_observers.TryGetValue(name, out observers))
                {
                    return;
                }
                observers = observers.ToList();
            }
            var notification = new Notification(name);
            foreach (Action<Notification> observer in observers)
            {
                observer(notification);
            }
        }
    }
}
