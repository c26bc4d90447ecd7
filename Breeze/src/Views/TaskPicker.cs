/*
 * Lists tasks for a time draft, a running timer or an edited entry, writes the picked task back,
 * then closes. The constructor starts loading the target project's tasks. An empty search shows
 * recent tasks and then the downloaded tasks under their stage headings. Typing runs a delayed API
 * search whose results Refresh draws. Refresh redraws only when the search mode, the found ids,
 * the downloaded count or the number of loading projects changes.
 */
using Breeze.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using System.Threading;

namespace Breeze.Views;

/// <summary>Picks a task for the time draft, a running timer or an entry being edited. Empty: the
/// recent tasks, then that project's downloaded tasks grouped by stage; typing searches the API.</summary>
internal sealed class TaskPicker : Picker
{
    private readonly PickerKind kind;
    private readonly ListView list = ChoiceList(ListViewSelectionMode.Single, 340);
    private readonly TextBox search;
    private readonly int? timerId;
    /// <summary>
    /// Source for the latest search; each newer keystroke cancels it.
    /// </summary>
    private CancellationTokenSource? pending;
    private IReadOnlyList<LookupCard> found = [];
    private List<TaskRef> flat = [];
    private string drawn = "-";

    public TaskPicker(PanelRoot root, PickerKind kind) : base(root)
    {
        this.kind = kind;
        timerId = Model.PrimaryTimer?.Id;
        search = SearchField("Search tasks by name or #ID", list, () => { if (flat.Count > 0) Pick(flat[0]); });
        search.TextChanged += (_, _) => _ = FindSoonAsync();
        list.ItemClick += (_, args) => { if (Ui.TagOf(list, args.ClickedItem) is TaskRef t) Pick(t); };
        Layout(search, list);
        if (ProjectId is { } projectId) _ = Model.LoadTasksAsync(projectId);
    }

    public override void FocusInput() => search.Focus(FocusState.Programmatic);

    private int? ProjectId => kind switch
    {
        PickerKind.RunningTask => Model.Running.FirstOrDefault(e => e.Id == timerId)?.Project?.Id,
        PickerKind.EntryTask => Model.EntryDraft?.ProjectId,
        _ => Model.TimeDraft.ProjectId,
    };

    private bool Searching => search.Text.Trim().Length > 0;

    /// <summary>Waits 250ms after the last keystroke, then runs the API search; stale
    /// results, arriving after a newer keystroke, are discarded.</summary>
    private async Task FindSoonAsync()
    {
        pending?.Cancel();
        var cancel = pending = new CancellationTokenSource();
        // A cleared box drops the old results and redraws at once, with no delay.
        if (!Searching) { found = []; Refresh(); return; }
        try
        {
            // A keystroke within 250ms cancels this delay, which throws OperationCanceledException
            // and is caught below, so typing "ab" quickly searches only for "ab".
            await Task.Delay(250, cancel.Token);
            var result = await Model.FindTasksAsync(search.Text, ProjectId);
            // A search that finishes after a newer keystroke has cancelled it is dropped, so older
            // results never replace newer ones.
            if (cancel.IsCancellationRequested) return;
            found = result;
            Refresh();
        }
        catch (OperationCanceledException) { }
    }

    public override void Refresh()
    {
        var projectId = ProjectId;
        var downloaded = projectId is { } id ? Model.ProjectTasks.GetValueOrDefault(id) : null;
        // Includes the loading count, so the list redraws when a project's tasks finish
        // downloading and the spinner gives way to the stages.
        var key = $"{Searching}|{string.Join(",", found.Select(f => f.Id))}|{downloaded?.Count}|{Model.LoadingTasks.Count}";
        if (key == drawn) return;
        drawn = key;

        list.Items.Clear();
        if (Searching)
        {
            flat = [.. found.Select(c => new TaskRef(c.Id, c.Name, c.ProjectId))];
            for (var i = 0; i < found.Count; i++)
                list.Items.Add(Choice(found[i].Name, flat[i], null, projectId is null ? found[i].ProjectName : null, true));
            if (found.Count == 0) list.Items.Add(Ui.HeadingItem(Note("No tasks found")));
            return;
        }
        var recent = Model.RecentTasks(projectId);
        var groups = new List<(Stage Stage, List<BoardCard> Cards)>();
        var project = Model.FindProject(projectId);
        if (project is not null && downloaded is not null)
            foreach (var stage in project.Stages)
            {
                // Stages follow the project's own order. Empty stages are left out, and cards
                // whose stage id matches none of the stages are not listed.
                var cards = downloaded.Where(c => c.StageId == stage.Id).ToList();
                if (cards.Count > 0) groups.Add((stage, cards));
            }
        // flat lists recent tasks, then staged cards, in row order, so Enter picks the top row; a
        // card without its own project id takes the picker's project.
        flat = [.. recent, .. groups.SelectMany(g => g.Cards.Select(c => new TaskRef(c.Id, c.Name, c.ProjectId ?? projectId)))];
        if (recent.Count > 0)
        {
            list.Items.Add(Heading("Recent"));
            foreach (var t in recent)
                list.Items.Add(Choice(t.Name, t, null, projectId is null ? Model.FindProject(t.ProjectId)?.Name : null, true));
        }
        // The spinner shows only while this project is in LoadingTasks and nothing has been
        // downloaded for it yet.
        if (projectId is int loading && downloaded is null && Model.LoadingTasks.Contains(loading))
            list.Items.Add(Ui.HeadingItem(new ProgressRing { IsActive = true, Width = 16, Height = 16, Margin = new Thickness(8) }));
        foreach (var (stage, cards) in groups)
        {
            list.Items.Add(Heading(stage.Name));
            foreach (var card in cards)
                list.Items.Add(Choice(card.Name, new TaskRef(card.Id, card.Name, card.ProjectId ?? projectId), null));
        }
        // With no project and no recent tasks the list would be empty, so a hint is shown instead.
        if (projectId is null && recent.Count == 0)
            list.Items.Add(Ui.HeadingItem(Note("Search for a task, or choose a project first.")));
    }

    private void Pick(TaskRef task)
    {
        switch (kind)
        {
            case PickerKind.RunningTask:
                if (Model.Running.FirstOrDefault(e => e.Id == timerId) is { } timer) _ = Model.SetRunningAsync(timer, task); break;
            case PickerKind.EntryTask: Model.SetEntryTask(task); break;
            default: Model.SetTimeTask(task); break;
        }
        Close();
    }
}
