/*
 * DisplayMonitorWindow.axaml.cs
 * -----------------------------
 * Ventana "Display Monitor": muestra en vivo todas las pantallas del circuito
 * en marcha (LCD de caracteres, OLED, paneles TFT, matrices LED y displays de
 * 7 segmentos), leidas del registro de displays del simulador (DisplayRegistry).
 *
 * Un temporizador redibuja cada pantalla y actualiza su rotulo (alimentacion
 * y estado del panel). La lista de vistas solo se reconstruye cuando cambia la
 * composicion del circuito.
 */

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Bastion.App.Controls;
using Bastion.Simulation.Behavioral;

namespace Bastion.App.Views;

public partial class DisplayMonitorWindow : Window
{
    /// <summary>
    /// At 66 ms per tick the window redraws about fifteen times a second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(66) };
    private readonly Dictionary<string, (DisplayView View, TextBlock Caption)> _views =
        new(StringComparer.OrdinalIgnoreCase);
    private string _signature = "";

    public DisplayMonitorWindow()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Refresh();
        // Refreshing before the timer starts fills the window on opening instead of waiting for
        // the first tick.
        Opened += (_, _) => { Refresh(); _timer.Start(); };
        // Stopping on close keeps the timer from driving a closed window.
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// A character LCD at 7 screen pixels per dot is capped at 640 wide, so a 100-dot-wide panel
    /// draws 640 wide, not 700. OLEDs always draw 576 wide whatever their pixel width.
    /// </summary>
    private static (double W, double H) SizeOf(IDisplaySurface s) => s.Kind switch
    {
        "lcd" => (Math.Min(640, s.PixelWidth * 7), s.PixelHeight * 7),
        "oled" => (576, s.PixelHeight * 4.5),
        "matrix" => (s.PixelWidth * 30, s.PixelHeight * 30),
        // Panel TFT ancho: tamano nativo; los pequenos se muestran a doble escala.
        "tft" when s.PixelWidth > 320 => (s.PixelWidth, s.PixelHeight),
        "tft" => (s.PixelWidth * 2, s.PixelHeight * 2),
        // Resto (7 segmentos): tamano fijo.
        _ => (162, 198),
    };

    private void Refresh()
    {
        // Sorting case-insensitively keeps the order stable between ticks, so the signature only
        // changes when the set of displays changes.
        var entries = DisplayRegistry.All()
            .OrderBy(e => e.ComponentId, StringComparer.OrdinalIgnoreCase).ToList();
        // Signature covers id, kind and pixel size in sorted order, so a resize or kind change
        // also forces a rebuild; a swap with identical values does not.
        var sig = string.Join("|", entries.Select(e =>
            e.ComponentId + ":" + e.Surface.Kind + ":" + e.Surface.PixelWidth + "x" + e.Surface.PixelHeight));
        var host = this.FindControl<StackPanel>("DisplayHost")!;

        if (sig != _signature)
        {
            // Composicion del circuito cambiada: se reconstruye la lista.
            _signature = sig;
            _views.Clear();
            host.Children.Clear();
            foreach (var e in entries)
            {
                var (w, h) = SizeOf(e.Surface);
                var caption = new TextBlock
                {
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.Parse("#9a9aa3")),
                    TextWrapping = TextWrapping.Wrap,
                };
                // The extra 8 pixels on each side leave room around the drawn surface inside the
                // rounded, clipped border.
                var view = new DisplayView { Entry = e, Width = w + 8, Height = h + 8,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                host.Children.Add(new StackPanel { Spacing = 4, Children =
                {
                    caption,
                    new Border { CornerRadius = new CornerRadius(5), ClipToBounds = true,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Child = view }
                }});
                _views[e.ComponentId] = (view, caption);
            }
            this.FindControl<TextBlock>("SummaryText")!.Text = entries.Count == 0
                ? "No display in the running circuit. Place an OLED, a character LCD, a MAX7219 matrix or a 7-segment display, wire it to a microcontroller and start the simulation (F5)."
                : $"{entries.Count} display(s) in the circuit. The picture follows the bus traffic of the firmware in real time.";
        }

        // Redibujado continuo (el estado del display cambia por dentro sin que
        // cambie la composicion del circuito).
        foreach (var e in entries)
        {
            // Entries added after the last rebuild always change the signature, so this skip only
            // guards against a view missing from the dictionary.
            if (!_views.TryGetValue(e.ComponentId, out var v)) continue;
            // Only invalidated, never rebuilt: the surface contents change inside the same view
            // between ticks.
            v.View.InvalidateVisual();
            var powered = e.IsPowered() ? "powered" : "no power";
            var extra = e.Surface is LcdHd44780Device lcd
                ? $"  ·  {lcd.Columns}x{lcd.Rows}  ·  backlight {(lcd.BacklightOn ? "on" : "off")}{(lcd.Controller.DisplayOn ? "" : "  ·  display off")}"
                : e.Surface is OledSsd1306Device oled
                ? $"  ·  {oled.PixelWidth}x{oled.PixelHeight}  ·  {(oled.PanelLit ? "lit" : (oled.DisplayOn ? "dark: charge pump off" : "display off"))}"
                : e.Surface is TftDisplayDevice tft
                ? $"  ·  {tft.PanelWidth}x{tft.PanelHeight}  ·  {tft.Controller}  ·  {(tft.Lit ? "lit" : tft.DisplayOn ? "asleep" : "display off")}  ·  backlight {(tft.Backlight ? "on" : "off")}"
                : e.Surface.Kind == "matrix" ? $"  ·  {e.Surface.PixelWidth}x{e.Surface.PixelHeight} LEDs" : "";
            v.Caption.Text = $"{e.ComponentId}  ·  {e.Surface.Kind.ToUpperInvariant()}  ·  {powered}{extra}";
        }
    }
}
