/*
 * Shows the assignable people as a multi-select list, ticked from the draft's assignee or
 * subscriber set, and writes each tick change straight back to that set. Draw rebuilds the rows on
 * every keystroke, and the constructor draws once. Enter does nothing here.
 */
using Breeze.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Immutable;
using System.Linq;

namespace Breeze.Views;

/// <summary>A tickable list of the people that can be assigned to a kanban draft, filtered by
/// name or e-mail as you type. The same class picks either assignees or subscribers. Ticking
/// and unticking update the draft as you go.</summary>
internal sealed class PeoplePicker : Picker
{
    private readonly bool subscribers;
    private readonly ListView list = ChoiceList(ListViewSelectionMode.Multiple, 340);
    private readonly TextBox search;
    /// <summary>
    /// Set while Draw rebuilds the rows, so the selection changes caused by clearing and re-ticking
    /// are not written back to the draft.
    /// </summary>
    private bool updating;

    public PeoplePicker(PanelRoot root, bool subscribers) : base(root)
    {
        this.subscribers = subscribers;
        var count = Model.AssignablePeople.Count;
        search = SearchField(count == 1 ? "Search 1 person" : $"Search {count} people", list, () => { });
        search.TextChanged += (_, _) => Draw();
        list.SelectionChanged += (_, args) =>
        {
            if (updating) return;
            // Starts from the stored set, not from the visible ticks, so people hidden by the
            // filter keep their state; for example, {3, 7} with 5 ticked and 3 unticked becomes
            // {5, 7}.
            var set = Chosen;
            foreach (var item in args.AddedItems.OfType<ListViewItem>())
                if (item.Tag is int id) set = set.Add(id);
            foreach (var item in args.RemovedItems.OfType<ListViewItem>())
                if (item.Tag is int id) set = set.Remove(id);
            Chosen = set;
        };
        Layout(search, list);
        AutomationProperties.SetName(this, subscribers ? "Subscribers" : "Assign to");
        Draw();
    }

    public override void FocusInput() => search.Focus(FocusState.Programmatic);

    private ImmutableHashSet<int> Chosen
    {
        // The immutable set is replaced as a whole through the setter, never changed in place.
        get => subscribers ? Model.Draft.SubscriberIds : Model.Draft.AssigneeIds;
        set
        {
            if (subscribers) Model.Draft.SubscriberIds = value;
            else Model.Draft.AssigneeIds = value;
        }
    }

    public override void Refresh() { } // Draw redraws the list only as you type

    private void Draw()
    {
        updating = true;
        try
        {
            var query = search.Text.Trim();
            list.Items.Clear();
            foreach (var user in Model.AssignablePeople.Where(u =>
                query.Length == 0 || u.Name.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
                                  || (u.Email ?? "").Contains(query, System.StringComparison.CurrentCultureIgnoreCase)))
            {
                // The row whose id matches Model.Me is labelled "you".
                var item = Choice(user.Name, user.Id, Ui.Avatar(user, 20), user.Id == Model.Me?.Id ? "you" : null);
                list.Items.Add(item);
                if (Chosen.Contains(user.Id)) list.SelectedItems.Add(item);
            }
        }
        finally { updating = false; }
    }
}
