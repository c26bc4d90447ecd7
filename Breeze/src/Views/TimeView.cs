/*
 * Builds and keeps up to date a time-tracking panel: a form that starts a timer or logs time, a
 * running-timer card that replaces that form while a timer runs, a keyed list of running and
 * finished entries grouped by day, and a footer with today's total. Refresh is the single entry
 * point that rewrites every control from Model. The controls write back to Model as the user types
 * or clicks. The updating flag, set for the whole of a refresh, keeps the programmatic checkbox
 * changes made by a refresh from being sent back as edits. Deletion runs in two steps: a menu item
 * or button marks Model.EntryToDelete, and a later Refresh shows the confirming dialog through
 * AskAboutDelete.
 */
namespace Breeze.Views;

// The top of the window: the Start timer form if nothing is running, the running timer in its place
// otherwise, entries below, and today's total pinned at the very bottom.
internal sealed class TimeView : SideView
{
    readonly ListView listView;
    readonly KeyedList list;
    readonly Border formHost;
    readonly Grid empty;
    readonly TextBlock todayTotal;
    readonly Footer footer;

    readonly Border timeCard;
    readonly TextBox note;
    readonly Ui.Choice project;
    readonly Ui.Choice task;
    readonly DropDownButton day;
    readonly TextBox time;
    readonly CheckBox billable;
    readonly Button submit;
    readonly TextBlock formProblem;

    readonly Border runningCard;
    readonly TextBox runningNote;
    readonly Ui.Choice runningProject;
    readonly Ui.Choice runningTask;
    readonly DropDownButton runningDay;
    readonly TextBlock runningClock;
    readonly CheckBox runningBillable;

    /// <summary>
    /// Id of the running entry whose note runningNote currently shows. It is null while no timer
    /// runs, so the next timer that appears fills the box without saving anything first.
    /// </summary>
    int? noteEntryId;

    // The next refresh arrives once the change above lands, and typing between the two would go with it.
    readonly Ui.TextTie noteTie = new();
    readonly Ui.TextTie timeTie = new();
    readonly Ui.TextTie runningNoteTie = new();

    /// <summary>
    /// True only inside Refresh. The Checked and Unchecked handlers test it so that values a
    /// refresh assigns are not written back to the draft or sent as updates.
    /// </summary>
    bool updating;
    /// <summary>
    /// Non-null while the delete confirmation is on screen, so that only one dialog is open at a
    /// time.
    /// </summary>
    ContentDialog? deleteDialog;

