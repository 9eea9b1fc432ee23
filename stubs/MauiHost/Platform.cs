// Stand-in for the MAUI platform (the phone or PC that would host TixView); not a renderer.
// It gives MAUI what a platform gives it on plain net10.0: a UI thread with its dispatcher,
// Essentials (Preferences in a JSON file, the app's folders, a WinUI desktop DeviceInfo) and
// empty handlers, so that the app's own pages, Shell navigation and alerts run unchanged.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace MauiHost;

/// <summary>The UI thread: one loop that runs every dispatched action and every await's continuation.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _pending;

    /// <summary>When the loop last started or finished an action.</summary>
    public long LastWork { get; private set; } = Environment.TickCount64;
    public bool Busy => _pending > 0;

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            LastWork = Environment.TickCount64;
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine(e); }
            LastWork = Environment.TickCount64;
            Interlocked.Decrement(ref _pending);
        }
    }

    /// <summary>Runs f on the UI thread and waits for its result.</summary>
    public T Run<T>(Func<T> f)
    {
        if (!IsDispatchRequired)
            return f();
        var done = new TaskCompletionSource<T>();
        Dispatch(() =>
        {
            try { done.SetResult(f()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Run(Action action) => Run(() => { action(); return 0; });

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Run(() => d(state));

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref _pending);
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    public IDispatcher? GetForCurrentThread() => this;

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start() => _timer ??= new Timer(_ => ui.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>Preferences kept in one JSON file.</summary>
public sealed class FilePreferences(string file) : IPreferences
{
    private readonly Dictionary<string, string> _values = File.Exists(file)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
        : new();

    private static string Key(string key, string? sharedName) => sharedName == null ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string? sharedName) => _values.ContainsKey(Key(key, sharedName));

    public void Remove(string key, string? sharedName) => Save(() => _values.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName) => Save(() =>
    {
        foreach (var key in _values.Keys.Where(k => sharedName == null || k.StartsWith(sharedName + "/")).ToList())
            _values.Remove(key);
    });

    public void Set<T>(string key, T value, string? sharedName) => Save(() =>
    {
        if (value is null)
            _values.Remove(Key(key, sharedName));
        else
            _values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
    });

    public T Get<T>(string key, T defaultValue, string? sharedName)
    {
        lock (_values)
        {
            return _values.TryGetValue(Key(key, sharedName), out var value)
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
        }
    }

    private void Save(Action change)
    {
        lock (_values)
        {
            change();
            File.WriteAllText(file, JsonSerializer.Serialize(_values));
        }
    }
}

/// <summary>The app's data and cache folders.</summary>
public sealed record FolderFileSystem(string AppDataDirectory, string CacheDirectory) : IFileSystem
{
    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>A Windows desktop, as WinUI would report it.</summary>
public sealed class DesktopDeviceInfo : IDeviceInfo
{
    public string Model => "MauiHost";
    public string Manufacturer => "TixView";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>The handler a platform puts on the Window: it only carries the MauiContext.</summary>
public sealed class HostElementHandler : ElementHandler<IElement, object>
{
    public HostElementHandler(IMauiContext context) : base(new PropertyMapper<IElement>()) => SetMauiContext(context);

    protected override object CreatePlatformElement() => new();
}

/// <summary>The handler the Shell and each shown page get, with the window's MauiContext, so that they can raise alerts.</summary>
public sealed class HostViewHandler : ViewHandler<IView, object>
{
    public HostViewHandler(IMauiContext context) : base(new PropertyMapper<IView>()) => SetMauiContext(context);

    protected override object CreatePlatformView() => new();
}

/// <summary>The app's services, plus the platform's alert dialog that MAUI asks for by key.</summary>
public sealed class HostServices(IServiceProvider app, Func<Page, AlertArguments, Task<bool>> alert)
    : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey)
        => serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert"
            ? alert
            : (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}.");
}
