/*
 * The pickers of the task draft that pick one thing from a short list (swimlane, list, status, a
 * select field's option), and the one for a custom field's value, which is checked as it is typed
 * with the rule and the message AddTaskAsync uses.
 */
using Microsoft.UI.Xaml.Media;

namespace Breeze.Views;

/// <summary>Picks one of a few options and closes.</summary>
internal sealed class OptionPicker : Picker
{
    public OptionPicker(PanelRoot root, string? chosen, IEnumerable<(string Label, Brush? Dot, Action Pick)> options) : base(root)
    {
        var list = ChoiceList(ListViewSelectionMode.Single);
        foreach (var (label, dot, pick) in options)
        {
            var item = Choice(label, pick, dot is null ? null : Ui.Dot(dot));
            list.Items.Add(item);
            if (label == chosen) list.SelectedItem = item;
        }
        list.ItemClick += (_, args) =>
        {
            if (Ui.TagOf(list, args.ClickedItem) is not Action pick) return;
            pick();
            Close();
        };
        Children.Add(list);
    }

    public override void Refresh() { }
}

/// <summary>The value of one custom field of the draft: one of its options, or typed.</summary>
internal sealed class CustomPicker : Picker
{
    readonly TextBox? field;

    public CustomPicker(PanelRoot root, CustomField custom) : base(root)
    {
        if (custom.FieldType == "select")
        {
            var options = (custom.Options ?? []).Select(o => (o, (Brush?)null, (Action)(() => Set(custom, o))));
            Children.Add(new OptionPicker(root, Model.Draft.CustomValues.GetValueOrDefault(custom.Id),
                options.Prepend(("None", null, () => Set(custom, "")))));
            return;
        }
        field = new TextBox
        {
            Header = custom.Name,
            Margin = new Thickness(12),
            PlaceholderText = custom.FieldType == "date" ? "YYYY-MM-DD" : custom.FieldType == "text" ? "" : "A number",
            Text = Model.Draft.CustomValues.GetValueOrDefault(custom.Id) ?? "",
        };
        var problem = Ui.Problem("");
        problem.Margin = new Thickness(12, 0, 12, 12);
        void Check()
        {
            var valid = AppModel.CustomValueIsValid(field.Text, custom.FieldType);
            problem.Text = valid ? "" : custom.FieldType == "date" ? $"{custom.Name}: a date as YYYY-MM-DD." : $"{custom.Name}: a number.";
            problem.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        }
        field.TextChanged += (_, _) =>
        {
            Set(custom, field.Text);
            Check();
        };
        field.OnEnter(() => { if (AppModel.CustomValueIsValid(field.Text, custom.FieldType)) Close(); });
        Check();
        Children.Add(Ui.Column(0, field, problem));
    }

    void Set(CustomField custom, string value) =>
        Model.Draft.CustomValues = value.Trim().Length == 0
            ? Model.Draft.CustomValues.Remove(custom.Id)
            : Model.Draft.CustomValues.SetItem(custom.Id, value);

    public override void FocusInput() => field?.Focus(FocusState.Programmatic);

    public override void Refresh() { }
}