    public TimeView(PanelRoot root) : base(root)
    {
        listView = Ui.List();
        list = new(listView);

        formHost = new Border { Margin = new(12, 8, 12, 4) };
        todayTotal = Ui.Text("0m", 13, Microsoft.UI.Text.FontWeights.SemiBold);

        note = Ui.Field("What are you working on?");
        project = new("Project");
        task = new("Task");
        day = new() { MinHeight = 32 };
        time = new() { PlaceholderText = "0:00", Width = 80 };

        Root.Attach(PickerKind.TimeProject, project.Button);
        Root.Attach(PickerKind.TimeTask, task.Button);
        Root.Attach(PickerKind.TimeDay, day);
        AutomationProperties.SetName(time, "Time");
        Ui.Tabular(time);

        billable = new() { Content = "Billable", MinWidth = 0 };

        submit = Ui.Accent("Start timer", "\uE768", () => Model.SubmitTimeDraftAsync());
        formProblem = Ui.Problem("");

        note.TextChanged += (_, _) =>
        {
            // Text reaches the draft only when noteTie.Typed returns true for it.
            if (noteTie.Typed(note.Text)) Model.TimeDraft!.Note = note.Text;
        };
        time.TextChanged += (_, _) =>
        {
            if (timeTie.Typed(time.Text)) Model.TimeDraft!.TimeText = time.Text;
        };
        billable.Checked += (_, _) =>
        {
            // Without this guard, setting billable.IsChecked in RefreshForm would write the same
            // value straight back into the draft.
            if (!updating) Model.TimeDraft!.Billable = true;
        };
        billable.Unchecked += (_, _) =>
        {
            if (!updating) Model.TimeDraft!.Billable = false;
        };

        // Pressing Enter in either the note or the time box submits, the same as clicking the
        // button.
        Ui.OnEnter(note, () => Model.SubmitTimeDraftAsync());
        Ui.OnEnter(time, () => Model.SubmitTimeDraftAsync());

        timeCard = Card(Ui.Column(8,
            note,
            Pair(project.Button, task.Button),
            DayTimeBillable(day, time, billable),
            submit,
            formProblem));

        runningNote = Ui.Field("What are you working on?");
        runningProject = new("Project");
        runningTask = new("Task");
        runningDay = new() { MinHeight = 32, IsEnabled = false };
        runningClock = Ui.Text("0:00:00", 14);

        Root.Attach(PickerKind.RunningProject, runningProject.Button);
        Root.Attach(PickerKind.RunningTask, runningTask.Button);
        Ui.Tabular(runningClock);

        runningBillable = new() { Content = "Billable", MinWidth = 0 };
        // Both directions go through SetRunningBillable, which ignores changes made during a
        // refresh and changes that match the timer already.
        runningBillable.Checked += (_, _) => SetRunningBillable(true);
        runningBillable.Unchecked += (_, _) => SetRunningBillable(false);

        runningNote.TextChanged += (_, _) =>
        {
            if (!runningNoteTie.Typed(runningNote.Text)) return;
            if (Model.PrimaryTimer is { } entry)
                Model.RunningNote = (noteEntryId ?? entry.Id, runningNote.Text);
        };
        // The running note is saved on Enter and again when focus leaves the box.
        Ui.OnEnter(runningNote, SaveRunningNote);
        runningNote.LostFocus += (_, _) => SaveRunningNote();

        var stop = Ui.Critical("Stop timer", "\uE71A", StopRunning);

        runningCard = Card(Ui.Column(8,
            runningNote,
            Pair(runningProject.Button, runningTask.Button),
            DayTimeBillable(runningDay, ClockBox(runningClock), runningBillable),
            stop));

        // Making the form the list header lets it scroll away together with the entries.
        listView.Header = formHost;
        // More entries load automatically only while a cursor exists, no load is in flight and the
        // last load did not fail. After a failure, loading waits for the Load More row.
        LoadWhenNear(listView,
            () => Model.NextCursor != null && !Model.EntriesLoadingMore && !Model.EntriesMoreFailed,
            Model.LoadMoreEntriesAsync);
        Children.Add(listView);

        // What the list says when there is nothing in it. Hidden otherwise.
        empty = new Grid();
        empty.Children.Add(Ui.EmptyState("\uE823", "No time tracked yet"));
        // It lies on top of the list, so it must not take clicks or scrolling away from it.
        empty.IsHitTestVisible = false;
        // Aligned to the bottom, with a height set in Refresh, so that it fills only the space
        // below the form.
        empty.VerticalAlignment = VerticalAlignment.Bottom;
        Children.Add(empty);

        // Today's total.
        Ui.Tabular(todayTotal);
        footer = new Footer(root, Ui.Row(6, Ui.Caption("Today"), todayTotal), "Open Breeze");
        // Row 1 is the auto-sized row added below, which keeps the footer pinned beneath the
        // star-sized list row.
        Grid.SetRow(footer, 1);
        Children.Add(footer);

        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
    }

    // The field the user comes here to write in, when the form is on screen.
    public override Control? MainField => Model.PrimaryTimer == null && Model.CanTrackTime ? note : null;

    internal static Border Card(UIElement content) => new()
    {
        Child = content,
        Padding = new(12),
        CornerRadius = new(8),
        Background = Theme.Band,
        BorderBrush = Theme.BandEdge,
        BorderThickness = new(1),
    };

    internal static Grid Pair(UIElement left, UIElement right)
    {
        var grid = Ui.Columns(8, "*", "*");
        grid.Children.Add(Ui.At((FrameworkElement)left, 0));
        grid.Children.Add(Ui.At((FrameworkElement)right, 1));
        return grid;
    }

