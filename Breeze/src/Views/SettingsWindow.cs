/*
 * Builds the settings page entirely in code and keeps it in step with the shared model and app.
 * The constructor places the window, wires model and close events, then calls Draw, which throws
 * away every control and rebuilds each section from current state. Each section's handlers write a
 * preference, tell the app where it has to reapply something, and redraw. Three flags shared by
 * all handlers gate that flow: updating makes handlers ignore changes set from code, closed stops
 * late redraws, and deleting keeps the account buttons disabled while a deletion is awaited.
 */
using Breeze.Core;
using Breeze.Shell;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.Win32;
using Windows.Win32.Foundation;
using WinRT.Interop;

namespace Breeze.Views;

/// <summary>The Settings window. It edits the same settings the rest of the app uses.
///
/// Settings is a proper window, so it behaves like every other window on Windows
/// (taskbar, alt+tab, a close button).</summary>
internal sealed class SettingsWindow : Window
{
    private readonly App app;
    private readonly AppModel model;
    /// <summary>
    /// The one panel Draw clears and refills; the scroll viewer holds it for the window's whole
    /// life.
    /// </summary>
    private readonly StackPanel page = new() { Spacing = 18, Padding = new Thickness(24, 20, 24, 24) };
    /// <summary>
    /// Set between confirming deletion and the model's answer; Account reads it to disable both
    /// account buttons meanwhile.
    /// </summary>
    private bool deleting;
    /// <summary>True while the controls are being refreshed, so that setting one from code
    /// is not taken for a change the user made.</summary>
    private bool updating;
    /// <summary>True once the window has closed. Model changes can still arrive after that, and
    /// they must not draw into a window that is gone.</summary>
    private bool closed;

