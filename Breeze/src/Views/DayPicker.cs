/*
 * Writes a chosen day to the edited entry, which is then saved, or to the manual time draft, then
 * closes. The calendar opens on the day that target currently holds.
 */
using Breeze.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Breeze.Views;

/// <summary>Picks the day a manual time entry or an existing entry records, with Today and Yesterday shortcuts.</summary>
internal sealed class DayPicker : Picker
{
    private readonly PickerKind kind;
    private readonly CalendarView calendar = new()
    {
        SelectionMode = CalendarViewSelectionMode.Single,
        IsTodayHighlighted = true,
        BorderThickness = new Thickness(0),
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private bool updating;

    public DayPicker(PanelRoot root, PickerKind kind) : base(root)
    {
        this.kind = kind;

        var today = Ui.Standard("Today", () => Pick(DateTime.Today));
        var yesterday = Ui.Standard("Yesterday", () => Pick(DateTime.Today.AddDays(-1)));
        var shortcuts = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(12, 12, 12, 0),
            Children = { today, yesterday },
        };

        updating = true;
        calendar.SelectedDates.Add(new DateTimeOffset(Chosen));
        // Sets both the selection and the display date, so the month shown contains the chosen
        // day.
        calendar.SetDisplayDate(new DateTimeOffset(Chosen));
        updating = false;

        calendar.SelectedDatesChanged += (_, args) =>
        {
            // A change that only removes a date, with nothing added, picks nothing.
            if (updating || args.AddedDates.Count == 0) return;
            Pick(args.AddedDates[0].Date);
        };

        Children.Add(Ui.Column(4, shortcuts, calendar));
    }

    private DateTime Chosen =>
        kind == PickerKind.EntryDay ? Model.EntryDraft?.Day ?? DateTime.Today : Model.TimeDraft.Day;

    /// <summary>
    /// Nothing to redraw, because the picker closes after any pick.
    /// </summary>
    public override void Refresh() { }

    private void Pick(DateTime day)
    {
        if (kind == PickerKind.EntryDay)
        {
            if (Model.EntryDraft is { } entry) entry.Day = day;
            // The entry draft is saved straight away, while the time draft only has its day set.
            Model.SaveEntryDraft();
        }
        else Model.TimeDraft.Day = day;
        Close();
    }
}
