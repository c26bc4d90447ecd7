/*
 * Pop-up editors for one task's fields, each a Picker bound to a PanelRoot, that write straight
 * into the shared Model (mostly Model.Draft) as the user acts rather than on a confirm step. The
 * list-based pickers rebuild every row from the model in Draw and reselect the rows the model
 * holds, raising an updating flag meanwhile so their own selection handlers ignore those
 * programmatic changes. Their selection handlers apply only the added and removed row Tags to an
 * immutable set, so rows hidden by a filter keep their state. The colour and estimate pickers can
 * dismiss themselves through Close once a value is chosen or Enter is pressed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Breeze.Core;

namespace Breeze.Views;

sealed partial class DatesPicker : Picker
{
    readonly CalendarDatePicker startDate = DatePicker("Start date");
    readonly CalendarDatePicker dueDate = DatePicker("End date");
    readonly TimePicker startTime = TimeField("Start time");
    readonly TimePicker dueTime = TimeField("End time");
    readonly Button clearStart, clearDue;
    bool updating;

    public DatesPicker(PanelRoot root) : base(root)
    {
        // Both clear buttons share one handler, Clear, and the flag picks the side: true clears
        // the start date and time, false clears the end date and time.
        clearStart = Ui.Subtle("\uE711", "Clear the start date", () => Clear(true), 12);
        clearDue = Ui.Subtle("\uE711", "Clear the end date", () => Clear(false), 12);
        startDate.DateChanged += (_, args) =>
        {
            if (updating) return;
            // Taking .Date drops any time part, so only the day is stored; a cleared picker gives
            // null, which PickStart treats as removing the start.
            var day = args.NewDate?.Date;
            PickStart(day);
        };
        dueDate.DateChanged += (_, args) =>
        {
            if (updating) return;
            var day = args.NewDate?.Date;
            PickDue(day);
        };
        startTime.SelectedTimeChanged += (_, args) =>
        {
            if (updating) return;
            // The time is stored as minutes since midnight, so 9:30 becomes 570 and an empty field
            // becomes null. Setting a time while the date is empty fills in today, so a time never
            // exists without a date.
            Model.Draft.StartTime = args.NewTime is { } t ? (int)t.TotalMinutes : null;
            if (Model.Draft.StartTime != null && Model.Draft.StartDate == null)
                PickStart(DateTime.Today);
            Draw();
        };
        dueTime.SelectedTimeChanged += (_, args) =>
        {
            if (updating) return;
            // Same rule as the start time: the end time is stored in minutes, and an end time with
            // no end date gets today as its date.
            Model.Draft.DueTime = args.NewTime is { } t ? (int)t.TotalMinutes : null;
            if (Model.Draft.DueTime != null && Model.Draft.DueDate == null)
                PickDue(DateTime.Today);
            Draw();
        };
        var panel = new StackPanel { Spacing = 6, Padding = new Thickness(12) };
        panel.Children.Add(Row(startDate, clearStart));
        panel.Children.Add(startTime);
        panel.Children.Add(new Border { Height = 6 });
        panel.Children.Add(Row(dueDate, clearDue));
        panel.Children.Add(dueTime);
        Children.Add(panel);
        Draw();
    }

    static CalendarDatePicker DatePicker(string header) => new()
    {
        Header = header, PlaceholderText = "No date",
        HorizontalAlignment = HorizontalAlignment.Stretch, IsTodayHighlighted = true,
    };

    static TimePicker TimeField(string name)
    {
        // The field starts empty (SelectedTime null), offers minutes in steps of 5, and uses a 12-
        // or 24-hour clock according to Dates.TwelveHour.
        var time = new TimePicker { MinuteIncrement = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ClockIdentifier = Breeze.Core.Dates.TwelveHour ? "12HourClock" : "24HourClock", SelectedTime = null};
        AutomationProperties.SetName(time, name);
        return time;
    }

    /// Picking a start that falls after the end clears the end.
    void PickStart(DateTime? day)
    {
        var task = Model.Draft;
        task.StartDate = day;
        // If the new start falls after the existing end, the whole end is dropped. For example,
        // with the end on the 3rd, picking a start on the 5th clears both the end date and the end
        // time.
        if (day == null) task.StartTime = null;  // a time with no date is meaningless
        else if (task.DueDate is { } due && due < day)
        {
            task.DueDate = null;
            task.DueTime = null;
        }
        Draw();
    }

    /// Picking an end that falls before the start swaps the two dates.
    void PickDue(DateTime? day)
    {
        var task = Model.Draft;
        task.DueDate = day;
        if (day == null) task.DueTime = null;
        else if (task.StartDate is { } start && day < start) { task.DueDate = start; task.StartDate = day; }
        Draw();
    }

    void Clear(bool start)
    {
        if (start) { Model.Draft.StartDate = null; Model.Draft.StartTime = null; }
        else { Model.Draft.DueDate = null; Model.Draft.DueTime = null; }
        Draw();
    }

    /// A date with a little clear button beside it.
    internal static Grid Row(CalendarDatePicker date, Button clear)
    {
        // The date takes the star column and fills the spare width, while the clear button sits in
        // an auto column sized to its content.
        var row = Ui.Columns(4, "*", "auto");
        row.Children.Add(Ui.At(date, 0));
        // Bottom alignment puts the button level with the picker box rather than with the header
        // text above it.
        clear.VerticalAlignment = VerticalAlignment.Bottom;
        row.Children.Add(Ui.At(clear, 1));
        return row;
    }

    public override void Refresh() { }
}

sealed class SearchTypesPicker : Picker
{
    readonly ListView list = ChoiceList(ListViewSelectionMode.Multiple);
    bool updating;

    public SearchTypesPicker(PanelRoot root) : base(root)
    {
        var heading = Ui.Columns(4, "*", "auto", "auto");
        heading.Margin = new Thickness(14, 8, 6, 0);
        heading.Children.Add(Ui.At(Ui.Text("Search in", 13, FontWeights.SemiBold), 0));
        var all = new HyperlinkButton { Content = "All", Padding = new Thickness(6, 2, 6, 2) };
        // All selects every key in SearchView.Types and None empties the set. Both then call Draw,
        // because the list's selection has to be rebuilt to match.
        all.Click += (_, _) => { Model.SearchTypes = SearchView.Types.Select(t => t.Item1).ToImmutableHashSet(); Draw(); };
        var none = new HyperlinkButton { Content = "None", Padding = new Thickness(6, 2, 6, 2) };
        none.Click += (_, _) => { Model.SearchTypes = ImmutableHashSet.Create<string>(); Draw(); };
        heading.Children.Add(Ui.At(all, 1));
        heading.Children.Add(Ui.At(none, 2));
        list.SelectionChanged += (_, args) =>
        {
            if (updating) return;
            var selected = Model.SearchTypes;
            // Each row's Tag holds its type key. Adding a key that is already present, or removing
            // one that is absent, leaves the immutable set unchanged.
            foreach (var added in args.AddedItems.OfType<ListViewItem>()) if (added.Tag is string key) selected = selected.Add(key);
            foreach (var removed in args.RemovedItems.OfType<ListViewItem>()) if (removed.Tag is string key) selected = selected.Remove(key);
            Model.SearchTypes = selected;
        };
        Layout(heading, list);
        Draw();
    }

    void Draw()
    {
        // The flag stays raised while rows are added and preselected, so the SelectionChanged
        // handler does not feed them back into Model.SearchTypes. The finally block lowers it even
        // if building a row throws.
        updating = true;
        try
        {
            list.Items.Clear();
            foreach (var (key, label) in SearchView.Types)
            {
                var item = Choice(label, key);
                list.Items.Add(item);
                if (Model.SearchTypes.Contains(key)) list.SelectedItems.Add(item);
            }
        }
        finally { updating = false; }
    }

    public override void Refresh() { }
}

sealed class TagsPicker : Picker
{
    readonly ListView list = ChoiceList(ListViewSelectionMode.Multiple);
    readonly TextBox search;
    readonly Button create;
    bool updating;
    string Trimmed => search.Text.Trim();
    /// <summary>
    /// Creation needs non-empty trimmed text with no comma that matches no existing tag name. That
    /// tag check ignores case, so "work" blocks "Work". The check against the draft's own names is
    /// case-sensitive.
    /// </summary>
    bool CanCreate => Trimmed.Length > 0 && !Trimmed.Contains(',') && !Model.Tags.Any(t => string.Equals(t.Name, Trimmed, StringComparison.CurrentCultureIgnoreCase)) && !Model.Draft.TagNames.Contains(Trimmed);

    public TagsPicker(PanelRoot root) : base(root)
    {
        // Pressing Enter in the search box creates the typed tag, but only when CanCreate allows
        // it.
        search = SearchField("Create or search", list, () => { if (CanCreate) Create(); });
        // Every keystroke redraws, which refilters the rows and updates the Create button's
        // visibility and label.
        search.TextChanged += (_, _) => Draw();
        create = Ui.Standard("Create", Create, "\uE710");
        create.Margin = new Thickness(8, 0, 8, 4);
        create.HorizontalAlignment = HorizontalAlignment.Stretch;
        list.SelectionChanged += (_, args) =>
        {
            if (updating) return;
            var selected = Model.Draft.TagNames;
            foreach (var added in args.AddedItems.OfType<ListViewItem>()) if (added.Tag is string name) selected = selected.Add(name);
            foreach (var removed in args.RemovedItems.OfType<ListViewItem>()) if (removed.Tag is string name) selected = selected.Remove(name);
            Model.Draft.TagNames = selected;
        };
        Layout(Ui.Column(0, search, create), list);
        Draw();
    }

    public override void FocusInput() => search.Focus(FocusState.Programmatic);

    public override void Refresh() { }

    void Draw()
    {
        updating = true;
        try
        {
            create.Visibility = CanCreate ? Visibility.Visible : Visibility.Collapsed;
            create.Content = Ui.Row(8, Ui.Icon("\uE710", 12), new TextBlock { Text = "Create “" + Trimmed + "”" });
            list.Items.Clear();
            // Draft tag names that match no known tag come first, sorted and without a colour, and
            // they ignore the filter. Known tags follow, kept only if their name contains the
            // typed text regardless of case; for example, "ho" keeps "Home" and "Photos".
            var rows = Model.Draft.TagNames.Where(n => Model.Tags.All(t => t.Name != n)).OrderBy(n => n)
                .Select(n => (Name: n, Color: (string?)null))
                .Concat(Model.Tags.Where(t => Trimmed.Length == 0 || t.Name.Contains(Trimmed, StringComparison.CurrentCultureIgnoreCase)).Select(t => (t.Name, t.Color)));
            foreach (var (name, color) in rows)
            {
                var chip = Ui.TagChip(name, color, 13);
                chip.HorizontalAlignment = HorizontalAlignment.Left;
                var item = Ui.Item(chip, name, 4);
                AutomationProperties.SetName(item, name);
                list.Items.Add(item);
                // Rows for tags the draft already carries start out selected. The raised flag
                // stops this from echoing back into Model.Draft.TagNames.
                if (Model.Draft.TagNames.Contains(name)) list.SelectedItems.Add(item);
            }
        }
        finally { updating = false; }
    }

    void Create()
    {
        if (!CanCreate) return;
        // The new name is added to the draft only, not to Model.Tags, so on the next Draw it
        // appears in the leading uncoloured group.
        Model.Draft.TagNames = Model.Draft.TagNames.Add(Trimmed);
        search.Text = ""; Draw();
    }
}

sealed class EstimatePicker : Picker
{
    readonly TextBox field;

    public EstimatePicker(PanelRoot root) : base(root)
    {
        field = new TextBox
        {
            PlaceholderText = "Planned work, like 2h 30m",
            Margin = new Thickness(12), Header = "Estimate",
            Text = Model.Draft.EstimateMinutes is { } m ? Breeze.Core.Durations.Words(m) : "",
        };
        // Blank text clears the estimate, and text that parses to a positive number of minutes
        // replaces it. Any other text, such as "abc" or a zero result, leaves the last valid value
        // in place.
        field.TextChanged += (_, _) =>
        {
            var text = field.Text;
            if (text.Trim().Length == 0) Model.Draft.EstimateMinutes = null;
            else if (Breeze.Core.Durations.Parse(text) is { } value && value > 0) Model.Draft.EstimateMinutes = value;
        };
        // Enter closes the picker, keeping whatever estimate the last valid text produced.
        Ui.OnEnter(field, Close);
        Children.Add(field);
    }

    public override void FocusInput() => field.Focus(FocusState.Programmatic);

    public override void Refresh() { }
}

sealed class ColorPicker : Picker
{
    readonly GridView grid;
    bool updating;

    public ColorPicker(PanelRoot root) : base(root)
    {
        // The wrap grid lays the swatches out left to right and starts a new row after six.
        grid = new GridView
        {
            SelectionMode = ListViewSelectionMode.Single,
            Padding = new Thickness(12, 12, 12, 4),
            ItemsPanel = (ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><ItemsWrapGrid Orientation='Horizontal' MaximumRowsOrColumns='6'/></ItemsPanelTemplate>"),
        };
        // The draft's current colour is selected while the items are built, before the selection
        // handler is attached, so opening the picker does not close it straight away.
        updating = true;
        foreach (var hex in Theme.TaskColors)
        {
            var item = new GridViewItem
            {
                Content = new Ellipse { Width = 18, Height = 18, Fill = Theme.HexBrush(hex) },
                Tag = hex, Width = 30, Height = 30, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(0), Margin = new Thickness(1),
            };
            AutomationProperties.SetName(item, "Colour " + hex);
            grid.Items.Add(item);
            if (Model.Draft.Color == hex) grid.SelectedItem = item;
        }
        updating = false;
        grid.SelectionChanged += (_, _) =>
        {
            // Picking a swatch stores its hex Tag as the draft colour and closes the picker at
            // once.
            if (!updating && grid.SelectedItem is GridViewItem { Tag: string hex })
            {
                Model.Draft.Color = hex;
                Close();
            }
        };
        // No color removes the draft's colour and closes, the only way to go back to an uncoloured
        // task from here.
        var noColor = Ui.Standard("No color", () => { Model.Draft.Color = null; Close(); });
        noColor.HorizontalAlignment = HorizontalAlignment.Stretch;
        noColor.Margin = new Thickness(12, 0, 12, 12);
        Children.Add(Ui.Column(4, grid, noColor));
    }

    public override void Refresh() { }
}
