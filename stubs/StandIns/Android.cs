// Stand-in for the Android OS (Android.Content and Android.App), for running the app without a
// phone: receivers, intents, broadcasts, alarms and notifications, with only the members the app
// calls. An alarm delivers its intent to its receiver at its time, on the thread that set it; a
// broadcast reaches each receiver whose [IntentFilter] lists its action, as the manifest would
// register it; a posted notification is printed and kept in NotificationManager.Posted.
using System.Reflection;

namespace Android.Content
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string? Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute(string[] actions) : Attribute
    {
        public string[] Actions { get; } = actions;
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context? context, Intent? intent);
    }

    public class Bundle
    {
        internal Dictionary<string, string?> Values { get; } = new();

        public string? GetString(string key) => Values.GetValueOrDefault(key);
    }

    public class Intent
    {
        public const string ActionScreenOn = "android.intent.action.SCREEN_ON";
        public const string ActionScreenOff = "android.intent.action.SCREEN_OFF";
        public const string ActionUserPresent = "android.intent.action.USER_PRESENT";

        public Intent(string action) => Action = action;

        public Intent(Context context, Type receiver) => Component = receiver;

        public string? Action { get; }
        public Type? Component { get; }
        public Bundle? Extras { get; private set; }

        public Intent PutExtra(string name, string? value)
        {
            (Extras ??= new Bundle()).Values[name] = value;
            return this;
        }

        public string? GetStringExtra(string name) => Extras?.GetString(name);
    }

    public class Context
    {
        public const string AlarmService = "alarm";
        public const string NotificationService = "notification";

        readonly Dictionary<string, object> _services = new();

        public object? GetSystemService(string name)
        {
            if (!_services.TryGetValue(name, out var service))
            {
                object? created = name switch
                {
                    AlarmService => new Android.App.AlarmManager(this),
                    NotificationService => new Android.App.NotificationManager(),
                    _ => null
                };
                if (created != null) _services[name] = created;
                return created;
            }
            return service;
        }

        /// <summary>
        /// Delivers the intent to its component, or else to every receiver whose [IntentFilter]
        /// lists its action.
        /// </summary>
        public void SendBroadcast(Intent intent)
        {
            var receivers = intent.Component != null ? [intent.Component] :
                AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                    .Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract
                        && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
            foreach (var type in receivers.ToList())
            {
                ((BroadcastReceiver)Activator.CreateInstance(type)!).OnReceive(this, intent);
            }
        }

        static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
        }
    }
}

namespace Android.App
{
    using Android.Content;

    public static class Application
    {
        /// <summary>
        /// The app's context; the stand-in phone gives each start a new one.
        /// </summary>
        public static Context Context { get; set; } = new();
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 1, Immutable = 2 }

    public enum AlarmType { RtcWakeup }

    public enum NotificationImportance { Default }

    public class PendingIntent
    {
        PendingIntent(Context context, int requestCode, Intent intent)
        {
            Context = context;
            RequestCode = requestCode;
            Intent = intent;
        }

        internal Context Context { get; }
        internal int RequestCode { get; }
        internal Intent Intent { get; }

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new(context, requestCode, intent);

        /// <summary>
        /// Two pending intents are the same when their request code, action and component match;
        /// extras do not count.
        /// </summary>
        internal bool SameAs(PendingIntent other) =>
            RequestCode == other.RequestCode && Intent.Action == other.Intent.Action && Intent.Component == other.Intent.Component;
    }

    public class AlarmManager(Context context)
    {
        readonly List<(PendingIntent Operation, Timer Timer)> _alarms = new();

        /// <summary>
        /// At triggerAtMillis (Unix time) the intent is broadcast on the thread that set the
        /// alarm. A new alarm replaces a pending one that is the same.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            Cancel(operation);
            var thread = SynchronizationContext.Current;
            var due = TimeSpan.FromMilliseconds(Math.Max(0, triggerAtMillis - DateTimeOffset.Now.ToUnixTimeMilliseconds()));
            Timer? timer = null;
            timer = new Timer(_ =>
            {
                lock (_alarms) { if (_alarms.RemoveAll(a => a.Timer == timer) == 0) return; }
                void Fire(object? state) => context.SendBroadcast(operation.Intent);
                if (thread != null) thread.Post(Fire, null); else Fire(null);
            });
            lock (_alarms) _alarms.Add((operation, timer));
            timer.Change(due, Timeout.InfiniteTimeSpan);
        }

        public void Cancel(PendingIntent operation)
        {
            lock (_alarms)
            {
                foreach (var alarm in _alarms.Where(a => a.Operation.SameAs(operation)).ToList())
                {
                    alarm.Timer.Dispose();
                    _alarms.Remove(alarm);
                }
            }
        }

        /// <summary>
        /// How many alarms are waiting.
        /// </summary>
        public int Pending { get { lock (_alarms) return _alarms.Count; } }
    }

    public class NotificationChannel(string id, string name, NotificationImportance importance)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string? Description { get; set; }
    }

    public class Notification
    {
        public string? ChannelId { get; private init; }
        public string? Title { get; private set; }
        public string? Text { get; private set; }

        public class Builder(Context context, string channelId)
        {
            readonly Notification _notification = new() { ChannelId = channelId };

            public Builder SetContentTitle(string? title) { _notification.Title = title; return this; }

            public Builder SetContentText(string? text) { _notification.Text = text; return this; }

            public Notification Build() => _notification;
        }
    }

    public class NotificationManager
    {
        public List<NotificationChannel> Channels { get; } = new();

        /// <summary>
        /// The notifications on show, by id.
        /// </summary>
        public Dictionary<int, Notification> Posted { get; } = new();

        public void CreateNotificationChannel(NotificationChannel channel) => Channels.Add(channel);

        public void Notify(int id, Notification notification)
        {
            if (!Channels.Any(c => c.Id == notification.ChannelId))
            {
                throw new InvalidOperationException($"No notification channel {notification.ChannelId}");
            }
            Posted[id] = notification;
            Console.WriteLine($"[notification] {notification.Title}: {notification.Text}");
        }

        public void Cancel(int id) => Posted.Remove(id);
    }
}