    static Grid DayTimeBillable(UIElement dayPart, UIElement timePart, CheckBox check)
    {
        // Column 2 is star-sized and left empty, which pushes the checkbox to the far right.
        var grid = Ui.Columns(8, "auto", "auto", "*", "auto");
        grid.Children.Add(Ui.At((FrameworkElement)dayPart, 0));
        grid.Children.Add(Ui.At((FrameworkElement)timePart, 1));
        grid.Children.Add(Ui.At(check, 3));
        return grid;
    }

    // A framed, non-editable clock field.
    static Border ClockBox(TextBlock clock) => new()
    {
        MinWidth = 96,
        Height = 32,
        Padding = new(11, 0, 10, 0),
        CornerRadius = new(4),
        Background = Theme.Field,
        BorderBrush = Theme.Border,
        BorderThickness = new(1),
        Child = Ui.Row(8, Ui.Dot(Theme.Recording, 7), clock),
    };

    // Nothing to list: no loaded entries, and no running timer other than the one shown above the list.
    bool IsEmpty => Model.EntriesLoaded && Model.Entries.Count == 0 &&
        Model.Running.All(e => e.Id == Model.PrimaryTimer?.Id);

    /// <summary>
    /// Rebuilds the form, the list, the empty state and the total from Model, then offers any
    /// pending delete. The finally block clears updating even if a step throws, because otherwise
    /// every later checkbox change would be ignored.
    /// </summary>
    public override void Refresh()
    {
        updating = true;
        try
        {
            RefreshForm();
            RefreshList();
            empty.Visibility = IsEmpty ? Visibility.Visible : Visibility.Collapsed;

            // Sized from the current layout on every refresh, so a header that shrinks leaves no gap.
            if (IsEmpty)
                empty.Height = Math.Max(
                    0,
                    ActualHeight - formHost.ActualHeight - footer.ActualHeight - 12);
            todayTotal.Text = Durations.Words(Model.TodayMinutes);
            footer.Refresh();
            // Running this on every refresh is what turns a deletion mark into a dialog.
            AskAboutDelete();
        }
        finally
        {
            updating = false;
        }
    }

    void RefreshForm()
    {
        // While a timer runs, the running card replaces the form and shows that timer's fields.
        // Assigning Child only when it differs avoids re-parenting the card on every refresh.
        if (Model.PrimaryTimer is { } timer)
        {
            if (formHost.Child != runningCard) formHost.Child = runningCard;
            var project = Model.FindProject(timer.Project?.Id);
            runningProject.Set(
                timer.Project?.Name,
                "Choose a project",
                Theme.HexBrush(project?.ColorText),
                timer.Project != null);
            runningTask.Set(timer.Card?.Name, "Choose a task");
            // The current time stands in when the start time is not known.
            runningDay.Content = Ui.DayName((timer.StartedAt ?? DateTimeOffset.Now).LocalDateTime);
            runningClock.Text = Durations.Clock(Model.ElapsedSeconds(timer));
            runningBillable.IsChecked = !timer.Notbillable;

            // The primary timer is a different entry from the one the note box was filled for. Any
            // pending note for the old entry is saved first, and a project or task picker still
            // open for it is closed, before the box is refilled from the new timer.
            if (noteEntryId != timer.Id)
            {
                if (noteEntryId != null)
                {
                    SaveRunningNote();
                    if (Model.OpenPicker is PickerKind.RunningProject or PickerKind.RunningTask)
                        Model.OpenPicker = null;
                }
                noteEntryId = timer.Id;
                runningNoteTie.Show(runningNote, timer.Description ?? "");
            }
            // A refresh while it is still being typed must not reset it.
            else if (runningNote.FocusState == FocusState.Unfocused && Model.RunningNote == null)
                runningNoteTie.Show(runningNote, timer.Description ?? "");
            return;
        }
        // No timer: forget the note's entry, so a later timer refills the box without a save.
        noteEntryId = null;

        // Without the right to track time there is no form.
        if (!Model.CanTrackTime)
        {
            formHost.Child = null;
            return;
        }

        if (formHost.Child != timeCard) formHost.Child = timeCard;
        var draft = Model.TimeDraft;
        var timeProject = Model.TimeProject;

        // The draft's values are pushed into the boxes through the ties, so text the user is
        // typing is not overwritten.
        noteTie.Show(note, draft.Note);
        timeTie.Show(time, draft.TimeText);
        billable.IsChecked = draft.Billable;
        this.project.Set(
            timeProject?.Name,
            "Choose a project",
            Theme.HexBrush(timeProject?.ColorText),
            timeProject != null);
        this.task.Set(draft.Task?.Name, "Choose a task");
        day.Content = Ui.DayName(draft.Day);
        AutomationProperties.SetName(day, $"Day: {Ui.DayName(draft.Day)}");

        // The same button either logs a fixed time or starts a timer, depending on draft.Logs. Its
        // label, icon and accessible name follow that choice.
        var starting = draft.Logs ? "Log time" : "Start timer";
        submit.Content = Ui.Row(8, Ui.Icon(draft.Logs ? "\uE710" : "\uE768", 12), new TextBlock { Text = starting });
        AutomationProperties.SetName(submit, starting);
        // While the draft is being sent, the button is disabled so it cannot be clicked again.
        submit.IsEnabled = !draft.IsSending;
        formProblem.Text = draft.Problem ?? "";
        formProblem.Visibility = draft.Problem == null ? Visibility.Collapsed : Visibility.Visible;
    }

