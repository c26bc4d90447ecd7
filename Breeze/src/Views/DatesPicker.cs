/*
 * The other half of DatesPicker: Draw shows the draft's start and end in the pickers, with the
 * updating flag raised so the pickers' own change handlers ignore what it sets.
 */
namespace Breeze.Views;

sealed partial class DatesPicker
{
    void Draw()
    {
        var task = Model.Draft;
        updating = true;
        try
        {
            startDate.Date = task.StartDate is { } start ? new DateTimeOffset(start) : null;
            dueDate.Date = task.DueDate is { } due ? new DateTimeOffset(due) : null;
            startTime.SelectedTime = task.StartTime is { } s ? TimeSpan.FromMinutes(s) : null;
            dueTime.SelectedTime = task.DueTime is { } d ? TimeSpan.FromMinutes(d) : null;
            clearStart.Visibility = task.StartDate is null ? Visibility.Collapsed : Visibility.Visible;
            clearDue.Visibility = task.DueDate is null ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { updating = false; }
    }
}
