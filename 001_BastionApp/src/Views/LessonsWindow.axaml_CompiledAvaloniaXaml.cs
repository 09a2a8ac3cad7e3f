/*
 * Factory methods build the item and panel controls used in the lessons window's templates:
 * toolbar-style buttons, horizontal wrap panels and a lesson expander. The serviceProvider
 * argument is never read. Each button takes its label from its own data context but reaches past
 * it with a FindAncestor binding to a command on the enclosing Window's DataContext. The bound
 * item itself, or for the back button its label text, becomes the command parameter, so one shared
 * command serves every generated button.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Bastion.App.Views
{
    public partial class LessonsWindow : Window
    {
        private partial class XamlClosure_11
        {
            public static object Build_7(IServiceProvider serviceProvider)
            {
                // Builds one button per item; the item is both the label and the parameter passed
                // to PlaceComponentCommand.
                var button = new Button();
                button.Classes.Add("toolbar");
                button.Bind(ContentControl.ContentProperty, new Binding());
                // FindAncestor to the Window is needed because the button's own DataContext is the
                // item, which does not hold the command; without it the command binding would
                // resolve against the item and the button would do nothing.
                button.Bind(Button.CommandProperty, new Binding("DataContext.PlaceComponentCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Margin = new Thickness(0, 0, 6, 6);
                button.FontSize = 11.5;
                button.Padding = new Thickness(8, 4, 8, 4);
                ToolTip.SetTip(button, "Click to place this component on canvas");
                return button;
            }

            public static object Build_8(IServiceProvider serviceProvider)
            {
                var panel = new WrapPanel();
                // Template priority lets a local value set on the panel still replace the
                // horizontal orientation.
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object Build_9(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("toolbar");
                // Same pattern as the place-component button, but the item is passed to
                // OpenProjectCommand instead.
                button.Bind(ContentControl.ContentProperty, new Binding());
                button.Bind(Button.CommandProperty, new Binding("DataContext.OpenProjectCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Margin = new Thickness(0, 0, 6, 6);
                button.Padding = new Thickness(8, 4, 8, 4);
                ToolTip.SetTip(button, "Open this circuit on the canvas");
                return button;
            }

            public static object Build_10(IServiceProvider serviceProvider)
            {
                var expander = new Expander();
                // The header shows CurrentLesson and the body shows CurrentDescription, both read
                // from the expander's data context.
                expander.Bind(Expander.HeaderProperty, new Binding("CurrentLesson"));
                expander.Margin = new Thickness(0, 0, 0, 4);
                expander.HorizontalAlignment = HorizontalAlignment.Stretch;
                expander.HorizontalContentAlignment = HorizontalAlignment.Stretch;

                var description = new TextBlock();
                expander.Content = description;
                description.Bind(TextBlock.TextProperty, new Binding("CurrentDescription"));
                description.FontSize = 13;
                // Alpha 255 makes the light grey text fully opaque.
                description.Foreground = new ImmutableSolidColorBrush(Color.FromArgb(255, 212, 212, 216));
                description.LineHeight = 19;
                description.TextWrapping = TextWrapping.Wrap;
                return expander;
            }

            public static object Build_11(IServiceProvider serviceProvider)
            {
                var panel = new WrapPanel();
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object Build_12(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("toolbar");
                // Label and parameter both bind to BackButtonText, so BackCommand receives the
                // exact text shown on the button.
                button.Bind(ContentControl.ContentProperty, new Binding("BackButtonText"));
                button.Bind(Button.CommandProperty, new Binding("DataContext.BackCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                button.Bind(Button.CommandParameterProperty, new Binding("BackButtonText"));
                button.Margin = new Thickness(0, 0, 6, 6);
                button.Padding = new Thickness(8, 4, 8, 4);
                return button;
            }
        }
    }
}
