// Stand-in for the MAUI platform: starts TixView as a platform does and shows its screen as
// text, each control numbered, so that a person (Program.cs) or a test can drive it.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using TixView;

namespace MauiHost;

public sealed class Host
{
    public static readonly UiThread Ui = new();

    private readonly TextWriter _output;
    private readonly List<object> _controls = new();
    private Page? _shown;
    private bool _loading;
    private AlertArguments? _pendingAlert;
    private TaskCompletionSource<bool>? _pendingAnswer;

    public Window Window { get; private set; } = null!;
    public Shell Shell => (Shell)Window.Page!;
    /// <summary>Every alert shown, as "Title: Message".</summary>
    public List<string> Alerts { get; } = new();
    public bool AlertPending => _pendingAnswer != null;

    private Host(TextWriter output) => _output = output;

    /// <summary>Starts the app with its data (preferences, data and cache folders) under dataDir; Screen() then shows it.</summary>
    public static Host Start(string dataDir, TextWriter output)
    {
        var host = new Host(output);
        Ui.Run(() => host.Launch(dataDir));
        host.Settle();
        return host;
    }

    /// <summary>What the platform gives before the app starts: the dispatcher and Essentials, with their data under dataDir.</summary>
    public static void UsePlatform(string dataDir)
    {
        DispatcherProvider.SetCurrent(Ui);
        var appData = Directory.CreateDirectory(Path.Combine(dataDir, "data")).FullName;
        var cache = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
        SetEssential(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        SetEssential(typeof(FileSystem), "SetCurrent", new FolderFileSystem(appData, cache));
        SetEssential(typeof(DeviceInfo), "SetCurrent", new DesktopDeviceInfo());
    }

    private void Launch(string dataDir)
    {
        UsePlatform(dataDir);
        var mauiApp = MauiProgram.CreateMauiApp();
        var context = new MauiContext(new HostServices(mauiApp.Services, ShowAlert));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        Window = (Window)app.CreateWindow(new ActivationState(context));
        Window.Handler = new HostElementHandler(context);
        var alertManager = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window)!;
        alertManager.GetType().GetMethod("Subscribe")!.Invoke(alertManager, null);

        Shell.Handler = new HostViewHandler(context);
        Shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Shell.CurrentState))
                Ui.Dispatch(ShowCurrentPage);
        };
        ShowCurrentPage();
    }

    // Essentials' setters are internal: a platform's own build reaches them, this stand-in by reflection.
    private static void SetEssential(Type type, string setter, object implementation)
        => type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    // Shell builds the page from its ContentTemplate; the platform shows it and tells it so.
    private void ShowCurrentPage()
    {
        var content = Shell.CurrentItem?.CurrentItem?.CurrentItem;
        var page = content == null ? null : ((IShellContentController)content).GetOrCreateContent();
        if (page == _shown)
            return;
        _shown?.SendDisappearing();
        _shown = page;
        if (page == null)
            return;
        page.Handler ??= new HostViewHandler(Window.Handler!.MauiContext!);
        page.SendAppearing();
    }

    private Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        Alerts.Add($"{alert.Title}: {alert.Message}");
        var buttons = string.Join(" / ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null));
        _output.WriteLine($"[ALERTA] {alert.Title}: {alert.Message} [{buttons}]");
        if (alert.Accept == null || alert.Cancel == null)
            return Task.FromResult(alert.Accept != null);
        _output.WriteLine("(responde con el texto de un botón)");
        _pendingAlert = alert;
        _pendingAnswer = new TaskCompletionSource<bool>();
        return _pendingAnswer.Task;
    }

    /// <summary>Answers a two-button alert with the text of one of its buttons; returns the new screen.</summary>
    public string Answer(string button)
    {
        var answer = _pendingAnswer!;
        var accepted = button == _pendingAlert!.Accept;
        _pendingAnswer = null;
        Ui.Run(() => answer.SetResult(accepted));
        return Settle();
    }

    /// <summary>Waits until the UI thread has had nothing to do for a while and no activity indicator runs on the screen; returns that screen.</summary>
    public string Settle(int quietMs = 600)
    {
        var end = Environment.TickCount64 + 30_000;
        string screen;
        do
        {
            do Thread.Sleep(50);
            while (Ui.Busy || Environment.TickCount64 - Ui.LastWork < quietMs);
            screen = Screen();
        }
        while (_loading && Environment.TickCount64 < end);
        return screen;
    }

    /// <summary>Runs a line: tap N, type N TEXT, pick N ITEM, toggle N or date N YYYY-MM-DD; returns the new screen.</summary>
    public string Do(string line)
    {
        var words = line.Split(' ', 3);
        var control = _controls[int.Parse(words[1]) - 1];
        var value = words.Length > 2 ? words[2] : string.Empty;
        Ui.Run(() =>
        {
            switch (words[0], control)
            {
                case ("tap", Button button): ((IButtonController)button).SendClicked(); break;
                case ("tap", Element entry): ((IShellController)Shell).OnFlyoutItemSelected(entry); break;
                case ("type", InputView input): input.Text = value; break;
                case ("pick", Picker picker): picker.SelectedIndex = picker.Items.IndexOf(value); break;
                case ("toggle", Switch toggle): toggle.IsToggled = !toggle.IsToggled; break;
                case ("date", DatePicker picker): picker.Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException($"'{words[0]}' no se aplica a {control.GetType().Name}");
            }
        });
        return Settle();
    }

    /// <summary>The number of the first control on the last screen whose text holds the given text.</summary>
    public int Find(string text)
        => _controls.FindIndex(c => Describe(c).Contains(text)) + 1 is var n && n > 0
            ? n
            : throw new ArgumentException($"No hay ningún control con «{text}»");

    /// <summary>The flyout's entries, then the shown page's visible texts and controls.</summary>
    public string Screen() => Ui.Run(() =>
    {
        _controls.Clear();
        _loading = false;
        var screen = new StringBuilder("== Menú ==\n");
        var shell = (IShellController)Shell;
        foreach (var entry in shell.GenerateFlyoutGrouping().SelectMany(group => group))
            Add(screen, entry);
        Walk(screen, shell.FlyoutFooter);
        var section = Shell.CurrentItem;
        screen.Append($"== {new[] { section?.Title, section?.CurrentItem?.CurrentItem?.Title }.FirstOrDefault(t => !string.IsNullOrEmpty(t))} ==\n");
        Walk(screen, (_shown as ContentPage)?.Content);
        return screen.ToString();
    });

    private void Add(StringBuilder screen, object control)
    {
        _controls.Add(control);
        screen.Append($"[{_controls.Count}] {Describe(control)}\n");
    }

    private static string Describe(object control) => control switch
    {
        BaseShellItem item => item.Title,
        MenuItem item => item.Text,
        Button button => $"botón{(button.IsEnabled ? "" : " (desactivado)")}: {button.Text}",
        Entry entry => $"texto ({entry.Placeholder}): {(entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? "****" : entry.Text)}",
        Picker picker => $"lista: {picker.SelectedItem} ({string.Join(" | ", picker.Items)})",
        Switch toggle => $"interruptor: {(toggle.IsToggled ? "sí" : "no")}",
        DatePicker picker => $"fecha: {picker.Date:yyyy-MM-dd}",
        _ => control.GetType().Name
    };

    private void Walk(StringBuilder screen, object? node)
    {
        if (node is VisualElement { IsVisible: false })
            return;
        switch (node)
        {
            case Label label when !string.IsNullOrWhiteSpace(label.Text):
                screen.Append(label.Text).Append('\n');
                break;
            case Button or Entry or Picker or Switch or DatePicker:
                Add(screen, node);
                break;
            case ActivityIndicator indicator:
                _loading |= indicator.IsRunning;
                break;
            case WebView web:
                screen.Append($"[visor] {Show(web.Source)}\n");
                break;
            case ItemsView list:
                // A platform realizes each item from the list's template, bound to the item.
                foreach (var item in list.ItemsSource ?? Array.Empty<object>())
                {
                    var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
                    var view = (View)template.CreateContent();
                    view.BindingContext = item;
                    Walk(screen, view);
                }
                break;
            case Layout layout:
                foreach (var child in layout.Children)
                    Walk(screen, child);
                break;
            case ContentView view: Walk(screen, view.Content); break;
            case ScrollView scroll: Walk(screen, scroll.Content); break;
            case ContentPresenter presenter: Walk(screen, presenter.Content); break;
            case Border border: Walk(screen, border.Content); break;
        }
    }

    private static string Show(WebViewSource? source) => source switch
    {
        UrlWebViewSource url => url.Url,
        HtmlWebViewSource html => Regex.Replace(Regex.Replace(html.Html ?? "", "<[^>]*>", " "), @"\s+", " ").Trim(),
        _ => string.Empty
    };
}
