using System;
using System.Globalization;
using Bastion.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bastion.App.ViewModels.Panels;

/// <summary>
/// One parameter of the selected part in the Properties panel. It reads and writes the part's
/// Parameters entry directly, so an edit is in the document at once; a yes/no parameter (its
/// default is a bool) gets a check box, everything else a text box.
/// </summary>
public sealed class ParameterEditorItem : ObservableObject
{
    private readonly ComponentInstance _component;
    private readonly Action _changed;
    private readonly object? _default;

    public ParameterEditorItem(ComponentInstance component, string key, object? defaultValue, Action changed)
    {
        _component = component;
        _changed = changed;
        _default = defaultValue;
        Label = key;
        IsBool = defaultValue is bool;
    }

    public string Label { get; }

    /// <summary>No catalog entry lists allowed values, so no parameter is a choice yet.</summary>
    public string[] Options { get; } = [];
    public string? Description => null;
    public bool IsBool { get; }
    public bool IsChoice => Options.Length > 0;
    public bool IsText => !IsBool && !IsChoice;

    /// <summary>The part's own value, or the catalog default the simulation uses when it has none.</summary>
    public string Value
    {
        get => Convert.ToString(_component.Parameters.TryGetValue(Label, out var v) ? v : _default, CultureInfo.InvariantCulture) ?? "";
        set
        {
            if (Value == value) return;
            // A number typed into the box is stored as a number, as the catalog's defaults are,
            // unless the catalog's default is text (a DevEUI of digits only stays text).
            _component.Parameters[Label] = _default is not string && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d
                : value ?? "";
            OnPropertyChanged();
            OnPropertyChanged(nameof(BoolValue));
            _changed();
        }
    }

    public bool BoolValue
    {
        get => _component.Parameters.TryGetValue(Label, out var v) && v is bool b
            ? b
            : Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (BoolValue == value) return;
            _component.Parameters[Label] = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Value));
            _changed();
        }
    }
}
