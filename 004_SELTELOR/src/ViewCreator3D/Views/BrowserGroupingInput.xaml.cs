/*
 * Lets the user pick a browser grouping parameter and its value. The selected parameter's kind
 * decides whether a free text box or a list of choices is shown. LoadParameters fills the list and
 * restores the remembered keys. ValueChanged fires once per load, once per parameter switch, and
 * for each edit that reaches Input_Changed. The two flags silence events caused by the code's own
 * assignments.
 */
using System.Windows;
using System.Windows.Controls;
using SELTELOR.ViewCreator3D.Planning;

namespace SELTELOR.ViewCreator3D.Views;

public partial class BrowserGroupingInput : UserControl
{
    private const string NoParameter = "<Do not set>";
    private bool _loading;
    private bool _changingParameter;
    private string? _rememberedParameterKey;
    private string? _rememberedChoiceKey;
    public BrowserGroupingInput() => InitializeComponent();
    public event RoutedEventHandler? ValueChanged;
    public BrowserGroupingParameter? SelectedParameter => ParameterBox.SelectedItem as BrowserGroupingParameter;
    public BrowserGroupingChoice? SelectedChoice => ParameterChoiceBox.SelectedItem as BrowserGroupingChoice;
    public string TextValue { get => ParameterValueBox.Text; set => ParameterValueBox.Text = value; }

    public void LoadParameters(IEnumerable<BrowserGroupingParameter> items, string? parameterKey, string? legacyParameterName, string? textValue, string? choiceKey)
    {
        _loading = true;
        try
        {
            _rememberedParameterKey = parameterKey;
            _rememberedChoiceKey = choiceKey;
            // When the placeholder is picked, SelectedParameter is null. The text box then stays
            // visible but disabled, and the choice list is hidden.
            var choices = new List<object> { NoParameter };
            choices.AddRange(items);
            ParameterBox.ItemsSource = choices;
            TextValue = textValue ?? string.Empty;
            // A saved key always decides. Only when the key is null is the match made by name: key
            // null and legacy name "Phase" selects the parameter named "Phase". With no match, the
            // placeholder is selected.
            ParameterBox.SelectedItem = (object?)choices.OfType<BrowserGroupingParameter>().FirstOrDefault(p => parameterKey is not null ? p.Key == parameterKey : p.Name == legacyParameterName)
                ?? NoParameter;
        }
        finally
        {
            _loading = false;
        }
        NotifyChanged();
    }

    private void ParameterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against this event arriving before the named controls have been assigned.
        if (ParameterValueBox is null || ParameterChoiceBox is null) return;
        _changingParameter = true;
        try
        {
            var parameter = SelectedParameter;
            bool choice = parameter is { Kind: not BrowserParameterKind.Text };
            ParameterValueBox.Visibility = choice ? Visibility.Collapsed : Visibility.Visible;
            ParameterValueBox.IsEnabled = parameter is not null;
            ParameterChoiceBox.Visibility = choice ? Visibility.Visible : Visibility.Collapsed;
            ParameterChoiceBox.ItemsSource = parameter?.Choices;
            // The preference order is: the remembered choice, but only on the remembered
            // parameter; then the parameter's default choice; then its first choice.
            ParameterChoiceBox.SelectedItem = parameter?.Choices.FirstOrDefault(c => parameter.Key == _rememberedParameterKey && c.Key == _rememberedChoiceKey)
                ?? parameter?.Choices.FirstOrDefault(c => c.Key == parameter.DefaultChoiceKey) ?? parameter?.Choices.FirstOrDefault();
        }
        finally
        {
            _changingParameter = false;
        }
        NotifyChanged();
    }

    private void Input_Changed(object sender, RoutedEventArgs e) => NotifyChanged();

    private void NotifyChanged()
    {
        // Assignments made during a load or a parameter switch raise nothing, so each of those
        // operations reports one change when it finishes.
        if (!_loading && !_changingParameter) ValueChanged?.Invoke(this, new RoutedEventArgs());
    }
}
