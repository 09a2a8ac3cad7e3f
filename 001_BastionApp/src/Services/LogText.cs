using Avalonia;
using Avalonia.Controls;

namespace Bastion.App.Services;

/// <summary>
/// Fills a TextBlock or SelectableTextBlock with a log line. The console and the log terminal set
/// their item text through this one property, so both show a line the same way.
/// </summary>
public static class LogText
{
    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string?>("Source", typeof(LogText));

    static LogText()
    {
        SourceProperty.Changed.AddClassHandler<TextBlock>((block, e) => block.Text = e.NewValue as string);
    }

    public static string? GetSource(TextBlock element) => element.GetValue(SourceProperty);
    public static void SetSource(TextBlock element, string? value) => element.SetValue(SourceProperty, value);
}
