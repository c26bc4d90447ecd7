/*
 * Keeps a ListView's rows by key: a row is built again only when the data it was built from
 * changes, so rows that stay keep their state (focus, hover, an open editor). Each row may come
 * with a tick, run on every commit, which the panel's refreshes make once a second.
 */
namespace Breeze.Views;

/// <summary>The rows of a list by key, rebuilt only when their data changes.</summary>
internal sealed class KeyedList(ListView list)
{
    sealed record Row(object Data, ListViewItem Item, Action? Tick);

    Dictionary<string, Row> rows = [];
    Dictionary<string, Row> next = [];
    readonly List<Row> order = [];

    /// <summary>Adds the row for this key: the one built before if its data is equal, else a new one.</summary>
    public void Add(string key, object data, Func<(ListViewItem Item, Action? Tick)> build)
    {
        if (!rows.TryGetValue(key, out var row) || !Equals(row.Data, data))
        {
            var (item, tick) = build();
            row = new Row(data, item, tick);
        }
        next[key] = row;
        order.Add(row);
    }

    public void Add(string key, object data, Func<ListViewItem> build) => Add(key, data, () => (build(), null));

    /// <summary>Puts the rows added since the last commit on screen in their order, then ticks them.</summary>
    public void Commit()
    {
        (rows, next) = (next, rows);
        next.Clear();
        var items = list.Items;
        for (var i = 0; i < order.Count; i++)
        {
            var item = order[i].Item;
            if (i < items.Count && ReferenceEquals(items[i], item)) continue;
            var at = items.IndexOf(item);
            if (at > i) items.RemoveAt(at);
            items.Insert(i, item);
        }
        while (items.Count > order.Count) items.RemoveAt(items.Count - 1);
        foreach (var row in order) row.Tick?.Invoke();
        order.Clear();
    }

    /// <summary>Forgets every row, so the next commit builds them all.</summary>
    public void Reset()
    {
        rows.Clear();
        order.Clear();
        list.Items.Clear();
    }
}
