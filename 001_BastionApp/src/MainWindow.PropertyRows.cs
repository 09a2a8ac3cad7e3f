/*
 * Builds two control trees in code whose content comes only from bindings against the DataContext:
 * a labelled parameter editor and a compact pin row. Neither method keeps state, so each call
 * returns a fresh tree that takes its values from whatever DataContext it gets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Bastion.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// All three editors sit in the panel at once, and the IsText, IsChoice and IsBool flags choose
    /// which ones show, so the data item must set these flags consistently.
    /// </summary>
    private static Control BuildParameterEditor()
    {
        var panel = new StackPanel
        {
            Spacing = 2.0,
            Margin = new Thickness(0.0, 2.0, 0.0, 4.0)
        };

        var label = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF9A9AA3u)
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(label);

        var textEditor = new TextBox
        {
            FontSize = 12
        };
        // The text box and the combo box both bind two-way to Value, so while either is visible,
        // an edit writes straight back to the same property.
        textEditor.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        textEditor.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
        panel.Children.Add(textEditor);

        var choiceEditor = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 12
        };
        choiceEditor.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        choiceEditor.Bind(ComboBox.SelectedItemProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        choiceEditor.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
        panel.Children.Add(choiceEditor);

        var toggleEditor = new CheckBox
        {
            Content = "On",
            FontSize = 12
        };
        // The check box uses BoolValue rather than Value, so the data item has to supply a
        // separate boolean property for toggles.
        toggleEditor.Bind(CheckBox.IsCheckedProperty, new Binding("BoolValue") { Mode = BindingMode.TwoWay });
        toggleEditor.Bind(Visual.IsVisibleProperty, new Binding("IsBool"));
        panel.Children.Add(toggleEditor);

        var description = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF63636Bu),
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // Hides the description line when the text is null or empty, so parameters without a
        // description leave no blank gap.
        description.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(description);

        return panel;
    }

    private static Control BuildPinRow()
    {
        // The first and last columns size to their text, and the name in the middle column takes
        // the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var number = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF4DA3E0u),
            Margin = new Thickness(0.0, 0.0, 4.0, 0.0)
        };
        // Wraps the number in brackets; for example, Number 3 shows as "[3]". The number stays in
        // column 0 because Grid.SetColumn is not called.
        number.Bind(TextBlock.TextProperty, new Binding("Number") { StringFormat = "[{0}]" });
        grid.Children.Add(number);

        var name = new TextBlock
        {
            FontSize = 11.5
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var net = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF22C55Eu)
        };
        Grid.SetColumn(net, 2);
        // Shows "NC" when the Net path cannot be resolved from the data item.
        net.Bind(TextBlock.TextProperty, new Binding("Net") { FallbackValue = "NC" });
        grid.Children.Add(net);

        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1F1F23u),
            CornerRadius = new CornerRadius(3.0),
            Padding = new Thickness(5.0, 3.0, 5.0, 3.0),
            Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
            Child = grid
        };
    }
}
