using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Bastion.Core.Education;

namespace Bastion.App.Views;

/// <summary>
/// The item templates and panels the code-built layout (LessonsWindow.Layout) asks for. The lesson
/// window has no markup, so InitializeComponent builds the layout in code.
/// </summary>
public partial class LessonsWindow
{
    private void InitializeComponent() => BuildLayout();

    /// <summary>A browser row: the title, with category and level underneath.</summary>
    private static IDataTemplate CreateLessonItemTemplate() => new FuncDataTemplate<PhysicsLesson>((_, _) => new StackPanel
    {
        Spacing = 1,
        Margin = new Thickness(0, 2, 0, 2),
        Children =
        {
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(PhysicsLesson.Title)),
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5,
                Foreground = Solid(0xFFE4E4E7),
                TextWrapping = TextWrapping.Wrap
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new MultiBinding
                {
                    StringFormat = "{0}  {1}",
                    Bindings = { new Binding(nameof(PhysicsLesson.Category)), new Binding(nameof(PhysicsLesson.Level)) }
                },
                FontSize = 11,
                Foreground = Solid(0xFF63636B)
            }
        }
    });

    /// <summary>Formulas read best in the fixed-width font, one per dark box.</summary>
    private IDataTemplate CreateEquationTemplate()
    {
        var mono = this.FindResource("MonoFont") as FontFamily;
        return new FuncDataTemplate<string>((_, _) => new Border
        {
            Background = Solid(0xFF101013),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 0, 4),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                FontFamily = mono ?? FontFamily.Default,
                FontSize = 13,
                Foreground = Solid(0xFF86EFAC),
                TextWrapping = TextWrapping.Wrap
            }
        });
    }

    private static IDataTemplate CreateMechanicsPointTemplate() => MarkedLine("•", 0xFFA855F7, 0xFF9A9AA3);

    private static IDataTemplate CreateMistakeTemplate() => MarkedLine("✗", 0xFFE5534B, 0xFFD4D4D8);

    private static IDataTemplate CreateTryItStepTemplate() => MarkedLine("▸", 0xFF3FB979, 0xFFD4D4D8);

    /// <summary>A text line behind a coloured marker; the lists of mechanics, mistakes and steps share it.</summary>
    private static IDataTemplate MarkedLine(string marker, uint markerArgb, uint textArgb) =>
        new FuncDataTemplate<string>((_, _) => new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,*"),
            Margin = new Thickness(0, 0, 0, 4),
            Children =
            {
                new TextBlock { Text = marker, FontSize = 12, Foreground = Solid(markerArgb) },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding(),
                    FontSize = 12,
                    Foreground = Solid(textArgb),
                    LineHeight = 17,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        });

    /// <summary>The question is the expander's header, so the answer stays hidden until opened.</summary>
    private static IDataTemplate CreateCheckQuestionTemplate() => new FuncDataTemplate<QuizQuestion>((_, _) =>
    {
        var expander = new Expander();
        expander.Bind(Expander.HeaderProperty, new Binding(nameof(QuizQuestion.Question)));
        expander.Margin = new Thickness(0, 0, 0, 4);
        expander.HorizontalAlignment = HorizontalAlignment.Stretch;
        expander.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var answer = new TextBlock();
        expander.Content = answer;
        answer.Bind(TextBlock.TextProperty, new Binding(nameof(QuizQuestion.Answer)));
        answer.FontSize = 13;
        answer.Foreground = new ImmutableSolidColorBrush(Color.FromArgb(255, 212, 212, 216));
        answer.LineHeight = 19;
        // Wrapping keeps a long answer inside the expander's stretched width instead
        // of widening the window.
        answer.TextWrapping = TextWrapping.Wrap;
        return expander;
    });

    private static ITemplate<Panel?> CreateRelatedComponentsPanel() => WrapPanelTemplate();

    private static ITemplate<Panel?> CreateExampleCircuitsPanel() => WrapPanelTemplate();

    private static ITemplate<Panel?> CreateNextLessonsPanel() => WrapPanelTemplate();

    /// <summary>
    /// Horizontal wrap panel for item buttons; the right and bottom margins of 6 on each
    /// button give the gaps between wrapped rows and columns.
    /// </summary>
    private static ITemplate<Panel?> WrapPanelTemplate() => new FuncTemplate<Panel?>(() =>
    {
        var panel = new WrapPanel();
        // Set at Template priority so a style or local value on the panel can still
        // override the orientation.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// Builds one item button; Content and CommandParameter both bind to the item itself,
    /// so the clicked component id is what PlaceAssociatedComponentCommand receives.
    /// </summary>
    private static IDataTemplate CreateRelatedComponentTemplate() => new FuncDataTemplate<string>((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("toolbar");
        // A TextBlock, not the string: a button takes a string's first "_" for an access key
        // and hides it (std:power_rail_5v, rc_low_pass_filter.eda.json).
        button.Content = new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        // The item template's DataContext is the item, so the command is looked up on the
        // enclosing Window's DataContext via FindAncestor; without the RelativeSource the
        // path would resolve against the item and find nothing.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PlaceAssociatedComponentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Margin = new Thickness(0, 0, 6, 6);
        button.FontSize = 11.5;
        button.Padding = new Thickness(8, 4, 8, 4);
        ToolTip.SetTip(button, "Click to place this component on canvas");
        return button;
    });

    /// <summary>
    /// Same shape as the place button, but sends the item to AskToOpenExampleCommand, which asks
    /// before the example replaces the circuit.
    /// </summary>
    private static IDataTemplate CreateExampleCircuitTemplate() => new FuncDataTemplate<string>((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("toolbar");
        button.Content = new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        button.Bind(Button.CommandProperty, new Binding("DataContext.AskToOpenExampleCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Margin = new Thickness(0, 0, 6, 6);
        button.Padding = new Thickness(8, 4, 8, 4);
        ToolTip.SetTip(button, "Open this circuit on the canvas");
        return button;
    });

    /// <summary>
    /// A related lesson opens by id, which also clears the filters so that it shows in the list.
    /// </summary>
    private static IDataTemplate CreateNextLessonTemplate() => new FuncDataTemplate<PhysicsLesson>((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("toolbar");
        button.Bind(ContentControl.ContentProperty, new Binding(nameof(PhysicsLesson.Title)));
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenRelatedLessonCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding(nameof(PhysicsLesson.Id)));
        button.Margin = new Thickness(0, 0, 6, 6);
        button.Padding = new Thickness(8, 4, 8, 4);
        return button;
    });
}
