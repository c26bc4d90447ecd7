/*
 * The Tasks side: the draft form for a new task (name, description, where it goes, people, dates,
 * status, tags, estimate, colour, the project's custom fields, subscribers) over the list of tasks
 * added, newest first. Refresh rewrites the form and the list from Model; the fields write back to
 * Model.Draft as the user types, and the pickers open from the field buttons through Root.Attach.
 */
namespace Breeze.Views;

internal sealed class TasksView : SideView
{
    readonly ListView listView;
    readonly KeyedList list;
    readonly TextBox name;
    readonly TextBox description;
    readonly Ui.Choice project = new("Project");
    readonly Ui.Choice swimlane = new("Swimlane");
    readonly Ui.Choice stage = new("List");
    readonly Ui.Choice assign = new("Assign", "\uE77B");
    readonly Ui.Choice subscribe = new("Subscribers", "\uE8F2");
    readonly Ui.Choice dates = new("Dates", "\uE787");
    readonly Ui.Choice status = new("Status");
    readonly Ui.Choice tags = new("Tags", "\uE8EC");
    readonly Ui.Choice estimate = new("Estimate", "\uE916");
    readonly Ui.Choice color = new("Colour");
    readonly StackPanel custom = new() { Spacing = 8 };
    readonly List<Ui.Choice> customChoices = [];
    readonly StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly Button add;
    readonly TextBlock problem = Ui.Problem("");
    readonly Ui.TextTie nameTie = new();
    readonly Ui.TextTie descriptionTie = new();
    string customKey = "-";
    int focusRequest;

    public TasksView(PanelRoot root) : base(root)
    {
        listView = Ui.List();
        list = new(listView);
        focusRequest = Model.FocusRequest;

        name = Ui.Field("Task name");
        description = Ui.Field("Description", multiline: true);
        name.TextChanged += (_, _) => { if (nameTie.Typed(name.Text)) Model.Draft.Name = name.Text; };
        description.TextChanged += (_, _) => { if (descriptionTie.Typed(description.Text)) Model.Draft.Description = description.Text; };
        name.OnEnter(() => Model.AddTaskAsync());

        Root.Attach(PickerKind.TaskProject, project.Button);
        Root.Attach(PickerKind.Swimlane, swimlane.Button);
        Root.Attach(PickerKind.List, stage.Button);
        Root.Attach(PickerKind.Assign, assign.Button);
        Root.Attach(PickerKind.Subscribe, subscribe.Button);
        Root.Attach(PickerKind.Dates, dates.Button);
        Root.Attach(PickerKind.Status, status.Button);
        Root.Attach(PickerKind.Tags, tags.Button);
        Root.Attach(PickerKind.Estimate, estimate.Button);
        Root.Attach(PickerKind.Color, color.Button);

        add = Ui.Accent("Add task", "\uE710", () => Model.AddTaskAsync());

        var form = TimeView.Card(Ui.Column(8,
            name, description,
            TimeView.Pair(project.Button, stage.Button), swimlane.Button,
            TimeView.Pair(assign.Button, subscribe.Button),
            TimeView.Pair(dates.Button, status.Button),
            TimeView.Pair(tags.Button, estimate.Button),
            TimeView.Pair(color.Button, new Border()),
            custom, chips, add, problem));
        form.Margin = new(12, 8, 12, 4);
        listView.Header = form;
        LoadWhenNear(listView,
            () => Model.AddedCursor != null && !Model.AddedLoadingMore && !Model.AddedMoreFailed,
            Model.LoadMoreAddedAsync);
        Children.Add(listView);
    }

    public override Control? MainField => name;

    public override void Refresh()
    {
        RefreshForm();
        RefreshList();
        // The model asks for the name again after each send.
        if (Model.FocusRequest != focusRequest)
        {
            focusRequest = Model.FocusRequest;
            name.Focus(FocusState.Programmatic);
        }
    }

