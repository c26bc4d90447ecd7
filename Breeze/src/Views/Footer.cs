/*
 * The strip pinned at the bottom of a side: what the side sums up on the left, a spinner while the
 * model is busy, and a link that opens the web app (or what the side gives).
 */
namespace Breeze.Views;

internal sealed class Footer : Grid
{
    readonly PanelRoot root;
    readonly ProgressRing busy = new() { Width = 14, Height = 14, IsActive = false };

    public Footer(PanelRoot root, UIElement content, string link, Action? open = null)
    {
        this.root = root;
        Padding = new Thickness(14, 4, 8, 4);
        BorderBrush = Theme.Divider;
        BorderThickness = new Thickness(0, 1, 0, 0);
        ColumnSpacing = 8;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(content);
        Children.Add(busy.At(1));
        var button = new HyperlinkButton { Content = link };
        button.Click += (_, _) => (open ?? (() => root.Model.OpenBreeze()))();
        Children.Add(button.At(2));
    }

    public void Refresh() => busy.IsActive = root.Model.IsBusy;
}
