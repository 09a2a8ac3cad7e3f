/*
 * Builds the lessons window entirely in code: it sets up the window itself, then a three-row grid
 * holding a header, a two-pane body and a footer. The body puts a lesson browser (search box,
 * category picker, lesson list, status line) beside a scrolling detail pane, with a thin rule
 * between them. Lesson text, lists, visibility flags and button commands come from bindings on the
 * window's data context. Search text, category and lesson selection flow back to that context
 * two-way. The methods here only decide layout and styling. The detail pane's sections all read
 * from SelectedLesson, and the whole pane disappears while no lesson is selected.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace Bastion.App.Views;

public partial class LessonsWindow : Window
{
    /// <summary>
    /// Called once to fill the window. It sets the window-level properties first, then assigns
    /// Content built from the three section builders. Because the theme brushes are read with
    /// FindResource at this point, those resources must already be reachable from the window or the
    /// application when this runs.
    /// </summary>
    private void BuildLayout()
    {
        Title = "Physics & Electricity Academy — Bastion EDA";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Bastion.App/Assets/bastion.ico")));
        // 1050x720 is only the starting size. The minimum width keeps the detail column usable
        // next to the fixed browser column: 850 wide minus 36 of outer margin, 340 for the browser
        // and 12 for the gutter leaves about 462 for details.
        Width = 1050;
        Height = 720;
        MinWidth = 850;
        MinHeight = 550;
        // CenterOwner positions the window relative to the owner window it is shown with.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource searches the window's own resources and then the application's. The `as
        // IBrush` cast turns a missing key, or a resource that is not a brush, into null instead
        // of throwing.
        Background = this.FindResource("AppBgBrush") as IBrush;
        // Children that set no Foreground of their own inherit this brush.
        Foreground = this.FindResource("AppTextPrimaryBrush") as IBrush;

        // Row heights are Auto, star, Auto, so the header and footer size to their content and the
        // body gets all the remaining height. Each builder sets its own Grid.Row (0, 1, 2), so the
        // order of the children list does not decide placement.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(18),
            Children =
            {
                BuildHeader(),
                BuildBody(),
                BuildFooter()
            }
        };
    }

    /// <summary>
    /// The uint is packed as 0xAARRGGBB, so every value passed here with a 0xFF prefix is fully
    /// opaque. Each call creates a new immutable brush rather than sharing one.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Shared caption style for the detail and AI section titles. The text is shown exactly as
    /// given, so the upper-case look comes from the callers' strings. Font size defaults to 11.5,
    /// and only the core concept caption passes 12.
    /// </summary>
    private static TextBlock SectionHeader(string text, uint argb, double fontSize = 11.5) => new TextBlock
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        FontSize = fontSize,
        Foreground = Solid(argb),
        LetterSpacing = 0.8
    };

    /// <summary>
    /// Header row: the columns are Auto, star, Auto, so the icon tile and the badge size to their
    /// content. The title stack stretches between them, which pushes the badge to the right edge.
    /// </summary>
    private Control BuildHeader()
    {
        // The bottom margin of 14 is the gap between the header and the body.
        return new Border
        {
            [Grid.RowProperty] = 0,
            Margin = new Thickness(0, 0, 0, 14),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Border
                    {
                        // A 38x38 tile centres a 22x22 path whose geometry comes from the
                        // Icon.Academy resource. If that key is missing, Data is null and the tile
                        // shows no glyph. The icon class lets window styles target this path.
                        Background = Solid(0xFF4DA3E0),
                        CornerRadius = new CornerRadius(6),
                        Width = 38,
                        Height = 38,
                        Margin = new Thickness(0, 0, 12, 0),
                        Child = new Avalonia.Controls.Shapes.Path
                        {
                            Classes = { "icon" },
                            Data = this.FindResource("Icon.Academy") as Geometry,
                            Width = 22,
                            Height = 22,
                            Stroke = Solid(0xFF08080A),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "PHYSICS & ELECTRICITY ACADEMY",
                                FontWeight = FontWeight.Bold,
                                FontSize = 15,
                                Foreground = Solid(0xFFE4E4E7),
                                LetterSpacing = 0.8
                            },
                            new TextBlock
                            {
                                Text = "Governing physical laws, circuit theory, mathematical equations, and real-world engineering rules of thumb.",
                                FontSize = 12,
                                Foreground = Solid(0xFF9A9AA3)
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        Background = Solid(0xFF101013),
                        BorderBrush = Solid(0xFF17171B),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(8, 4, 8, 4),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "Open-Source Curriculum (CC BY 4.0 / DSL)",
                            FontSize = 11.5,
                            Foreground = Solid(0xFF4DA3E0)
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Body row: the columns are 340, 12 and star. The browser keeps a fixed 340 width, the 12-wide
    /// gutter holds a 1-wide centred rule, and the details take whatever width is left.
    /// </summary>
    private Control BuildBody()
    {
        return new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("340,12,*"),
            Children =
            {
                BuildLessonBrowser(),
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Width = 1,
                    Background = Solid(0xFF17171B),
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                BuildLessonDetails()
            }
        };
    }

    /// <summary>
    /// Left pane: the rows are Auto, Auto, star, Auto, so the search row and category picker keep
    /// their natural height, the status line sits at the bottom, and the lesson list gets the
    /// leftover height. ListBox brings its own scroll viewer, so a long list scrolls inside that
    /// row. The category ComboBox binds SelectedCategory two-way, and the list shows whatever
    /// FilteredLessons holds.
    /// </summary>
    private Control BuildLessonBrowser()
    {
        return new Border
        {
            [Grid.ColumnProperty] = 0,
            Background = Solid(0xFF101013),
            BorderBrush = this.FindResource("AppBorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Children =
                {
                    new Grid
                    {
                        // The search box takes the star column and the Sync button the Auto
                        // column, so the button keeps its size and the box absorbs width changes.
                        [Grid.RowProperty] = 0,
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 0, 0, 8),
                        Children =
                        {
                            new TextBox
                            {
                                // Two-way binding sends each edit back to SearchQuery. Any
                                // narrowing of the list shows up only through what the data
                                // context exposes as FilteredLessons. The Sync button beside it
                                // just invokes SyncCurriculumCommand, and StatusMessage in the
                                // last row is where the context can report the result.
                                [Grid.ColumnProperty] = 0,
                                [!TextBox.TextProperty] = new Binding("SearchQuery") { Mode = BindingMode.TwoWay },
                                PlaceholderText = "Search concepts (e.g. voltage, tau, diode)...",
                                FontSize = 12
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "toolbar" },
                                Content = "Sync",
                                [!Button.CommandProperty] = new Binding("SyncCurriculumCommand"),
                                Margin = new Thickness(6, 0, 0, 0),
                                [ToolTip.TipProperty] = "Sync latest open-source lessons from repository"
                            }
                        }
                    },
                    new ComboBox
                    {
                        [Grid.RowProperty] = 1,
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Categories"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedCategory") { Mode = BindingMode.TwoWay },
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Margin = new Thickness(0, 0, 0, 10),
                        FontSize = 12
                    },
                    new ListBox
                    {
                        [Grid.RowProperty] = 2,
                        [!ItemsControl.ItemsSourceProperty] = new Binding("FilteredLessons"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedLesson") { Mode = BindingMode.TwoWay },
                        Background = Brushes.Transparent,
                        ItemTemplate = CreateLessonItemTemplate()
                    },
                    new TextBlock
                    {
                        [Grid.RowProperty] = 3,
                        [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                        FontSize = 11.5,
                        Foreground = Solid(0xFF63636B),
                        Margin = new Thickness(0, 8, 0, 0)
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the right pane as one vertical stack of sections, each bound to a path under
    /// SelectedLesson, and wraps it in a scroll viewer. Visibility falls into three groups. The
    /// governing law, equations, core concept, mechanics prose, rule of thumb, related components,
    /// AI prompt and source line show for any selected lesson. The summary, mechanics points,
    /// worked example, mistakes, try-it steps, check questions and continue list also need
    /// SelectedLesson.HasDetails. The example circuits section needs
    /// SelectedLesson.HasExampleCircuits.
    /// </summary>
    private Control BuildLessonDetails()
    {
        // IsNotNull turns SelectedLesson into a bool, so the whole stack, and every child binding
        // inside it, is hidden while nothing is selected. Spacing 14 is the gap between sections.
        var details = new StackPanel
        {
            Spacing = 14,
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson") { Converter = ObjectConverters.IsNotNull }
        };

        // Title block: the category chip, the lesson title and the summary, stacked in the first
        // grid column.
        details.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    [Grid.ColumnProperty] = 0,
                    Spacing = 4,
                    Children =
                    {
                        new Border
                        {
                            // Left alignment makes the category chip only as wide as its text plus
                            // padding, instead of stretching across the pane.
                            Background = Solid(0xFF17171B),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(6, 2, 6, 2),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SelectedLesson.Category"),
                                FontSize = 11,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = Solid(0xFF9A9AA3),
                                LetterSpacing = 0.5
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("SelectedLesson.Title"),
                            FontWeight = FontWeight.SemiBold,
                            FontSize = 18,
                            Foreground = Solid(0xFFE4E4E7),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("SelectedLesson.Summary"),
                            FontSize = 12,
                            Foreground = Solid(0xFF63636B),
                            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasDetails")
                        }
                    }
                }
            }
        });

        // The governing law box has no visibility binding, so it shows for every selected lesson
        // even when HasDetails is false.
        details.Children.Add(new Border
        {
            Background = Solid(0xFF1F2937),
            BorderBrush = Solid(0xFF4DA3E0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    SectionHeader("GOVERNING PHYSICAL LAW", 0xFF4DA3E0),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedLesson.GoverningLaw"),
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 13,
                        Foreground = Solid(0xFFE4E4E7),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        });

        // Equations are drawn by the equation item template. ItemsControl has no scrolling of its
        // own, so every equation is laid out at full height, and only the outer scroll viewer
        // scrolls them.
        details.Children.Add(new Border
        {
            Background = Solid(0xFF1E1E24),
            BorderBrush = Solid(0xFF2A2A31),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    SectionHeader("KEY EQUATIONS & FORMULAS", 0xFF22C55E),
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedLesson.Equations"),
                        ItemTemplate = CreateEquationTemplate()
                    }
                }
            }
        });

        // Core concept prose is the only caption here that passes font size 12 to SectionHeader.
        // LineHeight 18 spaces out the wrapped paragraph.
        details.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                SectionHeader("CORE CONCEPT", 0xFF4DA3E0, 12),
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("SelectedLesson.CoreConcept"),
                    FontSize = 12,
                    Foreground = Solid(0xFFD4D4D8),
                    LineHeight = 18,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        });

        // The mechanics prose is always shown. The bullet list of MechanicsPoints right after it
        // appears only when the lesson has details.
        details.Children.Add(new Border
        {
            Background = Solid(0xFF0B0B0D),
            BorderBrush = Solid(0xFF17171B),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    SectionHeader("MICROSCOPIC & PHYSICAL MECHANICS", 0xFFA855F7),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedLesson.Mechanics"),
                        FontSize = 12,
                        Foreground = Solid(0xFF9A9AA3),
                        LineHeight = 17,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        });

        // This list has no caption of its own and sits directly under the mechanics box, so it
        // reads as a continuation of that section. It is hidden unless HasDetails is true.
        details.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedLesson.MechanicsPoints"),
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasDetails"),
            ItemTemplate = CreateMechanicsPointTemplate()
        });

        // The mono class is a style hook for the worked example text. LineHeight 19 is a little
        // taller than the other prose blocks.
        details.Children.Add(new Border
        {
            Background = Solid(0xFF0B0B0D),
            BorderBrush = Solid(0xFF2A2A31),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasDetails"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    SectionHeader("WORKED EXAMPLE", 0xFF4DA3E0),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedLesson.WorkedExample"),
                        Classes = { "mono" },
                        FontSize = 12,
                        Foreground = Solid(0xFFD4D4D8),
                        LineHeight = 19,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        });

        // The common mistakes caption and its list share one panel, so both hide together when
        // HasDetails is false.
        details.Children.Add(new StackPanel
        {
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasDetails"),
            Children =
            {
                SectionHeader("COMMON MISTAKES", 0xFFE5534B),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedLesson.CommonMistakes"),
                    ItemTemplate = CreateMistakeTemplate()
                }
            }
        });

        // Try-it steps follow the same pattern: the caption and the list are gated together by
        // HasDetails.
        details.Children.Add(new StackPanel
        {
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasDetails"),
            Children =
            {
                SectionHeader("TRY IT IN BASTION", 0xFF3FB979),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedLesson.TryItSteps"),
                    ItemTemplate = CreateTryItStepTemplate()
                }
            }
        });

        // The rule-of-thumb box has no visibility binding, so it shows for any selected lesson.
        details.Children.Add(new Border
        {
            Background = Solid(0xFF292524),
            BorderBrush = Solid(0xFFF59E0B),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    SectionHeader("PRACTICAL ENGINEERING RULE OF THUMB", 0xFFF59E0B),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedLesson.RuleOfThumb"),
                        FontSize = 12,
                        Foreground = Solid(0xFFFED7AA),
                        LineHeight = 17,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        });

        // The related components list swaps the default vertical items panel for the one from
        // CreateRelatedComponentsPanel. This section is always visible, even when the collection
        // is empty.
        details.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                SectionHeader("RELATED CIRCUIT COMPONENTS", 0xFF63636B),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedLesson.RelatedComponents"),
                    ItemsPanel = CreateRelatedComponentsPanel(),
                    ItemTemplate = CreateRelatedComponentTemplate()
                }
            }
        });

        // The whole section is gated by SelectedLesson.HasExampleCircuits, while the confirmation
        // box inside it is gated by HasPendingExample on the window's context. Because the box is
        // nested, a pending example stays hidden whenever the current lesson has no example
        // circuits.
        details.Children.Add(new StackPanel
        {
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasExampleCircuits"),
            Children =
            {
                SectionHeader("EXAMPLE CIRCUITS", 0xFF4DA3E0),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedLesson.ExampleCircuits"),
                    ItemsPanel = CreateExampleCircuitsPanel(),
                    ItemTemplate = CreateExampleCircuitTemplate()
                },
                new Border
                {
                    Background = Solid(0xFF292524),
                    BorderBrush = Solid(0xFFF59E0B),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10),
                    [!Visual.IsVisibleProperty] = new Binding("HasPendingExample"),
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock
                            {
                                // The StringFormat wraps PendingExample in the confirmation
                                // sentence. The box only shows while HasPendingExample is true, so
                                // the sentence is meant to appear only between picking an example
                                // and confirming or cancelling it.
                                [!TextBlock.TextProperty] = new Binding("PendingExample")
                                {
                                    StringFormat = "Open {0}? It replaces the circuit on the canvas (the current circuit stays in the session autosave)."
                                },
                                FontSize = 12.5,
                                Foreground = Solid(0xFFFED7AA),
                                TextWrapping = TextWrapping.Wrap
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Button
                                    {
                                        // Confirm and Cancel both bind to commands on the window's
                                        // context, not on SelectedLesson. Dismissing the box
                                        // therefore depends on those commands clearing
                                        // HasPendingExample.
                                        Classes = { "primary" },
                                        Content = "Open example",
                                        [!Button.CommandProperty] = new Binding("ConfirmOpenExampleCommand"),
                                        Padding = new Thickness(12, 5, 12, 5)
                                    },
                                    new Button
                                    {
                                        Classes = { "toolbar" },
                                        Content = "Cancel",
                                        [!Button.CommandProperty] = new Binding("CancelOpenExampleCommand"),
                                        Padding = new Thickness(12, 5, 12, 5)
                                    }
                                }
                            }
                        }
                    }
                }
            }
        });

        // The check-yourself caption and its questions are gated together by HasDetails.
        details.Children.Add(new StackPanel
        {
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasDetails"),
            Children =
            {
                SectionHeader("CHECK YOURSELF", 0xFFA855F7),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedLesson.CheckQuestions"),
                    ItemTemplate = CreateCheckQuestionTemplate()
                }
            }
        });

        // RelatedLessons binds on the window's data context, not on SelectedLesson. Its visibility
        // still follows SelectedLesson.HasDetails, so the list can be filled but hidden.
        details.Children.Add(new StackPanel
        {
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("SelectedLesson.HasDetails"),
            Children =
            {
                SectionHeader("CONTINUE WITH", 0xFF63636B),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("RelatedLessons"),
                    ItemsPanel = CreateNextLessonsPanel(),
                    ItemTemplate = CreateNextLessonTemplate()
                }
            }
        });

        // The AI prompt box is always visible with a selected lesson. The button only fires
        // AskAiAboutCurrentLessonCommand, and what is sent is decided by the data context.
        details.Children.Add(new Border
        {
            Background = Solid(0xFF0F172A),
            BorderBrush = Solid(0xFF0284C7),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // The text column takes the star width, so the Ask button in the Auto
                        // column keeps its size and stays centred vertically.
                        [Grid.ColumnProperty] = 0,
                        Spacing = 3,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            SectionHeader("MULTIMODAL AI PAIR PROGRAMMING", 0xFF4DA3E0),
                            new TextBlock
                            {
                                Text = "Ask the AI Co-Pilot to calculate values, explain concepts, or synthesize a circuit.",
                                FontSize = 11.5,
                                Foreground = Solid(0xFF94A3B8)
                            }
                        }
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "primary" },
                        Content = "Ask AI Co-Pilot",
                        [!Button.CommandProperty] = new Binding("AskAiAboutCurrentLessonCommand"),
                        [ToolTip.TipProperty] = "Dispatch this lesson to the AI Co-Pilot",
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(12, 6, 12, 6),
                        FontSize = 12
                    }
                }
            }
        });

        // A top-only border (0, 1, 0, 0) draws the separator line above the source text.
        // StringFormat prefixes the bound SourceReference with the label.
        details.Children.Add(new Border
        {
            BorderBrush = Solid(0xFF17171B),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("SelectedLesson.SourceReference")
                {
                    StringFormat = "Source & Reference: {0}"
                },
                FontSize = 11,
                Foreground = Solid(0xFF3A3A42),
                FontStyle = FontStyle.Italic
            }
        });

        // The detail stack goes into column 2 of the body inside a vertical scroll viewer, which
        // shows its bar only when the content is taller than the pane. Avalonia's scroll viewer
        // has horizontal scrolling disabled by default, so content is measured to the pane's
        // width. That width limit is what lets the wrapped text blocks wrap instead of growing
        // sideways.
        return new Border
        {
            [Grid.ColumnProperty] = 2,
            Background = Solid(0xFF101013),
            BorderBrush = this.FindResource("AppBorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(18),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = details
            }
        };
    }

    /// <summary>
    /// Footer row: the tip text fills the star column and the Close button sits in the Auto column
    /// at the right. Closing goes through CloseCommand on the data context, not through a click
    /// handler.
    /// </summary>
    private Control BuildFooter()
    {
        return new Border
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 14, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // A horizontal stack with one text block. The text does not wrap, so its
                        // visible length is bounded by the star column.
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Tip: Hover over components or nets on the canvas to inspect instant physical principles & formulas.",
                                FontSize = 12,
                                Foreground = Solid(0xFF63636B)
                            }
                        }
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "toolbar" },
                        Content = "Close",
                        [!Button.CommandProperty] = new Binding("CloseCommand"),
                        Padding = new Thickness(16, 6, 16, 6),
                        FontSize = 12
                    }
                }
            }
        };
    }
}
