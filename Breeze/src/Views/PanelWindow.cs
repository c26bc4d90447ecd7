/*
 * The panel that opens from the tray: PanelRoot while signed in, Sign in and Create account while
 * signed out, Cancel while the browser sign-in waits, and the model's problem above it all. While
 * it is shown it moves Model.Now each second and reads the time list again every thirty seconds.
 * Closing or leaving it hides it and sends what was typed; the app lives on in the tray.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Windows.Win32;
using Windows.Win32.Foundation;
using WinRT.Interop;

namespace Breeze.Views;

internal sealed class PanelWindow : Window
{
    readonly AppModel model;
    readonly Grid layout = new();
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = false, Margin = new Thickness(8, 8, 8, 0) };
    readonly Border body = new();
    readonly DispatcherQueueTimer clock;
    int seconds;
    DateTimeOffset hiddenAt;

    public PanelWindow(AppModel model)
    {
        this.model = model;
        Title = "Breeze";
        SystemBackdrop = new DesktopAcrylicBackdrop();
        AppWindow.IsShownInSwitchers = false;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            presenter.IsResizable = false;
            presenter.IsAlwaysOnTop = true;
            presenter.SetBorderAndTitleBar(true, false);
        }

        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(problem);
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        Content = layout;

        // Brushes are read for the theme shown, so a change of theme builds the content again.
        layout.ActualThemeChanged += (_, _) => Rebuild();
        model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(AppModel.Auth) or nameof(AppModel.Problem))
                DispatcherQueue.TryEnqueue(Log.Guard("panel", Draw));
        };

        clock = DispatcherQueue.CreateTimer();
        clock.Interval = TimeSpan.FromSeconds(1);
        clock.Tick += (_, _) => Log.Guard("clock", () =>
        {
            model.Now = DateTimeOffset.Now;
            if (++seconds % 30 == 0) _ = model.RefreshTimeAsync();
        })();

        Activated += (_, args) =>
        {
            if (args.WindowActivationState == WindowActivationState.Deactivated) Hide();
        };
        AppWindow.Closing += (_, args) =>
        {
            args.Cancel = true;
            Hide();
        };
        Rebuild();
    }

    public PanelRoot? Root => body.Child as PanelRoot;

    /// <summary>Brings the panel up beside the tray, on a side if one is given, with the cursor in its main field.</summary>
    public void Show(Side? side = null)
    {
        Place();
        AppWindow.Show();
        Activate();
        model.Now = DateTimeOffset.Now;
        clock.Start();
        _ = model.RefreshTimeAsync();
        if (Root is not { } root) return;
        if (side is { } chosen) root.Show(chosen);
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Log.Guard("focus", () =>
            root.Shown?.MainField?.Focus(FocusState.Programmatic)));
    }

    public void Hide()
    {
        hiddenAt = DateTimeOffset.Now;
        clock.Stop();
        AppWindow.Hide();
        _ = model.SaveTypedAsync();
    }

    /// <summary>While shown, takes its place beside the tray again after the display, its scale or the work area changed.</summary>
    public void OnDisplayChanged()
    {
        if (AppWindow.IsVisible) Place();
    }

    public void Toggle()
    {
        if (AppWindow.IsVisible) Hide();
        // A click on the tray icon first takes the focus from the panel, which hides it: that click closes it.
        else if (DateTimeOffset.Now - hiddenAt > TimeSpan.FromMilliseconds(300)) Show();
    }

    /// <summary>Builds the content again, for a new theme or accent.</summary>
    public void Rebuild()
    {
        Theme.Dark = layout.ActualTheme == ElementTheme.Dark;
        Theme.ApplyAccent();
        body.Child = null;
        Draw();
    }

    void Draw()
    {
        problem.Message = model.Problem ?? "";
        problem.IsOpen = model.Problem != null;
        if (model.Auth == AuthState.SignedIn)
        {
            if (Root == null) body.Child = new PanelRoot(model);
            return;
        }
        body.Child = model.Auth switch
        {
            AuthState.Checking => new ProgressRing { IsActive = true, Width = 24, Height = 24 },
            AuthState.SigningIn => Ui.Column(12,
                Ui.EmptyState("\uE8D7", "Finish signing in in your browser"),
                Centered(Ui.Standard("Cancel", model.CancelSignIn))),
            _ => Ui.Column(12,
                Ui.EmptyState("\uE77B", "Sign in to Breeze", "Track time, add tasks and keep up with your inbox."),
                Centered(Ui.Accent("Sign in", null, () => model.SignInAsync(false))),
                Centered(Ui.Standard("Create account", () => model.SignInAsync(true)))),
        };
        if (body.Child is FrameworkElement shown) shown.VerticalAlignment = VerticalAlignment.Center;
    }

    static Button Centered(Button button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.MinWidth = 200;
        return button;
    }

    /// <summary>In the corner of the work area, above the tray.</summary>
    void Place()
    {
        var area = DisplayArea.Primary.WorkArea;
        var dpi = PInvoke.GetDpiForWindow(new HWND(WindowNative.GetWindowHandle(this)));
        var scale = dpi == 0 ? 1 : dpi / 96.0;
        var margin = (int)(12 * scale);
        var width = Math.Min((int)(380 * scale), area.Width - 2 * margin);
        var height = Math.Min((int)(620 * scale), area.Height - 2 * margin);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            area.X + area.Width - width - margin, area.Y + area.Height - height - margin, width, height));
    }
}