    void SetRunningBillable(bool on)
    {
        if (updating) return;
        // Notbillable equal to on means the timer is in the opposite state. For example, checking
        // the box gives on = true; if Notbillable is true, notbillable = false is sent. If it is
        // already false, nothing is sent.
        if (Model.PrimaryTimer is { } timer && timer.Notbillable == on)
            _ = Model.UpdateAsync(timer, new Dictionary<string, object?> { ["notbillable"] = !on });
    }

    void SaveRunningNote() => Model.SaveRunningNote();

    void StopRunning()
    {
        // A note still pending for another entry is saved before the timer stops.
        if (Model.RunningNote is ({ } id, _) && id != Model.PrimaryTimer?.Id)
            SaveRunningNote();
        if (Model.PrimaryTimer is { } timer)
            _ = Model.StopAsync(timer);
    }

    void RefreshList()
    {
        // With nothing to show, the list is committed without adding any rows.
        if (IsEmpty) { list.Commit(); return; }
        var canTrack = Model.CanTrackTime;
        var editing = Model.EditingEntryId;

        foreach (var running in Model.Running)
        {
            if (running.Id == Model.PrimaryTimer?.Id)
                continue; // already above the list
            // Each key carries its kind as a prefix. An entry that moves from running to finished
            // changes from running-7 to finished-7, so a new row is built for it.
            list.Add($"running-{running.Id}", RowData(running, editing, canTrack),
                () => EntryRow(running, editing == running.Id));
        }
        foreach (var dayGroup in Model.Days)
        {
            var dayId = dayGroup.Id;
            // The header is keyed on its heading and completeness, so it is rebuilt only when one
            // of those changes. Its total is filled in by the tick that is returned with it.
            list.Add($"day-{dayId}", (dayGroup.Heading, dayGroup.Complete), () =>
            {
                var header = Ui.SectionHeading(dayGroup.Heading);
                // The section heading's second child is taken as the text that shows the day's
                // total.
                var total = (TextBlock)header.Children[1];
                // The day this header is for is looked up on each tick rather than held.
                return (Ui.HeadingItem(header), () =>
                    total.Text = Model.Days.FirstOrDefault(d => d.Id == dayId)?.Complete == true
                        ? Durations.Words(Model.Days.First(d => d.Id == dayId).TotalMinutes) : "");
            });

            foreach (var entry in dayGroup.Entries)
                list.Add($"finished-{entry.Id}", RowData(entry, editing, canTrack),
                    () => EntryRow(entry, editing == entry.Id));
        }

        // After the days. The count is part of the key, so each page gets a fresh row.
        if (Model.NextCursor != null)
            list.Add($"more-{Model.Entries.Count}", Model.EntriesMoreFailed,
                () => MoreRow(Model.EntriesMoreFailed, () =>
                {
                    // The failure flag is cleared before retrying, so that the automatic loader
                    // and the spinner can take over again.
                    Model.EntriesMoreFailed = false;
                    Model.LoadMoreEntriesAsync();
                }));

        list.Commit();
    }