    public SettingsWindow(App app, AppModel model)
    {
        this.app = app;
        this.model = model;
        Title = "Breeze Settings";
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));

        // Maximising and minimising are a tool's habits, not this one's.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }

        PlaceInMiddle();

        // With horizontal scrolling off, rows are laid out to the window's width instead of
        // growing sideways.
        var scroll = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Content = scroll;

        // Colours follow the Windows theme: the window is drawn again whenever the theme changes.
        scroll.ActualThemeChanged += (_, _) => Draw();

        // The model changes from outside: the account appears once signed in.
        PropertyChangedEventHandler changed = (_, args) =>
        {
            // Only these two properties trigger a redraw from here; other model changes leave the
            // page as it is.
            if (args.PropertyName is nameof(AppModel.Auth) or nameof(AppModel.Me))
            {
                // Queued rather than called, so the redraw runs on this window's dispatcher after
                // the model's handler returns, whichever thread raised the change.
                DispatcherQueue.TryEnqueue(Log.Guard("settings", Draw));
            }
        };
        model.PropertyChanged += changed;
        Closed += (_, _) =>
        {
            // Set before anything else, so a redraw already queued finds the window closed and
            // returns.
            closed = true;
            model.PropertyChanged -= changed;
            app.SettingsClosed();
        };

        Draw();
    }

    /// <summary>Centres the window in the working area of the cursor's screen, sized for the
    /// screen's scale and kept inside that working area.</summary>
    private void PlaceInMiddle()
    {
        // The cursor's screen, rather than AppWindow.Display: the window is not on any screen
        // until after it has been placed, so it cannot say which one it belongs to.
        PInvoke.GetCursorPos(out var point);
        // A cursor point that lies on no display falls back to the primary display's working area.
        var area = DisplayArea.GetFromPoint(new Windows.Graphics.PointInt32(point.X, point.Y), DisplayAreaFallback.Primary).WorkArea;

        // Moved near the top corner first, so that it is the screen the size is chosen for.
        AppWindow.Move(new Windows.Graphics.PointInt32(area.X + 24, area.Y + 24));

        // Example at 150% on a 1920×1040 working area: margin 36, width min(690, 1848) = 690,
        // height min(1080, 968) = 968.
        double scale = Scale();
        int margin = (int)(24 * scale);
        int width = Math.Min((int)(460 * scale), area.Width - 2 * margin);
        int height = Math.Min((int)(720 * scale), area.Height - 2 * margin);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

        // Centred on the size the window actually has.
        var size = AppWindow.Size;
        // Uses the size read back after Resize; with the example above, x is area.X + (1920 − 690)
        // / 2 = area.X + 615.
        AppWindow.Move(new Windows.Graphics.PointInt32(
            area.X + (area.Width - size.Width) / 2,
            area.Y + (area.Height - size.Height) / 2));
    }

    /// <summary>This screen's scale, as a multiplier (1.5 at 150%).</summary>
    private double Scale()
    {
        var window = new HWND(WindowNative.GetWindowHandle(this));
        uint dpi = PInvoke.GetDpiForWindow(window);
        // 96 DPI is 100%, so 144 gives 1.5; a zero DPI is treated as 1.
        return dpi == 0 ? 1 : dpi / 96.0;
    }

    public void Draw()
    {
        // Queued redraws and late async work can call this after closing; there is then nothing
        // left to draw into.
        if (closed)
        {
            return;
        }

        // Held for the whole rebuild so the initial IsOn and selection values set below are not
        // taken for user changes.
        updating = true;
        bool dark = Theme.Dark;
        if (Content is FrameworkElement content)
        {
            // Theme is switched to this window's own theme while the controls read its brushes,
            // and put back in finally so the value outside Draw stays as it was.
            Theme.Dark = content.ActualTheme == ElementTheme.Dark;
        }

        try
        {
            // Set before any section is built, so the controls built below read the chosen accent.
            Theme.Accent = Theme.Hex(Accents.Hex(model.Preferences.Accent)).Value;
            // Clearing drops the old controls along with the handlers attached to them; every
            // section is built afresh below.
            page.Children.Clear();
            page.Children.Add(Account());
            page.Children.Add(Section("Startup", OpenAtLogin()));
            page.Children.Add(Section("Colour", Colours()));
            page.Children.Add(Section("Tabs", Tabs()));
            page.Children.Add(Section("Shortcuts", Shortcuts()));
            page.Children.Add(Section("Away from the PC", Away()));

            // The version, to know which build it was when something goes wrong.
            page.Children.Add(Ui.Text($"Breeze {AppEnvironment.Version} ({AppEnvironment.Build})", 12, null, Theme.Secondary, wrap: false));
        }
        finally
        {
            Theme.Dark = dark;
            updating = false;
        }
    }

    private static StackPanel Section(string title, UIElement content)
    {
        var body = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = Theme.Band,
            BorderBrush = Theme.BandEdge,
            BorderThickness = new Thickness(1),
            Child = content,
        };

        // Title above a bordered band holding the section's content.
        return Ui.Column(8, Ui.Text(title, 14, FontWeights.SemiBold, wrap: false), body);
    }

    private UIElement Account()
    {
        var body = new StackPanel { Spacing = 10 };
        // Name and email appear only once Me has loaded; the buttons show as soon as the state is
        // signed in.
        if (model.Auth == AuthState.SignedIn)
        {
            if (model.Me is { } me)
            {
                body.Children.Add(Ui.Column(2, Ui.Text(me.Name, 14, FontWeights.SemiBold, wrap: false), Ui.Text(me.Email, 13, null, Theme.Secondary, wrap: false)));
            }

            var signOut = new Button { Content = "Sign Out", IsEnabled = !deleting };
            // The returned task is not awaited; the page is redrawn when the model raises its Auth
            // change.
            signOut.Click += (_, _) => model.SignOutAsync();
            var delete = new Button { Content = "Delete Account...", IsEnabled = !deleting };
            delete.Click += (_, _) => ConfirmDeletion();

            // Three columns with a star in the middle push Delete to the right edge, apart from
            // Sign Out.
            var buttons = Ui.Columns(8, "auto", "*", "auto");
            buttons.Children.Add(Ui.At(signOut, 0, 0));
            buttons.Children.Add(Ui.At(delete, 2, 0));
            body.Children.Add(buttons);
        }
        else
        {
            // Enabled only when fully signed out, so any other state that is not signed in shows a
            // disabled button.
            var signIn = new Button { Content = "Sign In", IsEnabled = model.Auth == AuthState.SignedOut };
            signIn.Click += (_, _) =>
            {
                app.ShowPanelForSignIn();
                model.SignInAsync(false);
            };
            body.Children.Add(signIn);
        }

        return Section("Account", body);
    }

    /// <summary>Asks, then deletes. Starts the work and returns at once.</summary>
    private async void ConfirmDeletion()
    {
        try
        {
            await ConfirmDeletionAsync();
        }
        catch (Exception ex)
        {
            Log.Write($"delete account failed: {ex}");
            deleting = false;
            Draw();
        }
    }

    private async Task ConfirmDeletionAsync()
    {
        // Without a loaded account id there is nothing to delete, and the method returns without
        // asking.
        if (model.Me?.Id is not { } id)
        {
            return;
        }

        string text = "You lose access to every team and are signed out everywhere. This can’t be undone.";
        if (model.Me?.AppleLinked == true)
        {
            text += " You signed up with Apple: also remove Breeze under Sign in with Apple in your Apple Account settings.";
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Delete your account?",
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.WrapWholeWords },
            PrimaryButtonText = "Delete Account",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Cancel, or dismissing the dialog any other way, deletes nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Drawn before the await, so both account buttons are disabled for as long as the deletion
        // runs.
        deleting = true;
        Draw();

        string? error = await model.DeleteAccountAsync(id);
        deleting = false;
        // The window can close while the deletion is awaited; its XamlRoot is then gone, so
        // neither a redraw nor a dialog is attempted.
        if (closed)
        {
            return;
        }

        Draw();
        // A null result means success and no message is shown; any other result is shown as the
        // error text.
        if (error is not null)
        {
            await new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Your account was not deleted",
                Content = error,
                CloseButtonText = "OK",
            }.ShowAsync();
        }
    }

    private UIElement OpenAtLogin()
    {
        var toggle = new ToggleSwitch { Header = null, OnContent = "Open at login", OffContent = "Open at login" };
        var note = Ui.Text("", 12, null, Theme.Secondary);
        note.Visibility = Visibility.Collapsed;

        // Sets updating itself because Show runs after an await, when Draw's own updating has
        // already been reset.
        void Show(global::Breeze.Shell.LoginStart.State state)
        {
            updating = true;
            toggle.IsOn = state.On;
            updating = false;
            toggle.IsEnabled = state.CanChange;
            note.Text = state.Note ?? "";
            note.Visibility = state.Note is null ? Visibility.Collapsed : Visibility.Visible;
        }

        async Task Read()
        {
            try
            {
                // The toggle is shown off until this read completes, then set to the real state.
                Show(await global::Breeze.Shell.LoginStart.GetAsync());
            }
            catch (Exception e)
            {
                Log.Write($"login start: {e.Message}");
                // If the state cannot be read, the toggle stays disabled for this drawing of the
                // page.
                toggle.IsEnabled = false;
            }
        }

        async void Toggled(object _, RoutedEventArgs __)
        {
            if (updating)
            {
                return;
            }

            try
            {
                // The state returned by SetAsync is shown, so if the change did not take, the
                // toggle moves back to the actual state.
                Show(await global::Breeze.Shell.LoginStart.SetAsync(toggle.IsOn));
            }
            catch (Exception e)
            {
                // On failure the toggle goes back to the state that is actually in place.
                Log.Write($"login start: {e.Message}");
                await Read();
            }
        }

        // Not awaited; Read catches its own exceptions, so the section is returned at once.
        _ = Read();
        toggle.Toggled += Toggled;
        return Ui.Column(4, toggle, note);
    }

    private UIElement Colours()
    {
        var radios = new RadioButtons { MaxColumns = 1 };
        // One radio per enum value, in the order Enum.GetValues returns them.
        foreach (AccentChoice choice in Enum.GetValues<AccentChoice>())
        {
            radios.Items.Add(new RadioButton
            {
                Content = Ui.Row(8, Ui.Dot(Theme.HexBrush(Accents.Hex(choice)), 12), new TextBlock { Text = Accents.Label(choice) }),
                Tag = choice,
            });
        }

        // The enum's numeric value is used as the item position, which matches only while the
        // values run 0, 1, 2 and so on.
        radios.SelectedIndex = (int)model.Preferences.Accent;
        radios.SelectionChanged += (_, _) =>
        {
            // Ignores changes set from code, an item without an accent tag, and picking the colour
            // already in use.
            if (updating || radios.SelectedItem is not RadioButton { Tag: AccentChoice choice } || choice == model.Preferences.Accent)
            {
                return;
            }

            model.Preferences.Accent = choice;
            // Queued so the rebuild happens after this handler returns, not from inside the
            // control's own event.
            DispatcherQueue.TryEnqueue(Log.Guard("settings", Draw));
        };
        return radios;
    }

    private UIElement Tabs()
    {
        var rows = new StackPanel { Spacing = 2 };
        foreach (Side tab in new[] { Side.Time, Side.Tasks, Side.Inbox })
        {
            var toggle = new ToggleSwitch { OnContent = Sides.Title(tab), OffContent = Sides.Title(tab), IsOn = model.IsShown(tab) };

            // The last tab left cannot be switched off.
            toggle.IsEnabled = !(model.IsShown(tab) && model.ShownTabs.Count == 1);
            toggle.Toggled += (_, _) =>
            {
                if (updating)
                {
                    return;
                }

                // A set, so removing a key that is absent or adding one already there changes
                // nothing; a new set is assigned rather than the old one edited.
                var hidden = new HashSet<string>(model.Preferences.HiddenTabs);
                if (toggle.IsOn)
                {
                    hidden.Remove(Sides.Key(tab));
                }
                else
                {
                    hidden.Add(Sides.Key(tab));
                }

                model.Preferences.HiddenTabs = hidden;
                app.TabsChanged();
                // The redraw re-evaluates which toggle is the last one left on.
                Draw();
            };
            rows.Children.Add(toggle);
        }

        return rows;
    }

    private UIElement Shortcuts()
    {
        var panel = new StackPanel { Spacing = 10 };
        // Each row gets its enabled flag, a setter for it, the keys the app currently uses, a
        // setter for stored keys, and the app's registration state.
        panel.Children.Add(ShortcutRow("Track time", model.Preferences.TrackTimeShortcut, v => model.Preferences.TrackTimeShortcut = v, app.TrackTimeKeys, keys => model.Preferences.TrackTimeKeys = keys, app.TrackTimeState));
        panel.Children.Add(ShortcutRow("New task", model.Preferences.NewTaskShortcut, v => model.Preferences.NewTaskShortcut = v, app.NewTaskKeys, keys => model.Preferences.NewTaskKeys = keys, app.NewTaskState));
        return panel;
    }

    private UIElement ShortcutRow(
        string title,
        bool enabled,
        Action<bool> setEnabled,
        Shortcut keys,
        Action<string?> setKeys,
        Breeze.Shell.HotKeys.State state)
    {
        var toggle = new ToggleSwitch { OnContent = title, OffContent = title, IsOn = enabled };
        toggle.Toggled += (_, _) =>
        {
            if (updating)
            {
                return;
            }

            setEnabled(toggle.IsOn);
            app.ApplyShortcuts();
            Draw();
        };

        // The button doubles as the recorder: clicking it starts listening for the next key
        // combination.
        var record = new Button { Content = keys.Label, MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetName(record, $"{title} shortcut: {keys.Label}. Click, then press the keys.");

        // Local to this row and rebuilt on every Draw, so a redraw always ends any recording.
        bool listening = false;
        record.Click += (_, _) =>
        {
            listening = true;
            record.Content = "Press the keys...";
        };
        // Moving focus away cancels the recording and restores the current label.
        record.LostFocus += (_, _) =>
        {
            if (listening)
            {
                listening = false;
                record.Content = keys.Label;
            }
        };
        record.PreviewKeyDown += (_, args) =>
        {
            if (!listening)
            {
                return;
            }

            // Marked handled while listening, so the keys go no further than this handler.
            args.Handled = true;
            if (args.Key == Windows.System.VirtualKey.Escape)
            {
                listening = false;
                record.Content = keys.Label;
                return;
            }

            // A modifier alone is not a shortcut yet, wait for the key it has to be pressed with.
            if (args.Key is Windows.System.VirtualKey.Control
                or Windows.System.VirtualKey.Menu
                or Windows.System.VirtualKey.Shift
                or Windows.System.VirtualKey.LeftWindows
                or Windows.System.VirtualKey.RightWindows
                or (>= Windows.System.VirtualKey.LeftShift and <= Windows.System.VirtualKey.RightMenu))
            {
                return;
            }

            // Modifiers are read from the keyboard state at the moment the key goes down; the
            // Windows key is not part of a shortcut.
            var pressed = new Shortcut(
                Down(Windows.System.VirtualKey.Control),
                Down(Windows.System.VirtualKey.Menu),
                Down(Windows.System.VirtualKey.Shift),
                (uint)args.Key);

            // Without control or alt, only the function keys make a shortcut; anything else
            // would be taken from typing.
            if (!pressed.Control && !pressed.Alt && pressed.Key is not (>= 112 and <= 135))
            {
                return;
            }

            listening = false;
            // The default is chosen by comparing the row title, so it follows the exact text
            // "Track time".
            bool isDefault = pressed == (title == "Track time" ? Shortcut.TrackTime : Shortcut.NewTask);
            // A shortcut equal to the default is stored as null rather than as its code.
            setKeys(isDefault ? null : pressed.Code);
            app.ApplyShortcuts();
            // The rebuild shows the new label and any warning taken from the app's updated state.
            Draw();
        };

        var body = Ui.Columns(8, "*", "auto");
        body.Children.Add(Ui.At(toggle, 0, 0));
        body.Children.Add(Ui.At(record, 1, 0));

        var column = Ui.Column(2, body);
        // The warning uses the label of the keys passed in, and only these two states produce one.
        string? warning = state switch
        {
            HotKeys.State.TypesALetter => $"This keyboard types a letter with {keys.Label}, so it is not taken. Click the shortcut to choose another.",
            HotKeys.State.TakenElsewhere => $"Another app already uses {keys.Label}. Click the shortcut to choose another.",
            _ => null,
        };

        if (warning is not null)
        {
            column.Children.Add(Ui.Text(warning, 12, null, Theme.Warning));
        }

        return column;
    }

    private UIElement Away()
    {
        var box = new ComboBox { Header = "Ask about the time after", MinWidth = 180 };
        // A value of 0 stands for Never; the order here is the order shown.
        var choices = new[] { (5, "5 minutes"), (10, "10 minutes"), (15, "15 minutes"), (30, "30 minutes"), (0, "Never") };
        foreach ((_, string label) in choices)
        {
            box.Items.Add(label);
        }

        // A stored value not in the list shows the first item, so 20 shows "5 minutes"; the
        // preference is unchanged until the user picks.
        box.SelectedIndex = Math.Max(0, Array.FindIndex(choices, c => c.Item1 == model.Preferences.AwayMinutes));
        box.SelectionChanged += (_, _) =>
        {
            // A cleared selection reports −1 and would not index the array.
            if (updating || box.SelectedIndex < 0)
            {
                return;
            }

            model.Preferences.AwayMinutes = choices[box.SelectedIndex].Item1;
        };
        return box;
    }

    /// <summary>
    /// Reads the key's state for the current thread at call time, which inside PreviewKeyDown gives
    /// the modifiers held with the key.
    /// </summary>
    private static bool Down(Windows.System.VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
}
