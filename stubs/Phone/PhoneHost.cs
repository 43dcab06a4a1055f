// Stand-in for the phone that runs the app: it starts MauiProgram's app with no platform, on one
// UI thread, gives Essentials its OS services (preferences kept in a file in the phone's data
// folder, app info, device info, connectivity, launcher, file system, the phone's position, refused
// without the location permission), plays the OS's location permission and iOS's tracking prompt
// as alerts, gives each element a no-op handler so alerts and action sheets reach the phone (a view
// changed off the UI thread throws, as on a phone), makes Shell tab pages when they show, and keeps
// the alerts waiting for an answer.
using System.Collections.Concurrent;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace StandIn;

/// <summary>
/// An alert or action sheet on show; Answer completes it with one of its buttons.
/// </summary>
public sealed class Dialog(string text, string?[] buttons)
{
    public string Text { get; } = text;
    public string[] Buttons { get; } = buttons.OfType<string>().ToArray();
    internal TaskCompletionSource<string?> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public override string ToString() => $"{Text} [{string.Join("/", Buttons)}]";

    /// <summary>
    /// The button a typed answer names (case ignored), or null.
    /// </summary>
    public string? ButtonFor(string answer) => Buttons.FirstOrDefault(b => b.Equals(answer, StringComparison.OrdinalIgnoreCase));
}

public sealed class PhoneHost(string dataDir, DevicePlatform platform)
{
    public UiLoop Loop { get; } = new();
    public string DataDir { get; } = Directory.CreateDirectory(dataDir).FullName;
    public DevicePlatform Platform { get; } = platform;
    public FilePreferences Preferences { get; } = new(Path.Combine(dataDir, "preferences.json"));
    public List<Uri> Launched { get; } = new();
    public List<Dialog> Shown { get; } = new();
    public List<Dialog> Pending { get; } = new();
    public Android.Content.Context AndroidContext { get; } = new();
    public Location Position { get; set; } = new(-34.9285, 138.6007);
    public PermissionStatus LocationPermission { get; private set; } = PermissionStatus.Unknown;
    public Application App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public Shell Shell => (Shell)Window.Page!;

    /// <summary>
    /// Runs script on one UI thread (the calling thread) once the app has started.
    /// </summary>
    public void Run(Func<MauiApp> createMauiApp, Func<Task> script) => Loop.Run(async () => { Start(createMauiApp); await script(); });

