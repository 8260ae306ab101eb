using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TelleNor.Core.Selection;
using TelleNor.Core.Serialization;
using TelleNor.Core.Setups;

namespace TelleNor.Addin.Windows.Main;

/// <summary>A stored value with the text a list shows for it.</summary>
public sealed class LabelOption
{
    public LabelOption(string value, string label) { Value = value; Label = label; }
    public string Value { get; }
    public string Label { get; }
    public override string ToString() => Label;
}

/// <summary>One saved setup in the setup list.</summary>
public sealed class LegendSetupChoice
{
    public LegendSetupChoice(LegendSetup setup)
    {
        Setup = setup;
        var data = setup.ToJsonObject();
        Id = JsonValues.Text(data["id"]);
        Name = JsonValues.Text(data["name"]);
    }

    public string Id { get; }
    public string Name { get; }
    public LegendSetup Setup { get; }
    public override string ToString() => Name;
}

/// <summary>Filter conditions joined by OR; the groups themselves are joined by AND.</summary>
public sealed class FilterGroupViewModel : ObservableObject
{
    private bool _showAndSeparator;
    public ObservableCollection<FilterConditionViewModel> Conditions { get; } = new();
    public bool ShowAndSeparator { get => _showAndSeparator; set => SetProperty(ref _showAndSeparator, value); }
}

/// <summary>One filter condition: parameter, operator and value; every edit calls Changed.</summary>
public sealed class FilterConditionViewModel : ObservableObject
{
    private LabelOption? _parameter, _operator;
    private string _value = "", _joinLabel = "";

    public FilterConditionViewModel(ObservableCollection<LabelOption> parameters, ObservableCollection<LabelOption> operators)
    {
        Parameters = parameters;
        Operators = operators;
        _operator = operators.FirstOrDefault(o => o.Value == "contains") ?? operators.FirstOrDefault();
    }

    public ObservableCollection<LabelOption> Parameters { get; }
    public ObservableCollection<LabelOption> Operators { get; }
    public ObservableCollection<string> ValueOptions { get; } = new();
    public Action? Changed { get; set; }
    public LabelOption? Parameter { get => _parameter; set { if (SetProperty(ref _parameter, value)) Changed?.Invoke(); } }
    public LabelOption? Operator { get => _operator; set { if (SetProperty(ref _operator, value)) Changed?.Invoke(); } }
    public string Value { get => _value; set { if (SetProperty(ref _value, value ?? "")) Changed?.Invoke(); } }
    public string JoinLabel { get => _joinLabel; set => SetProperty(ref _joinLabel, value); }

    /// <summary>
    /// The rule the condition stands for, as TypeFilter.ActiveGroups reads a stored one: null while
    /// it names no parameter, or has no value for an operator that needs one.
    /// </summary>
    public FilterRule? Rule()
    {
        var key = Parameter?.Value ?? "";
        if (key.Length == 0) key = (Parameter?.Label ?? "").Trim();
        var op = Operator?.Value ?? "contains";
        if (key.Length == 0 || (Value.Trim().Length == 0 && !TypeFilter.NeedsNoValue(op))) return null;
        return new FilterRule(key, new TypeFilter().FromPythonOperator(op), Value);
    }
}