    void RefreshForm()
    {
        var draft = Model.Draft;
        var where = Model.DraftProject;
        nameTie.Show(name, draft.Name);
        descriptionTie.Show(description, draft.Description);

        // A task already added keeps its place; only its details can still be sent.
        project.Button.IsEnabled = swimlane.Button.IsEnabled = stage.Button.IsEnabled = draft.AddedCardId == null;
        project.Set(where?.Name, "Choose a project", Theme.HexBrush(where?.ColorText), where != null);
        stage.Set(where?.Stages.FirstOrDefault(s => s.Id == draft.StageId)?.Name, "Choose a list");
        swimlane.Set(where?.Swimlanes.FirstOrDefault(s => s.Id == draft.SwimlaneId)?.Name, "No swimlane");
        swimlane.Button.Visibility = where is { Swimlanes.Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;

        assign.Set(Names(draft.AssigneeIds), "Assign");
        subscribe.Set(Names(draft.SubscriberIds), "Subscribers");
        dates.Set(DatesText(draft), "Dates");
        var chosenStatus = Model.TaskStatuses.FirstOrDefault(s => s.Id == draft.StatusId);
        status.Set(chosenStatus?.Name, "Status", Theme.HexBrush(chosenStatus?.Color), chosenStatus != null);
        tags.Set(draft.TagNames.Count == 0 ? null : string.Join(", ", draft.TagNames.Order()), "Tags");
        estimate.Button.Visibility = Model.CanSeeEstimates ? Visibility.Visible : Visibility.Collapsed;
        estimate.Set(draft.EstimateMinutes is { } minutes ? Durations.Words(minutes) : null, "Estimate");
        color.Set(draft.Color, "Colour", Theme.HexBrush(draft.Color), draft.Color != null);
        RefreshCustom(draft);

        // Who and which tags, as they will look on the task.
        chips.SetChildren(new UIElement[] { Ui.AvatarStack(draft.AssigneeIds.Order().Select(id => Model.FindUser(id)).OfType<TeamUser>()) }
            .Concat(draft.TagNames.Order().Select(n => Ui.TagChip(n, Model.Tags.FirstOrDefault(t => t.Name == n)?.Color))));
        chips.Visibility = draft.AssigneeIds.Count + draft.TagNames.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        add.IsEnabled = !draft.IsSending;
        problem.Text = draft.Problem ?? "";
        problem.Visibility = draft.Problem == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One button for each custom field of the project, built again when the fields change.</summary>
    void RefreshCustom(TaskDraft draft)
    {
        var fields = Model.DraftCustomFields;
        var key = string.Join(",", fields.Select(f => f.Id));
        if (key != customKey)
        {
            customKey = key;
            custom.Children.Clear();
            customChoices.Clear();
            foreach (var field in fields)
            {
                var choice = new Ui.Choice(field.Name);
                Root.Attach(PickerKind.Custom, choice.Button, field);
                custom.Children.Add(choice.Button);
                customChoices.Add(choice);
            }
        }
        for (var i = 0; i < fields.Count; i++)
            customChoices[i].Set(draft.CustomValues.GetValueOrDefault(fields[i].Id) is { Length: > 0 } value ? value : null, fields[i].Name);
    }

    string? Names(IEnumerable<int> ids)
    {
        var names = ids.Select(id => Model.FindUser(id)).OfType<TeamUser>().Select(u => u.Id == Model.Me?.Id ? "You" : u.Name).ToList();
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    static string? DatesText(TaskDraft draft)
    {
        string? Part(DateTime? day, int? minutes) =>
            day is { } d ? Dates.Short(d) + (minutes is { } m ? " " + Dates.TimeText(m) : "") : null;
        var (start, due) = (Part(draft.StartDate, draft.StartTime), Part(draft.DueDate, draft.DueTime));
        return start != null && due != null ? $"{start} – {due}" : start ?? (due != null ? "Due " + due : null);
    }

    void RefreshList()
    {
        if (Model.Added.Count > 0)
            list.Add("heading", "Added", () => Ui.HeadingItem(Ui.SectionHeading("Added")));
        foreach (var card in Model.Added)
            list.Add($"card-{card.Id}", (card, Model.JustAddedId == card.Id), () => CardRow(card));
        if (Model.AddedCursor != null)
            list.Add($"more-{Model.Added.Count}", Model.AddedMoreFailed,
                () => TimeView.MoreRow(Model.AddedMoreFailed, () =>
                {
                    Model.AddedMoreFailed = false;
                    _ = Model.LoadMoreAddedAsync();
                }));
        list.Commit();
    }

    ListViewItem CardRow(AddedCard card)
    {
        var grid = Ui.Columns(10, "*", "auto");
        grid.Children.Add(Ui.Column(0,
            Ui.Text(card.Name, 14),
            Ui.PlaceText([card.ProjectName ?? "", card.SwimlaneName ?? "", card.StageName ?? ""])).At(0));
        var copy = Ui.Subtle("\uE71B", "Copy link", () => Model.CopyLink(card));
        grid.Children.Add(copy.At(1));
        var item = Ui.Item(grid, () => Model.Open(card));
        // The card the last add created or patched is marked.
        if (Model.JustAddedId == card.Id) item.Background = Theme.AccentSoft;
        var menu = new MenuFlyout();
        menu.Items.Add(Ui.MenuItem("Open in Breeze", () => Model.Open(card), glyph: "\uE8A7"));
        menu.Items.Add(Ui.MenuItem("Copy link", () => Model.CopyLink(card), glyph: "\uE71B"));
        item.ContextFlyout = menu;
        AutomationProperties.SetName(item, $"{card.Name}, {card.Place}");
        return item;
    }
}