    // What an entry row reads as: matched by key, so a refresh with an editor open changes nothing
    // the editor holds.
    object RowData(TimeEntry entry, int? editing, bool canTrack) => editing != entry.Id
        ? (entry, canTrack, Model.FindProject(entry.Project?.Id)?.ColorText)
        : ("editor", entry.Id);

    /// <summary>
    /// A failed load shows a clickable Load More that calls load. Otherwise a spinner row shows
    /// while the next page loads.
    /// </summary>
    public static ListViewItem MoreRow(bool failed, Action load)
    {
        if (failed)
        {
            var text = Ui.Text("Load More", 14, color: Theme.AccentText);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            return Ui.Item(text, load, 6);
        }
        return Ui.HeadingItem(new ProgressRing
        {
            IsActive = true,
            Width = 16,
            Height = 16,
            Margin = new(0, 10, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
    }

    (ListViewItem, Action?) EntryRow(TimeEntry entry, bool open)
    {
        // The entry being edited is shown as the inline editor instead of a summary row.
        if (open) return EntryEditor(entry);
        var (place, needsTask) = PlaceOf(entry);

        var grid = Ui.Columns(10, "auto", "*", "auto", "auto");
        var project = Model.FindProject(entry.Project?.Id);
        grid.Children.Add(Ui.At(
            entry.Project == null ? Ui.EmptyDot(8) : Ui.Dot(Theme.HexBrush(project?.ColorText), 8), 0));
        grid.Children.Add(Ui.At(Ui.Column(0,
            Ui.Text(entry.Title, 14, wrap: false),
            Ui.Text(place, 12, color: needsTask ? Theme.Warning : Theme.Secondary,
                wrap: false)), 1));

        Action? tick = null;
        ListViewItem item;
        // Only running rows get a tick, which rewrites their clock from the elapsed seconds each
        // time it is called. Finished rows show a fixed hours-and-minutes figure and return a null
        // tick.
        if (entry.IsRunning)
        {
            var clock = Ui.Text("", 14, Microsoft.UI.Text.FontWeights.SemiBold);
            Ui.Tabular(clock);
            grid.Children.Add(Ui.At(clock, 2));
            grid.Children.Add(Ui.At(Ui.Subtle("\uE71A", "Stop timer", () => Model.StopAsync(entry)), 3));
            tick = () => clock.Text = Durations.Clock(Model.ElapsedSeconds(entry));
            item = Ui.Item(grid, () => Open(entry), 6);
        }
        else
        {
            var again = Ui.Subtle("\uE768", "Start this again", () => Model.ContinueEntryAsync(entry));
            again.Visibility = Visibility.Collapsed;
            grid.Children.Add(Ui.At(again, 2));
            var hours = Ui.Text(Durations.HoursMinutes(entry.Minutes), 14);
            Ui.Tabular(hours);
            grid.Children.Add(Ui.At(hours, 3));
            item = Ui.Item(grid, () => Open(entry), 6);

            // Shown only while the pointer is over the row.
            item.PointerEntered += (_, _) =>
                again.Visibility = Model.CanTrackTime && PointerHover.IsOn
                    ? Visibility.Visible : Visibility.Collapsed;
            item.PointerExited += (_, _) => again.Visibility = Visibility.Collapsed;
        }
        item.ContextFlyout = EntryMenu(entry);
        AutomationProperties.SetName(item, $"{entry.Title}, {place}, {Durations.HoursMinutes(entry.Minutes)}");
        return (item, tick);
    }

    void Open(TimeEntry entry)
    {
        // Any open picker is closed before the entry is opened for editing.
        Model.OpenPicker = null;
        Model.OpenEntry(entry.Id);
    }

    // What an entry is placed under in the list: its project and task, flagged where one of the two
    // is missing and has to be added.
    static (string Text, bool NeedsTask) PlaceOf(TimeEntry entry)
    {
        // An entry under a project the user has left is never flagged as needing a task.
        if (entry.Restricted == true) return ("A project you are no longer in", false);

        var hasDescription = !string.IsNullOrEmpty(entry.Description);
        // Examples: project Web with task Login and a description gives "Web › Login"; with no
        // description it gives just "Web". Project Web with no task gives "Web · needs a task"
        // when there is a description, or "Needs a task" when there is not, and is flagged. No
        // project gives the last case, also flagged.
        return (entry.Project, entry.Card) switch
        {
            ({ } project, { } card) => (hasDescription ? $"{project.Name} › {card.Name}" : project.Name, false),
            ({ } project, null) => (hasDescription ? $"{project.Name} · needs a task" : "Needs a task", true),
            _ => ("Needs a project and a task", true),
        };
    }

    MenuFlyout EntryMenu(TimeEntry entry)
    {
        var menu = new MenuFlyout();
        // Running entries can only be stopped and are not edited from this menu. Finished entries
        // can be continued only with the right to track time. Delete is always offered.
        if (entry.IsRunning)
            menu.Items.Add(Ui.MenuItem("Stop", () => Model.StopAsync(entry), glyph: "\uE71A"));
        else if (Model.CanTrackTime)
            menu.Items.Add(Ui.MenuItem("Continue", () => Model.ContinueEntryAsync(entry), glyph: "\uE768"));
        if (!entry.IsRunning)
            menu.Items.Add(Ui.MenuItem("Edit", () => Model.OpenEntry(entry.Id)));
        if (entry.Card != null)
            menu.Items.Add(Ui.MenuItem("Open Task in Breeze", () => Model.OpenTask(entry), glyph: "\uE8A7"));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Delete only marks the entry. The dialog appears when AskAboutDelete runs on the next
        // Refresh.
        menu.Items.Add(Ui.MenuItem("Delete", () => Model.EntryToDelete = entry, glyph: "\uE74D"));
        return menu;
    }

    (ListViewItem, Action?) EntryEditor(TimeEntry entry)
    {
        // The draft is read once here to fill the controls. Each handler below reads
        // Model.EntryDraft again and skips its work when it is null, so edits always go to the
        // current draft and not to this snapshot.
        var draft = Model.EntryDraft;
        var noteBox = Ui.Field("What are you working on?");
        noteBox.Text = draft?.Note ?? "";
        noteBox.TextChanged += (_, _) =>
        {
            var d = Model.EntryDraft;
            if (d != null) d.Note = noteBox.Text;
        };
        Ui.OnEnter(noteBox, Model.SaveEntryDraft);
        noteBox.LostFocus += (_, _) => Model.SaveEntryDraft();

        var projectChoice = new Ui.Choice("Project");
        var taskChoice = new Ui.Choice("Task");
        Root.Attach(PickerKind.EntryProject, projectChoice.Button);
        Root.Attach(PickerKind.EntryTask, taskChoice.Button);

        // A restricted entry keeps its project and task.
        projectChoice.Button.IsEnabled = taskChoice.Button.IsEnabled = entry.Restricted != true;

        TextBlock? clock = null;
        DropDownButton? dayButton = null;
        TextBox? timeBox = null;

        UIElement placeSlot;
        UIElement timeSlot;
        // A running entry's day and duration cannot be edited: the day button is disabled and a
        // live clock takes the place of the time box.
        if (entry.IsRunning)
        {
            var running = new DropDownButton { Content = Ui.DayName((entry.StartedAt ?? DateTimeOffset.Now).LocalDateTime), IsEnabled = false, MinHeight = 32 };
            placeSlot = running;
            clock = Ui.Text("", 14);
            Ui.Tabular(clock);
            timeSlot = ClockBox(clock);
        }
        else
        {
            dayButton = new() { MinHeight = 32 };
            Root.Attach(PickerKind.EntryDay, dayButton);
            placeSlot = dayButton;
            timeBox = new() { PlaceholderText = "0:00", Width = 80, Text = draft?.TimeText ?? "" };
            AutomationProperties.SetName(timeBox, "Time");
            Ui.Tabular(timeBox);
            timeBox.TextChanged += (_, _) =>
            {
                var d = Model.EntryDraft;
                if (d != null) d.TimeText = timeBox.Text;
            };
            Ui.OnEnter(timeBox, Model.SaveEntryDraft);
            timeBox.LostFocus += (_, _) => Model.SaveEntryDraft();
            timeSlot = timeBox;
        }

        // IsChecked is set before the handlers are attached, so building the editor does not
        // trigger a save. With no draft the box starts checked.
        var billableBox = new CheckBox { Content = "Billable", MinWidth = 0, IsChecked = draft?.Billable ?? true };

        void Bill(bool on)
        {
            var d = Model.EntryDraft;
            // Returning when the value is unchanged avoids a save when the checkbox only mirrors
            // the draft.
            if (d is null || d.Billable == on) return;
            d.Billable = on;
            Model.SaveEntryDraft();
        }
        billableBox.Checked += (_, _) => Bill(true);
        billableBox.Unchecked += (_, _) => Bill(false);

        var delete = Ui.Subtle("\uE74D", "Delete this time entry",
            () => Model.EntryToDelete = entry, 14);

        var editor = Ui.Columns(8, "auto", "auto", "*", "auto", "auto");
        editor.Children.Add(Ui.At((FrameworkElement)placeSlot, 0));
        editor.Children.Add(Ui.At((FrameworkElement)timeSlot, 1));
        editor.Children.Add(Ui.At(billableBox, 3));
        editor.Children.Add(Ui.At(delete, 4));

        var card = Card(Ui.Column(8, noteBox, Pair(projectChoice.Button, taskChoice.Button), editor));

        // Focus goes to the note once the card is in the tree; calling Focus earlier would come
        // too soon.
        card.Loaded += (_, _) => noteBox.Focus(FocusState.Programmatic);

        var item = Ui.Item(card, null, 4);
        item.Padding = new(0, 4, 0, 4);
        // The tick, run on every commit, fills the project, task and day from the current draft and
        // updates the running clock.
        return (item, () =>
        {
            if (clock != null) clock.Text = Durations.Clock(Model.ElapsedSeconds(entry));
            if (Model.EntryDraft is not { } d) return;
            var project = Model.FindProject(d.ProjectId);
            projectChoice.Set(project?.Name, "Choose a project", Theme.HexBrush(project?.ColorText), project != null);
            taskChoice.Set(d.Task?.Name, "Choose a task");
            if (dayButton != null) dayButton.Content = Ui.DayName(d.Day);
        });
    }

    // Asks before deleting the entry marked for deletion. One dialog at a time: ShowAsync throws while
    // another is already up. The mark is cleared on every path, so the same entry is not asked about
    // again and again.
    async void AskAboutDelete()
    {
        // Nothing happens until the view has a XamlRoot. The mark is kept, so a later refresh asks
        // once the view is in the window.
        if (Model.EntryToDelete is not { } entry || deleteDialog != null || XamlRoot == null) return;
        deleteDialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete this time entry?",
            Content = "It can’t be brought back.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ActualTheme,
        };
        try
        {
            var result = await deleteDialog.ShowAsync();
            // The mark is cleared before the delete is awaited, so refreshes during the delete do
            // not ask again.
            Model.EntryToDelete = null;
            if (result == ContentDialogResult.Primary) await Model.DeleteAsync(entry);
        }
        catch (Exception ex)
        {
            Log.Write($"delete dialog: {ex.Message}");
            Model.EntryToDelete = null;
        }
        finally { deleteDialog = null; }
    }

    /// <summary>
    /// On detach the keyed list is reset.
    /// </summary>
    public override void Detach() => list.Reset();
}
