namespace Ixrito.Markup;

public sealed partial class RecordForm
{
    /// <summary>
    /// Whether a control holds an answer — the test behind required notes, Save's gate, an
    /// enabling driver and a presence predicate. Empty and unanswered are the same thing: a text
    /// is answered when it holds more than blanks, a toggle when it is on, a list when it holds an
    /// entry, a pick when something is picked.
    /// </summary>
    private static bool HasValue(UiElement control) => control switch
    {
        CheckBox check => check.IsChecked,
        TokenBox tokens => tokens.Tokens.Count > 0,
        PostalCodePicker picker => picker.SelectedList.Tokens.Count > 0,
        DatePicker date => date.SelectedDate is not null,
        EndpointPicker endpoint => endpoint.Value is not null,
        ScaleTable scale => scale.Value.Count > 0,
        TextBlock statement => !string.IsNullOrWhiteSpace(statement.Text),
        _ => !string.IsNullOrWhiteSpace(ValueText(control)),
    };
}
