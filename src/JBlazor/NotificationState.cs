using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JBlazor
{
    public enum NotificationStyle
    {
        Default,
        Primary,
        Info,
        Success,
        Warning,
        Danger
    }

    public class Notify
    {
        public string Text { get; set; }
        public NotificationStyle Style { get; set; }
    }

    /// <summary>
    /// The notifications shown to one circuit. Gateway threads add to it, so the list is guarded
    /// and read as a copy.
    /// </summary>
    public class NotificationState
    {
        private readonly List<KeyValuePair<Guid, Notify>> notifications = new List<KeyValuePair<Guid, Notify>>();

        public event EventHandler NotificationsChanged;

        public List<KeyValuePair<Guid, Notify>> Notifications
        {
            get { lock (notifications) return new List<KeyValuePair<Guid, Notify>>(notifications); }
        }

        /// <summary>
        /// Shows the text and takes it away after ms milliseconds, raising NotificationsChanged
        /// both times.
        /// </summary>
        public void AddNotification(string text, NotificationStyle style, int ms)
        {
            var key = Guid.NewGuid();
            lock (notifications)
                notifications.Add(new KeyValuePair<Guid, Notify>(key, new Notify { Text = text, Style = style }));
            NotificationsChanged?.Invoke(this, EventArgs.Empty);

            Task.Delay(ms).ContinueWith(_ =>
            {
                lock (notifications)
                    notifications.RemoveAll(n => n.Key == key);
                NotificationsChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
