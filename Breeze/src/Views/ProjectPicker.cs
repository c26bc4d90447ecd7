/*
 * Lists projects for one of four targets chosen by kind, writes the picked project back to the
 * matching draft or running timer, then closes. The search box and the list feed Refresh and Pick.
 * Refresh rebuilds the rows and keeps flat in the same order, so Enter picks the top row. The
 * timer id is captured when the picker opens, so a timer pick goes to that timer, and only if it
 * is still running.
 */
using Breeze.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;

namespace Breeze.Views;

/// <summary>Picks a project for the time draft, a running timer, an entry being edited, or a kanban task draft.
/// Empty search shows the recently used projects first (not for a card), then the full list grouped by client;
/// typing switches to search. Shows every project, with no cap.</summary>
internal sealed class ProjectPicker : Picker
{
    private readonly PickerKind kind;
    private readonly ListView list = ChoiceList(ListViewSelectionMode.Single, 340);
    private readonly TextBox search;
    private readonly int? timerId;
    private List<Project> flat = [];
    /// <summary>
    /// Key of the last drawn state; "-" has no "|" and so never equals a built key, which makes the
    /// first Refresh always draw.
    /// </summary>
    private string drawn = "-";

    public ProjectPicker(PanelRoot root, PickerKind kind) : base(root)
    {
        this.kind = kind;
        timerId = Model.PrimaryTimer?.Id;
        var count = Model.Projects.Count;
        search = SearchField(count == 1 ? "Search 1 project" : $"Search {count} projects", list,
                             () => { if (flat.Count > 0) Pick(flat[0]); });
        search.TextChanged += (_, _) => Refresh();
        list.ItemClick += (_, args) => { if (Ui.TagOf(list, args.ClickedItem) is Project p) Pick(p); };
        Layout(search, list);
    }

    public override void FocusInput() => search.Focus(FocusState.Programmatic);

    private int? ChosenId => kind switch
    {
        PickerKind.TimeProject => Model.TimeDraft.ProjectId,
        PickerKind.RunningProject => Model.Running.FirstOrDefault(e => e.Id == timerId)?.Project?.Id,
        PickerKind.EntryProject => Model.EntryDraft?.ProjectId,
        _ => Model.Draft.ProjectId,
    };

    public override void Refresh()
    {
        var query = search.Text.Trim();
        var drawnKey = $"{query}|{ChosenId}|{string.Join(",", Model.Projects.Select(p => $"{p.Id}:{p.Name}:{p.ColorText}"))}";
        // Skips the rebuild unless the trimmed query, the chosen project or the projects themselves
        // changed, so repeated Refresh calls leave the current rows alone.
        if (drawnKey == drawn) return;
        drawn = drawnKey;

        list.Items.Clear();
        if (query.Length > 0)
        {
            flat = Model.Projects.Where(p => p.Name.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)).ToList();
            AddRows(flat);
            if (flat.Count == 0) list.Items.Add(Ui.HeadingItem(Note("No projects found")));
            return;
        }
        // A card draft gets no Recent section, so its list starts straight with the grouped
        // projects.
        var recent = kind != PickerKind.TaskProject ? Model.RecentProjects : (IReadOnlyList<Project>)[];
        var sections = Model.ProjectSections;
        // flat follows the row order, so Enter picks the first recent project, or the first
        // grouped one when there are none.
        flat = [.. recent, .. sections.SelectMany(s => s.Projects)];
        if (recent.Count > 0)
        {
            list.Items.Add(Heading("Recent"));
            AddRows(recent);
        }
        foreach (var (title, projects) in sections)
        {
            if (title is not null) list.Items.Add(Heading(title));
            else if (recent.Count > 0) list.Items.Add(Heading("Projects"));
            AddRows(projects);
        }
    }

    private void AddRows(IEnumerable<Project> projects)
    {
        foreach (var p in projects)
        {
            var item = Choice(p.Name, p, Ui.Dot(Theme.HexBrush(p.ColorText)));
            list.Items.Add(item);
            // A project listed under Recent and again under its client is highlighted only on its
            // first row, because SelectedItem is set only while it is still null.
            if (p.Id == ChosenId && list.SelectedItem is null) list.SelectedItem = item;
        }
    }

    private void Pick(Project project)
    {
        switch (kind)
        {
            case PickerKind.TimeProject: Model.SetTimeProject(project); break;
            case PickerKind.RunningProject:
                if (Model.Running.FirstOrDefault(e => e.Id == timerId) is { } timer)
                    _ = Model.SetRunningAsync(timer, project); break;
            case PickerKind.EntryProject: Model.SetEntryProject(project); break;
            default: Model.SetDraftProject(project); break;
        }
        Close();
    }
}
