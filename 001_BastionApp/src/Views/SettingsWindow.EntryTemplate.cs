/*
 * Sets up the settings window and builds a single-row entry view, with a bold name followed by a
 * smaller, differently coloured detail, both bound to the current data context.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace Bastion.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow() => InitializeComponent();

    private static Control BuildEntry()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12d,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFE4E4E7))
        };
        // The binding path is resolved against the inherited DataContext, so the text updates when
        // that object's Name changes.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(name);

        var detail = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF4DA3E0))
        };
        // StringFormat wraps the value, so a Detail of "beta" shows as "(beta)".
        detail.Bind(TextBlock.TextProperty, new Binding("Detail") { StringFormat = "({0})" });
        panel.Children.Add(detail);

        return panel;
    }
}
