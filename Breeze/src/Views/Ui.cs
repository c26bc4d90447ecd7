/*
 * Builds the app's reused WinUI controls in code rather than markup, each factory returning a new
 * element with fixed sizes, spacing and theme brushes drawn from Theme. The small factories (Text,
 * Icon, Row, Columns, Dot) are composed by the larger ones: buttons use Label and Row,
 * SectionHeading uses Columns, At and Tabular, and Choice lays out an icon, dot and text in a
 * three-column grid. Extension methods such as At, Tip and OnEnter return or modify the element
 * they are given, so calls chain inside Children.Add. List rows carry an Action in their Tag, and
 * the ItemClick handler of List reads it back through TagOf and runs it. TextTie and Choice are
 * the only stateful pieces: each instance belongs to one box or dropdown and remembers what it
 * last showed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Breeze.Core;
using Microsoft.UI;
using Microsoft.UI.Text;

namespace Breeze.Views;

/// <summary>The app's small set of reused visual primitives.</summary>
internal static class Ui
{
    /// <summary>
    /// Looks a resource up in the application dictionary by key; the cast assumes the entry is a
    /// Style.
    /// </summary>
    private static Style Style(string key) => (Style)Application.Current.Resources[key];

    // ---- Text -----------------------------------------------------------

    public static TextBlock Text(string text, double size = 14, Windows.UI.Text.FontWeight? weight = null,
        Brush? color = null, bool wrap = false, int lines = 1)
    {
        // Text is always ellipsis-trimmed; it wraps whole words when wrap is set or more than one
        // line is allowed, so lines = 3 gives WrapWholeWords with MaxLines 3.
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = wrap || lines > 1 ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A null colour leaves Foreground unset, so the block keeps the inherited or theme
        // default.
        if (color is not null) block.Foreground = color;
        // MaxLines is set only above one line; a single line is held by NoWrap alone.
        if (lines > 1) block.MaxLines = lines;
        return block;
    }

    public static TextBlock Caption(string text) => Text(text, 12, color: Theme.Secondary);

    // ---- Glyphs ---------------------------------------------------------

    public static FontIcon Icon(string glyph, double size = 14, Brush? color = null)
    {
        // Glyphs are drawn from Theme.Icons, so glyph strings must belong to that font.
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontFamily = Theme.Icons,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (color is not null) icon.Foreground = color;
        return icon;
    }

    // ---- Layout ---------------------------------------------------------

    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        // Children keep the order of the arguments; the row is vertically centred in its parent.
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) p.Children.Add(child);
        return p;
    }

    public static StackPanel Column(double spacing, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var child in children) p.Children.Add(child);
        return p;
    }

    /// <summary>A grid whose columns are sized by the given widths ("auto", "*" or a number).</summary>
    public static Grid Columns(double spacing, params string[] widths)
    {
        var g = new Grid { ColumnSpacing = spacing };
        // Width strings are matched exactly: "auto" is Auto, "*" is one star, and anything else
        // goes to double.Parse with the invariant culture as pixels, so "120" gives 120 px, while
        // "Auto" or "2*" make double.Parse throw a FormatException.
        foreach (var width in widths) g.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = width switch
            {
                "auto" => GridLength.Auto,
                "*" => new GridLength(1, GridUnitType.Star),
                var n => new GridLength(double.Parse(n, CultureInfo.InvariantCulture)),
            },
        });
        return g;
    }

    /// <summary>Places an element in a grid cell.</summary>
    public static T At<T>(this T element, int column, int row = 0) where T : FrameworkElement
    {
        // Sets the grid attached properties and hands the same element back, so a cell can be
        // chosen inline, as in grid.Children.Add(Text(...).At(1)).
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        return element;
    }

    /// <summary>Attaches a tooltip and an automation name.</summary>
    public static T Tip<T>(this T element, string tip) where T : DependencyObject
    {
        // The same text serves as tooltip and automation name, replacing any name set on the
        // element earlier.
        ToolTipService.SetToolTip(element, tip);
        AutomationProperties.SetName(element, tip);
        return element;
    }

    // ---- Buttons --------------------------------------------------------

    private static UIElement Label(string title, string? glyph, double size = 14) =>
        glyph is null ? new TextBlock { Text = title, FontSize = size } :
        Row(8, Icon(glyph, size - 2), new TextBlock { Text = title, FontSize = size });

    /// <summary>The app's accent (prominent) command.</summary>
    public static Button Accent(string title, string? glyph, Action action)
    {
        // Accent buttons stretch to their container's width and are at least 32 high.
        var button = new Button
        {
            Content = Label(title, glyph),
            Style = Style("AccentButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 32,
        };
        // The automation name is the title alone, since the content may be a row with an icon.
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A prominent button filled with the red critical colour.</summary>
    public static Button Critical(string title, string? glyph, Action action)
    {
        // Starts from a full accent button and then overrides, in this button's own Resources, the
        // brushes stored under the accent style's keys, so only this button changes.
        var button = Accent(title, glyph, action);
        var fill = Theme.CriticalFill;
        // The ink is black in the dark theme and white otherwise, set against the critical fill.
        var ink = new SolidColorBrush(Theme.Dark ? Colors.Black : Colors.White);
        button.Resources["AccentButtonBackground"] = new SolidColorBrush(fill);
        // Hover uses the fill at 0.9 alpha and pressed at 0.8, so the button visibly reacts while
        // staying the same colour.
        button.Resources["AccentButtonBackgroundPointerOver"] = new SolidColorBrush(Theme.WithAlpha(fill, 0.9));
        button.Resources["AccentButtonBackgroundPressed"] = new SolidColorBrush(Theme.WithAlpha(fill, 0.8));
        // The same ink brush is used for all three states, so the label colour does not change on
        // hover or press.
        button.Resources["AccentButtonForeground"] = ink;
        button.Resources["AccentButtonForegroundPointerOver"] = ink;
        button.Resources["AccentButtonForegroundPressed"] = ink;
        return button;
    }

    /// <summary>A standard command button.</summary>
    public static Button Standard(string title, Action action, string? glyph = null)
    {
        // Uses the default button style; the glyph is optional and, when given, is placed before
        // the title by Label.
        var button = new Button { Content = Label(title, glyph) };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A flat icon button that reveals its surface on hover.</summary>
    public static Button Subtle(string glyph, string tip, Action? action = null, double size = 14)
    {
        // A fixed 32 by 32 square with no padding or border, so the icon sits centred.
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontFamily = Theme.Icons, FontSize = size },
            Width = 32, Height = 32,
            Padding = new Thickness(0),
            Background = Theme.Clear,
            BorderThickness = new Thickness(0),
        };
        // MakeSubtle must run after the button exists, since it writes into the button's own
        // resource dictionary.
        MakeSubtle(button);
        // With no action the button has no Click handler here, leaving the caller to attach a
        // flyout or handler.
        if (action is not null) button.Click += (_, _) => action();
        return button.Tip(tip);
    }

    /// <summary>Makes a control's chrome invisible until it is hovered or pressed.</summary>
    public static void MakeSubtle(Control control)
    {
        // Writes the Button* brush keys into the control's own Resources, which take precedence
        // over the app-wide ones for this control only; the hover and pressed fills are taken from
        // the application dictionary, and every border and the rest and disabled fills are clear.
        var defaults = Application.Current.Resources;
        control.Resources["ButtonBackground"] = Theme.Clear;
        control.Resources["ButtonBorderBrush"] = Theme.Clear;
        control.Resources["ButtonBackgroundPointerOver"] = defaults["SubtleFillColorSecondaryBrush"];
        control.Resources["ButtonBorderBrushPointerOver"] = Theme.Clear;
        control.Resources["ButtonBackgroundPressed"] = defaults["SubtleFillColorTertiaryBrush"];
        control.Resources["ButtonBorderBrushPressed"] = Theme.Clear;
        control.Resources["ButtonBackgroundDisabled"] = Theme.Clear;
        control.Resources["ButtonBorderBrushDisabled"] = Theme.Clear;
    }

    // ---- Inputs ---------------------------------------------------------

    public static TextBox Field(string placeholder, bool multiline = false)
    {
        // Multiline boxes accept Return and wrap; single-line boxes do neither.
        var box = new TextBox
        {
            PlaceholderText = placeholder,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        // A multiline box is capped at 110 high, so it stops growing at that height.
        if (multiline) box.MaxHeight = 110;
        // The placeholder doubles as the automation name, because the box has no visible label of
        // its own.
        AutomationProperties.SetName(box, placeholder);
        return box;
    }

    /// <summary>Runs an action when Return is pressed in a single-line box.</summary>
    public static void OnEnter(this TextBox box, Action action) =>
        box.KeyDown += (_, args) =>
        {
            // AcceptsReturn is read on each key press, so a multiline box keeps Return for new
            // lines and never runs the action.
            if (args.Key == Windows.System.VirtualKey.Enter && !box.AcceptsReturn)
            {
                // The key is marked handled before the action runs, so the press is not handled
                // again further up.
                args.Handled = true;
                action();
            }
        };

    // ---- Glyph primitives ----------------------------------------------

    /// <summary>A filled circle — used for tag colours.</summary>
    public static Ellipse Dot(Brush? color, double size = 8) =>
        new() { Fill = color ?? Theme.Muted, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>An empty dashed circle — the "no tag" mark.</summary>
    public static Ellipse EmptyDot(double size = 8) => new()
    {
        Width = size, Height = size,
        Stroke = Theme.Muted, StrokeThickness = 1.5,
        StrokeDashArray = new DoubleCollection { 1.2, 1.2 },
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>An initials circle for a user, in the user's colour.</summary>
    public static Border Avatar(TeamUser user, double size = 20)
    {
        // Uses Initials when present, otherwise the upper-cased first character of Name ("dana"
        // gives "D"), and "?" when Name is empty.
        var initials = string.IsNullOrEmpty(user.Initials) ? (user.Name.Length > 0 ? user.Name[..1].ToUpperInvariant() : "?") : user.Initials;
        // A corner radius of half the size makes the border a circle; the text is 0.42 of the
        // size, so a 20 avatar uses 8.4-point initials. An unparsable colour falls back to
        // Theme.Secondary.
        return new Border
        {
            Width = size, Height = size,
            Background = Theme.HexBrush(user.Color) ?? Theme.Secondary,
            CornerRadius = new CornerRadius(size / 2),
            Child = new TextBlock
            {
                Text = initials,
                FontSize = size * 0.42, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>Up to three overlapping avatars.</summary>
    public static StackPanel AvatarStack(IEnumerable<TeamUser> users)
    {
        // Negative spacing makes each avatar overlap the previous one by 4; only the first three
        // users are taken, each drawn at 16.
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -4 };
        foreach (var user in users.Take(3)) stack.Children.Add(Avatar(user, 16));
        return stack;
    }

    /// <summary>A tag name on a tinted background.</summary>
    public static Border TagChip(string name, string? color, double size = 11)
    {
        // TagColors supplies both the background and the matching ink for the tag colour, so the
        // two always agree.
        var (background, ink) = Theme.TagColors(color);
        // Sizes above 11 get padding 7 by 2, otherwise 6 by 1.
        return new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(size > 11 ? 7 : 6, size > 11 ? 2 : 1, size > 11 ? 7 : 6, size > 11 ? 2 : 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Text(name, size, color: ink),
        };
    }

    /// <summary>A problem message in the critical colour.</summary>
    public static TextBlock Problem(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Theme.Critical,
        TextWrapping = TextWrapping.WrapWholeWords,
    };

    /// <summary>A heading row with an optional trailing value in tabular figures.</summary>
    public static Grid SectionHeading(string title, string? trailing = null)
    {
        // The title takes the star column and the trailing value the auto column, so the value is
        // pushed to the right edge.
        var grid = Columns(8, "*", "auto");
        grid.Padding = new Thickness(4, 10, 4, 2);
        grid.Children.Add(Text(title, 14, FontWeights.SemiBold).At(0));
        var total = Text(trailing ?? "", 14, FontWeights.SemiBold).At(1);
        // A null trailing value still adds an empty block, keeping the layout the same whether or
        // not a value is given.
        Tabular(total);
        grid.Children.Add(total);
        return grid;
    }

    /// <summary>A centred glyph, a headline and a quiet line of explanation.</summary>
    public static StackPanel EmptyState(string glyph, string title, string? message = null)
    {
        // The panel centres itself and its contents; the bottom padding of 24 lifts the group
        // slightly above true centre.
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6, Padding = new Thickness(36, 0, 36, 24), VerticalAlignment = VerticalAlignment.Center };
        var icon = Icon(glyph, 28, Theme.Placeholder);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 6);
        stack.Children.Add(icon);
        var heading = Text(title, 14, color: Theme.Secondary);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(heading);
        // Without a message only the glyph and heading are shown; a message wraps and is centred
        // line by line.
        if (message is not null)
        {
            var note = Text(message, 13, color: Theme.Placeholder, wrap: true);
            note.TextAlignment = TextAlignment.Center;
            stack.Children.Add(note);
        }
        return stack;
    }

    /// <summary>The first non-empty part in the place colour, the rest joined after it in a quieter one.</summary>
    public static TextBlock PlaceText(IEnumerable<string> parts, double size = 12)
    {
        // Null and empty parts are dropped first, so ["Home", "", "Kitchen", "Shelf"] renders
        // "Home › Kitchen · Shelf".
        var list = parts.Where(p => !string.IsNullOrEmpty(p)).ToList();
        var text = new TextBlock { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        // With no usable parts the block is returned empty but still sized and trimmed like the
        // rest.
        if (list.Count == 0) return text;
        text.Inlines.Add(new Run { Text = list[0], Foreground = Theme.Place });
        if (list.Count > 1)
        {
            text.Inlines.Add(new Run { Text = " › ", Foreground = Theme.PlaceRest });
            text.Inlines.Add(new Run { Text = string.Join(" · ", list.Skip(1)), Foreground = Theme.PlaceRest });
        }
        return text;
    }

    // ---- Small format helpers shared by every view ----------------------

    /// <summary>Switches to tabular figures, so a column of numbers lines up.</summary>
    public static void Tabular(DependencyObject element) =>
        Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(element, Microsoft.UI.Xaml.FontNumeralAlignment.Tabular);

    /// <summary>"Today", "Yesterday" or a short date.</summary>
    public static string DayName(DateTime day)
    {
        // Compares calendar dates against the local DateTime.Today, so any time on those days
        // matches; future dates and older ones fall through to Dates.Short.
        if (day.Date == DateTime.Today) return "Today";
        if (day.Date == DateTime.Today.AddDays(-1)) return "Yesterday";
        return Dates.Short(day);
    }

    // ---- Lists ----------------------------------------------------------

    /// <summary>A row that reacts to hovering and carries a tag for activation.</summary>
    public static ListViewItem Item(UIElement content, object? tag = null, double vertical = 6)
    {
        // The tag is copied to the content only when the content has none, so TagOf finds it
        // whether the click reports the item or its content.
        if (content is FrameworkElement fe && fe.Tag is null) fe.Tag = tag;
        return new ListViewItem
        {
            Content = content,
            Tag = tag,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, vertical, 10, vertical),
            MinHeight = 36,
        };
    }

    /// <summary>A non-interactive heading row.</summary>
    public static ListViewItem HeadingItem(UIElement content) => new()
    {
        Content = content,
        IsHitTestVisible = false,
        IsTabStop = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Padding = new Thickness(10, 0, 10, 0),
        MinHeight = 0,
    };

    /// <summary>A clickable list that runs its item's action.</summary>
    public static ListView List()
    {
        // Selection is off and item clicks are on, so clicking a row only raises ItemClick.
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
            Padding = new Thickness(0, 0, 0, 8),
        };
        list.ItemClick += (_, args) =>
        {
            // TagOf reads the tag from a ListViewItem directly, or from the content element,
            // falling back to its container; only a tag that is an Action is run, and any other
            // tag is ignored here.
            if (TagOf(list, args.ClickedItem) is System.Action action) action();
        };
        return list;
    }

    /// <summary>Reads an item's tag whether the control clicked is the item or its content.</summary>
    public static object? TagOf(ListViewBase list, object clicked) =>
        clicked switch
        {
            ListViewItem item => item.Tag,
            FrameworkElement element => element.Tag ?? (list.ContainerFromItem(clicked) as ListViewItem)?.Tag,
            _ => null,
        };

    /// <summary>The first ScrollViewer found in an element's visual tree.</summary>
    public static ScrollViewer? ScrollerOf(DependencyObject element)
    {
        // Searches depth-first, checking the element itself before its children, and returns the
        // first ScrollViewer met; the search only sees visual children that already exist in the
        // tree.
        if (element is ScrollViewer found) return found;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(element); i++)
            if (ScrollerOf(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(element, i)) is { } inner) return inner;
        return null;
    }

    // ---- Flyouts and menus ----------------------------------------------

    /// <summary>A flyout whose presenter keeps no extra padding, so a list fills it.</summary>
    public static Flyout Flyout(double? width = null)
    {
        // A new presenter style is built for each flyout, with zero padding, a maximum width of
        // 420 and, if given, a minimum width; the flyout opens below its target, aligned to the
        // left edge.
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 420.0));
        if (width is { } w) style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, w));
        return new Flyout { FlyoutPresenterStyle = style, Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };
    }

    /// <summary>A menu item with an optional keyboard accelerator text and glyph.</summary>
    public static MenuFlyoutItem MenuItem(string text, System.Action action, string? keys = null, string? glyph = null)
    {
        // keys only sets the text shown beside the item; it registers no keyboard accelerator.
        var item = new MenuFlyoutItem { Text = text };
        if (keys is not null) item.KeyboardAcceleratorTextOverride = keys;
        // The icon uses FontIcon's default font, not Theme.Icons as Icon does.
        if (glyph is not null) item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => action();
        return item;
    }

    // ---- Panels ---------------------------------------------------------

    public static void SetChildren(this Panel panel, IEnumerable<UIElement> children)
    {
        // Clears before adding, so the panel ends with exactly the given children in order.
        panel.Children.Clear();
        foreach (var child in children) panel.Children.Add(child);
    }

    /// <summary>Remembers the value a text box last held, so a re-render that repeats
    /// it does not write the box again while the user is typing.</summary>
    public sealed class TextTie
    {
        /// <summary>
        /// One value shared by both directions: whatever the user typed last or the code showed
        /// last.
        /// </summary>
        string agreed = "";

        /// <summary>What the box now holds; false when it says the same as before.</summary>
        public bool Typed(string text)
        {
            // Records typed text and returns true only when it differs from the last agreed value;
            // after Typed("ab"), a render calling Show(box, "ab") writes nothing, so the caret and
            // selection stay where they are.
            if (text == agreed) return false;
            agreed = text;
            return true;
        }

        /// <summary>Shows a value only when it differs from what was last shown, so a
        /// render that changes nothing does not write the box again.</summary>
        public void Show(TextBox box, string value)
        {
            // Writes the box only when the value changed; setting Text while the user types would
            // move the caret.
            if (value == agreed) return;
            agreed = value;
            box.Text = value;
        }

        /// <summary>Shows a value only when it differs from what was last shown.</summary>
        public void Show(AutoSuggestBox box, string value)
        {
            // Same rule as the TextBox overload, for an AutoSuggestBox sharing this tie.
            if (value == agreed) return;
            agreed = value;
            box.Text = value;
        }
    }

    /// <summary>A dropdown button showing the current value, announced under the field's name.</summary>
    public sealed class Choice
    {
        /// <summary>
        /// The text and dot are kept so Set can update them in place without rebuilding the button
        /// content.
        /// </summary>
        private readonly TextBlock text;
        private readonly Border dot;
        private readonly string label;

        public DropDownButton Button { get; }

        /// <summary>
        /// Content is a three-column grid of glyph, dot and text; an unused auto column takes no
        /// width, and the star column lets the text trim.
        /// </summary>
        public Choice(string label, string? glyph = null)
        {
            text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            dot = new Border { VerticalAlignment = VerticalAlignment.Center };
            this.label = label;

            var content = Columns(0, "auto", "auto", "*");
            if (glyph is not null)
            {
                var icon = Icon(glyph, 12, Theme.Secondary);
                icon.Margin = new Thickness(0, 0, 8, 0);
                content.Children.Add(icon.At(0));
            }
            // The dot keeps its right margin while collapsed, since Collapsed removes it from
            // layout entirely.
            dot.Margin = new Thickness(0, 0, 8, 0);
            content.Children.Add(dot.At(1));
            content.Children.Add(text.At(2));

            // Callers attach the dropdown's flyout through Button; Choice only controls what the
            // button shows.
            Button = new DropDownButton
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                MinHeight = 32,
            };
        }

        /// <summary>
        /// A null value shows the placeholder in the placeholder colour; a real value is drawn in
        /// Theme.Ink.
        /// </summary>
        public void Set(string? value, string placeholder, Brush? color = null, bool hasDot = false)
        {
            text.Text = value ?? placeholder;
            text.Foreground = value is null ? Theme.Placeholder : Theme.Ink;
            // The dot is rebuilt on each call when wanted; a null colour gives the muted dot.
            dot.Child = hasDot ? Ui.Dot(color) : null;
            dot.Visibility = hasDot ? Visibility.Visible : Visibility.Collapsed;
            // The automation name is the field label followed by what is shown, such as "Status:
            // Open", and is set again on each call so it never goes stale.
            AutomationProperties.SetName(Button, $"{label}: {value ?? placeholder}");
        }
    }
}