    void Start(Func<MauiApp> createMauiApp)
    {
        WeakReferenceMessenger.Default.Reset();          // a new process: no recipients from an earlier start
        Android.App.Application.Context = AndroidContext;
        AppTrackingTransparency.ATTrackingManager.TrackingAuthorizationStatus = default;
        AppTrackingTransparency.ATTrackingManager.AskUser = async () => AppTrackingTransparency.ATTrackingManager.UserAnswer =
            await Show("Allow whereDaBus to track your activity across other companies' apps and websites?", "Ask App Not to Track", "Allow") == "Allow"
                ? AppTrackingTransparency.ATTrackingManagerAuthorizationStatus.Authorized : AppTrackingTransparency.ATTrackingManagerAuthorizationStatus.Denied;
        LocationPrompt.Install(this);
        InstallEssentials();
        DependencyService.Register<IFontNamedSizeService, FontSizes>();
        DispatcherProvider.SetCurrent(Loop);
        var mauiApp = createMauiApp();
        var keyed = new Dictionary<string, object>
        {
            ["Microsoft.Maui.Controls.DisplayAlert"] = (Func<Page, AlertArguments, Task<bool>>)(async (p, a) =>
                await Show($"ALERT '{a.Title}': {a.Message}", a.Accept, a.Cancel) is string s && s == a.Accept),
            ["Microsoft.Maui.Controls.DisplayActionSheet"] = (Func<Page, ActionSheetArguments, Task<string>>)(async (p, a) =>
                (await Show($"SHEET '{a.Title}'", [.. a.Buttons, a.Destruction, a.Cancel]))!),
        };
        var context = new MauiContext(new HostServices(mauiApp.Services, keyed));
        App = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        Application.Current = App;
        App.Handler = new NullHandler(context, Loop);
        App.DescendantAdded += (_, e) => { if (e.Element is Microsoft.Maui.Controls.Window or VisualElement && e.Element.Handler is null) e.Element.Handler = new NullHandler(context, Loop); };
        Window = (Window)((IApplication)App).CreateWindow(new ActivationState(context));
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        Shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentState)) ShowCurrentPage(); };
        ShowCurrentPage();
    }

    Task<string?> Show(string text, params string?[] buttons)
    {
        var dialog = new Dialog(text, buttons);
        Shown.Add(dialog);
        Pending.Add(dialog);
        return dialog.Result.Task;
    }

    /// <summary>
    /// The OS's location prompt; its answer stands for the rest of this run.
    /// </summary>
    internal async Task<PermissionStatus> AskLocation() => LocationPermission =
        await Show("Allow whereDaBus to use this phone's location?", "Allow", "Don't allow") == "Allow" ? PermissionStatus.Granted : PermissionStatus.Denied;

    /// <summary>
    /// Answers the first alert on show with one of its buttons.
    /// </summary>
    public void Answer(string button)
    {
        var dialog = Pending.FirstOrDefault() ?? throw new InvalidOperationException("no alert on show");
        var choice = dialog.ButtonFor(button) ?? throw new ArgumentException($"'{button}' is not a button of {dialog}");
        Pending.Remove(dialog);
        dialog.Result.SetResult(choice);
    }

    /// <summary>
    /// The app coming back to the front.
    /// </summary>
    public void Resume() => ((IWindow)Window).Resumed();

    /// <summary>
    /// What the platform Shell renderers do: make the visible tab's page from its template.
    /// </summary>
    void ShowCurrentPage()
    {
        if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController c && c.Page is null) c.GetOrCreateContent();
    }

    /// <summary>
    /// Lets the UI thread run until condition holds.
    /// </summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 10000)
    {
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(10))
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("the phone never showed what was awaited");
    }

    void InstallEssentials()
    {
        Set(typeof(Microsoft.Maui.Storage.Preferences), Preferences);
        Set(typeof(AppInfo), Fake.Of<IAppInfo>(("VersionString", "3.0"), ("BuildString", "30"), ("PackageName", "com.wheredabus.app"), ("Name", "whereDaBus"),
            ("Version", new Version(3, 0)), ("RequestedTheme", AppTheme.Light), ("RequestedLayoutDirection", LayoutDirection.LeftToRight)));
        Set(typeof(VersionTracking), null);
        Set(typeof(DeviceInfo), Fake.Of<IDeviceInfo>(("Platform", Platform), ("Idiom", DeviceIdiom.Phone), ("DeviceType", DeviceType.Virtual),
            ("Model", "StandIn"), ("Manufacturer", "StandIn"), ("VersionString", "14"), ("Version", new Version(14, 0))));
        Set(typeof(Connectivity), Fake.Of<IConnectivity>(("NetworkAccess", NetworkAccess.Internet), ("ConnectionProfiles", new[] { ConnectionProfile.WiFi })));
        Set(typeof(Launcher), Fake.Of<ILauncher>(("OpenAsync", (Func<object?[], object?>)(a =>
        {
            var uri = (Uri)a[0]!;
            Launched.Add(uri);
            Console.WriteLine($"[launcher] opens {uri}");
            return Task.FromResult(true);
        }))));
        Set(typeof(FileSystem), Fake.Of<IFileSystem>(("AppDataDirectory", DataDir), ("CacheDirectory", DataDir)));
        Set(typeof(Geolocation), Fake.Of<IGeolocation>(("GetLocationAsync", (Func<object?[], object?>)(_ => LocationPermission == PermissionStatus.Granted
            ? Task.FromResult<Location?>(Position) : throw new PermissionException("LocationWhenInUse permission was not granted: Denied")))));
    }

    // Essentials' static facades keep their implementation in a private static field, set by internal SetDefault/SetCurrent.
    static void Set(Type api, object? impl) =>
        (api.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static) ?? api.GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!).Invoke(null, [impl]);
}

/// <summary>
/// The location permission as the OS gives it: Essentials' Permissions always throw on plain
/// net10.0, so their check and request for LocationWhenInUse are patched to answer from the phone.
/// </summary>
static class LocationPrompt
{
    static PhoneHost? _phone;

    public static void Install(PhoneHost phone)
    {
        if (_phone is null)
        {
            var harmony = new Harmony("StandIn.Phone");
            var permission = typeof(Permissions.BasePlatformPermission);
            harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), prefix: new HarmonyMethod(typeof(LocationPrompt), nameof(Check)));
            harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)), prefix: new HarmonyMethod(typeof(LocationPrompt), nameof(Request)));
        }
        _phone = phone;
    }

    static bool Check(Permissions.BasePlatformPermission __instance, ref Task<PermissionStatus> __result)
    {
        if (__instance is not Permissions.LocationWhenInUse) return true;
        __result = Task.FromResult(_phone!.LocationPermission);
        return false;
    }

    static bool Request(Permissions.BasePlatformPermission __instance, ref Task<PermissionStatus> __result)
    {
        if (__instance is not Permissions.LocationWhenInUse) return true;
        __result = _phone!.AskLocation();
        return false;
    }
}

/// <summary>
/// The phone's text sizes for NamedSize, in device-independent units.
/// </summary>
public sealed class FontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro or NamedSize.Caption => 12,
        NamedSize.Medium or NamedSize.Subtitle => 16,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        NamedSize.Header => 14,
        _ => 14
    };
}

