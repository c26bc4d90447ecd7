/*
 * The application, with no XAML: it creates the model over the app's own settings, token file,
 * browser sign-in and platform, the panel, the tray icon and hotkeys on the hidden message window,
 * the idle monitor, and the handlers for notifications and activations, then starts the model.
 * Theme and accent follow the preferences and Windows.
 */
using Breeze.Shell;
using Breeze.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.ApplicationModel.Activation;

namespace Breeze;

internal sealed class App : Application, IXamlMetadataProvider
{
    private const int TrackTimeId = 1;
    private const int NewTaskId = 2;

    // The controls' own types and styles, which an app without XAML has to hand over itself.
    private readonly XamlControlsXamlMetaDataProvider controls = new();
    private AppModel model = null!;
    private PanelWindow panel = null!;
    private MessageWindow messages = null!;
    private TrayIcon tray = null!;
    private HotKeys hotKeys = null!;
    private IdleMonitor idle = null!;
    private BrowserSignIn signIn = null!;
    private SettingsWindow? settings;

    public IXamlType GetXamlType(Type type) => controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => controls.GetXmlnsDefinitions();

    /// <summary>
    /// The deployment: BREEZE_SERVER, the base address of another one such as the stand-in in
    /// stubs/, or the released service.
    /// </summary>
    private static AppEnvironment ChooseEnvironment() =>
        Environment.GetEnvironmentVariable("BREEZE_SERVER") is { Length: > 0 } server &&
        Uri.TryCreate(server.TrimEnd('/') + "/", UriKind.Absolute, out var at)
            ? new AppEnvironment(new Uri(at, "api/mobile/v1/"), at, at, AppEnvironment.Production.ClientId)
            : AppEnvironment.Production;

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        var environment = ChooseEnvironment();
        var platform = new WindowsPlatform();
        signIn = new BrowserSignIn(environment, platform);
        var preferences = new Preferences(new FileSettings(Path.Combine(Log.Folder, "settings.json")));
        model = new AppModel(environment, preferences,
            new FileTokenStore(Path.Combine(Log.Folder, "tokens.dat"), encrypt: true), signIn, platform);
        Theme.Accent = Theme.Hex(Accents.Hex(preferences.Accent))!.Value;

        panel = new PanelWindow(model);
        messages = new MessageWindow();
        messages.DisplayChanged += panel.OnDisplayChanged;
        tray = new TrayIcon(messages);
        tray.Clicked += panel.Toggle;
        tray.SettingsChosen += ShowSettings;
        tray.QuitChosen += () => _ = QuitAsync();
        hotKeys = new HotKeys(messages);
        ApplyShortcuts();

        idle = new IdleMonitor(dispatcher)
        {
            Threshold = AwayThreshold(preferences.AwayMinutes),
            IsTimerRunning = () => model.Running.Count > 0,
            OnReturn = (since, back) =>
            {
                model.AwayQuestion = new AwayTime(since, back) { Timers = model.Running.Select(e => e.Id).ToList() };
                AskAboutAway(model.AwayQuestion);
            },
        };
        idle.Start();
        preferences.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(Preferences.AwayMinutes)) idle.Threshold = AwayThreshold(preferences.AwayMinutes);
            if (change.PropertyName == nameof(Preferences.Accent))
            {
                Theme.Accent = Theme.Hex(Accents.Hex(preferences.Accent))!.Value;
                panel.Rebuild();
            }
        };

        Notifications.Handle(clicked => dispatcher.TryEnqueue(Log.Guard("notification", () => Answer(clicked))));
        DownloadBuild.Register();
        AppInstance.GetCurrent().Activated += (_, activation) =>
            dispatcher.TryEnqueue(Log.Guard("activation", () => Activate(activation)));

        _ = model.StartAsync();
        _ = Updates.CheckInBackgroundAsync();
        // A start at login stays in the tray.
        if (!Environment.GetCommandLineArgs().Contains(LoginStart.Argument))
            Activate(AppInstance.GetCurrent().GetActivatedEventArgs());
    }

    /// <summary>This copy's start, or one a second copy handed over: a sign-in callback completes the sign-in.</summary>
    private void Activate(AppActivationArguments activation)
    {
        if (activation.Kind == ExtendedActivationKind.Protocol &&
            activation.Data is IProtocolActivatedEventArgs { Uri: { } uri } &&
            uri.ToString().StartsWith(AppEnvironment.RedirectUri, StringComparison.OrdinalIgnoreCase))
            signIn.Complete(uri);
        panel.Show();
    }

    private static TimeSpan? AwayThreshold(int minutes) => minutes > 0 ? TimeSpan.FromMinutes(minutes) : null;

    private static void AskAboutAway(AwayTime away) => AppNotificationManager.Default.Show(new AppNotificationBuilder()
        .AddArgument("action", "open")
        .AddText($"You were away for {away.Length}")
        .AddText($"A timer ran from {Dates.ClockTime(away.Since.LocalDateTime)} to {Dates.ClockTime(away.Back.LocalDateTime)}.")
        .AddButton(new AppNotificationButton("Remove the time away").AddArgument("action", "remove"))
        .AddButton(new AppNotificationButton("Keep it").AddArgument("action", "keep"))
        .BuildNotification());

    private void Answer(AppNotificationActivatedEventArgs clicked)
    {
        var action = clicked.Arguments.TryGetValue("action", out var value) ? value : "open";
        if (action == "remove" && model.AwayQuestion is { } away) _ = model.RemoveAwayTimeAsync(away);
        if (action is "remove" or "keep") model.AwayQuestion = null;
        else panel.Show();
    }

    public Shortcut TrackTimeKeys => Shortcut.Parse(model.Preferences.TrackTimeKeys ?? "") ?? Shortcut.TrackTime;
    public Shortcut NewTaskKeys => Shortcut.Parse(model.Preferences.NewTaskKeys ?? "") ?? Shortcut.NewTask;
    public HotKeys.State TrackTimeState { get; private set; }
    public HotKeys.State NewTaskState { get; private set; }

    /// <summary>Registers both shortcuts again from the preferences.</summary>
    public void ApplyShortcuts()
    {
        TrackTimeState = hotKeys.Set(TrackTimeId, TrackTimeKeys, model.Preferences.TrackTimeShortcut, () => panel.Show(Side.Time));
        NewTaskState = hotKeys.Set(NewTaskId, NewTaskKeys, model.Preferences.NewTaskShortcut, () => panel.Show(Side.Tasks));
    }

    private void ShowSettings()
    {
        settings ??= new SettingsWindow(this, model);
        settings.Activate();
    }

    public void SettingsClosed() => settings = null;

    public void ShowPanelForSignIn() => panel.Show();

    public void TabsChanged() => panel.Root?.Refresh();

    private async Task QuitAsync()
    {
        // What was typed goes out before the app does.
        await model.SaveTypedAsync();
        tray.Dispose();
        messages.Dispose();
        Exit();
    }
}
