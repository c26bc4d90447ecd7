/*
 * The base of the panel's sides. A side is a grid that PanelRoot shows under the tabs, redraws from
 * the model through Refresh, and lets go of through Detach when another side takes its place.
 */
namespace Breeze.Views;

/// <summary>One side of the panel (Time, Tasks, Inbox, Search).</summary>
internal abstract class SideView : Grid
{
    protected SideView(PanelRoot root) => Root = root;

    public PanelRoot Root { get; }
    public AppModel Model => Root.Model;

    /// <summary>The field the user comes to this side to write in, if any.</summary>
    public virtual Control? MainField => null;

    /// <summary>Rewrites the side from the model; called on each model change and each second.</summary>
    public abstract void Refresh();

    /// <summary>Called when the side is taken off screen.</summary>
    public virtual void Detach() { }

    /// <summary>Runs <paramref name="load"/> when the list is scrolled near its end and <paramref name="can"/> allows it.</summary>
    protected static void LoadWhenNear(ListView list, Func<bool> can, Func<Task> load)
    {
        var hooked = false;
        list.Loaded += (_, _) =>
        {
            if (hooked || Ui.ScrollerOf(list) is not { } scroller) return;
            hooked = true;
            scroller.ViewChanged += (_, _) =>
            {
                // Two screens of rows are enough warning for the next page to arrive in time.
                if (scroller.ScrollableHeight - scroller.VerticalOffset < 2 * scroller.ViewportHeight && can()) _ = load();
            };
        };
    }
}
