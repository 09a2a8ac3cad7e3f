/*
 * Builds, in code, the card that shows one component in the library list: a thumbnail, three text
 * lines and a Place button laid out in a three-column grid. Every binding uses a relative path, so
 * it resolves against whatever DataContext the card is given, and the card's press, double-tap and
 * button-click events go to MainWindow's handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using Bastion.App.Controls;
using Bastion.App.Services;
using Bastion.App.ViewModels;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;

namespace Bastion.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates a new card with its own controls and event subscriptions on each call; nothing is
    /// cached or shared between cards.
    /// </summary>
    private Border BuildComponentCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1F1F23),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2E2E33),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(2, 3),
            Padding = new Thickness(6, 5),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Avalonia raises PointerPressed for each press, including the presses that make up a
        // double-tap, so a double-click reaches both handlers.
        card.PointerPressed += OnComponentCardPointerPressed;
        card.DoubleTapped += OnComponentCardDoubleTapped;
        ToolTip.SetTip(card, "Click to enter placement mode, double-click/Place to insert at center, or drag onto canvas");

        // The two Auto columns size to the thumbnail and the button, and the star column gives the
        // text whatever width is left; the text trims with an ellipsis when the card is narrow.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        card.Child = grid;

        var thumbnail = new SymbolThumbnail();
        thumbnail.Bind(SymbolThumbnail.SymbolProperty, new Binding("Symbol"));
        thumbnail.Width = 36;
        thumbnail.Height = 36;
        thumbnail.Margin = new Thickness(0, 0, 8, 0);
        thumbnail.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(thumbnail);

        var textPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Without SetColumn the panel would default to column 0 and overlap the thumbnail.
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.5,
            Foreground = new ImmutableSolidColorBrush(0xFFE4E4E7),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        textPanel.Children.Add(nameText);

        var descriptionText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF9A9AA3),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        textPanel.Children.Add(descriptionText);

        var categoryText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF4DA3E0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        categoryText.Bind(TextBlock.TextProperty, new Binding("Category"));
        textPanel.Children.Add(categoryText);

        var placeButton = new Button
        {
            Content = "Place",
            Padding = new Thickness(6, 3),
            FontSize = 11.5,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 2 keeps the button at the card's right edge.
        Grid.SetColumn(placeButton, 2);
        placeButton.Classes.Add("toolbar");
        placeButton.Click += OnPlaceButtonClick;
        ToolTip.SetTip(placeButton, "Place component at center of canvas");
        grid.Children.Add(placeButton);

        return card;
    }
}