/// <summary>
/// The UI thread: SynchronizationContext + IDispatcher + IDispatcherProvider. An exception that
/// escapes an app handler is printed and the loop goes on.
/// </summary>
public sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    Thread? _thread;
    public List<Exception> Errors { get; } = new();
    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));
    public override SynchronizationContext CreateCopy() => this;

    public void Run(Func<Task> body)
    {
        var previous = Current;
        SetSynchronizationContext(this);
        _thread = Thread.CurrentThread;
        try
        {
            var task = body();
            task.ContinueWith(_ => _queue.Add(() => { }), TaskScheduler.Default);
            while (!task.IsCompleted)
            {
                var work = _queue.Take();
                try { work(); }
                catch (Exception e) { Errors.Add(e); Console.WriteLine($"[phone] the app threw: {e.GetType().Name}: {e.Message}"); }
            }
            task.GetAwaiter().GetResult();
        }
        finally { SetSynchronizationContext(previous); }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    public IDispatcher? GetForCurrentThread() => this;

    sealed class LoopTimer(UiLoop loop) : IDispatcherTimer
    {
        Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;
        public void Start() => _timer ??= new Timer(_ => loop.Dispatch(() => { if (!IsRepeating) Stop(); Tick?.Invoke(this, EventArgs.Empty); }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}

/// <summary>
/// No-op handler: gives elements a MauiContext and makes VisualElement.IsPlatformEnabled true. As
/// on a phone, a view changed off the UI thread throws.
/// </summary>
public sealed class NullHandler(IMauiContext context, UiLoop loop) : IViewHandler
{
    public object? PlatformView { get; } = new();
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public IMauiContext? MauiContext { get; private set; } = context;
    public bool HasContainer { get; set; }
    public object? ContainerView => null;
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) { VirtualView = view; if (view.Handler != this) view.Handler = this; }
    public void UpdateValue(string property)
    {
        if (loop.IsDispatchRequired) throw new InvalidOperationException($"{VirtualView?.GetType().Name}.{property} was changed off the UI thread");
    }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double w, double h) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>
/// MauiApp.Services plus the phone's alert and action-sheet services.
/// </summary>
sealed class HostServices(IServiceProvider inner, Dictionary<string, object> keyed) : IKeyedServiceProvider
{
    public object? GetService(Type t) => inner.GetService(t);
    public object? GetKeyedService(Type t, object? key) =>
        key is string k && keyed.TryGetValue(k, out var v) && t.IsInstanceOfType(v) ? v : ((IKeyedServiceProvider)inner).GetKeyedService(t, key);
    public object GetRequiredKeyedService(Type t, object? key) => GetKeyedService(t, key) ?? throw new InvalidOperationException($"No keyed service {t} '{key}'");
}

/// <summary>
/// Preferences kept as JSON in one file, so a second start sees the first one's settings.
/// </summary>
public sealed class FilePreferences(string path) : IPreferences
{
    readonly Dictionary<string, string> _data = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))! : new();
    static string K(string key, string? shared) => $"{shared}|{key}";
    void Save() => File.WriteAllText(path, JsonConvert.SerializeObject(_data, Formatting.Indented));
    public bool ContainsKey(string key, string? sharedName = null) => _data.ContainsKey(K(key, sharedName));
    public void Remove(string key, string? sharedName = null) { _data.Remove(K(key, sharedName)); Save(); }
    public void Clear(string? sharedName = null) { foreach (var k in _data.Keys.Where(k => k.StartsWith($"{sharedName}|")).ToList()) _data.Remove(k); Save(); }
    public void Set<T>(string key, T value, string? sharedName = null) { _data[K(key, sharedName)] = JsonConvert.SerializeObject(value); Save(); }
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _data.TryGetValue(K(key, sharedName), out var v) ? JsonConvert.DeserializeObject<T>(v)! : defaultValue;
}

/// <summary>
/// Interface stand-in: members answer from a name->value table (a Func&lt;object?[], object?&gt; value is called); void members do nothing.
/// </summary>
public class Fake : DispatchProxy
{
    Dictionary<string, object?> _members = new();
    public static T Of<T>(params (string Name, object? Value)[] members) where T : class
    {
        var proxy = Create<T, Fake>();
        ((Fake)(object)proxy)._members = members.ToDictionary(m => m.Name, m => m.Value);
        return proxy;
    }
    protected override object? Invoke(MethodInfo? m, object?[]? args)
    {
        var name = m!.Name.StartsWith("get_") ? m.Name[4..] : m.Name;
        if (_members.TryGetValue(name, out var v)) return v is Func<object?[], object?> f ? f(args ?? []) : v;
        return m.ReturnType == typeof(void) ? null : throw new NotImplementedException($"stand-in {m.DeclaringType!.Name}.{name}");
    }
}
