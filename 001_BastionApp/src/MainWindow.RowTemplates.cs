/*
 * Builds item views in code for the main window: each method returns a new control tree whose text
 * and button properties are bound by name to whatever item becomes its DataContext, so one call
 * yields the view for one item. Pin entries show a part and pin, entry rows show a title,
 * description and shortcut, and toolbar buttons hand their item to the window's command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Bastion.App.Commands;
using Bastion.App.ViewModels;
using Bastion.App.ViewModels.Panels;
using Bastion.App.Services;

namespace Bastion.App;

public partial class MainWindow : Window
{
    private static Control BuildPinEntry()
    {
        var border = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1F1F23u),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(0, 2, 0, 2)
        };

        // The star column lets the part text take the spare width, so the pin stays pushed to the
        // right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        border.Child = grid;

        var partText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF4DA3E0u)
        };
        // The format wraps the bound value, so a Part of "U1" shows as "Part: U1".
        partText.Bind(TextBlock.TextProperty, new Binding("Part") { StringFormat = "Part: {0}" });
        grid.Children.Add(partText);

        var pinText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF9A9AA3u)
        };
        Grid.SetColumn(pinText, 1);
        pinText.Bind(TextBlock.TextProperty, new Binding("Pin") { StringFormat = "Pin: {0}" });
        grid.Children.Add(pinText);

        return border;
    }

    /// <summary>
    /// Only the panel is returned; the toolbar buttons are built one per item by
    /// BuildToolbarButton.
    /// </summary>
    private static Panel BuildToolbarPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
    }

    private static Control BuildToolbarButton()
    {
        var button = new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 12
        };
        button.Classes.Add("toolbar");
        // An empty binding path binds to the item itself, so the button shows the whole data item
        // as its content.
        button.Bind(ContentControl.ContentProperty, new Binding());
        // The command is looked up on the enclosing Window's DataContext, not on the item, so it
        // resolves only once the button is inside a Window.
        button.Bind(Button.CommandProperty, new Binding("DataContext.Commands.ExecuteCommand")
        {
            RelativeSource = new RelativeSource
            {
                Mode = RelativeSourceMode.FindAncestor,
                AncestorType = typeof(Window)
            }
        });
        // Passing the item as the parameter tells the single shared command which toolbar entry
        // was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Control BuildEntryRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(2, 3, 2, 3)
        };

        var titleText = new TextBlock
        {
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFFE4E4E7u),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The title sits in the star column, so it takes the spare width while the description and
        // shortcut are sized to their text.
        Grid.SetColumn(titleText, 1);
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(titleText);

        var descriptionText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF63636Bu),
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(descriptionText, 2);
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        grid.Children.Add(descriptionText);

        var shortcutText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF3A3A42u),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(shortcutText, 3);
        shortcutText.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
        grid.Children.Add(shortcutText);

        return grid;
    }
}
