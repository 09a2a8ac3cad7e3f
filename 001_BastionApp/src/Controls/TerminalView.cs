using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Bastion.Simulation.Terminal;

namespace Bastion.App.Controls;

/// <summary>
/// Vista do ecrã VT: desenha as células e traduz o teclado para bytes VT. Recebe o
/// <see cref="VtScreen"/> por binding e entrega os bytes a enviar num evento.
/// A fonte é monospace; a grelha mede-se pela largura de um carácter.
/// </summary>
public sealed class TerminalView : Control
{
    private static readonly FontFamily s_font = new("avares://Bastion.App/Assets/Fonts#Monaspace Neon, Cascadia Mono, Consolas");

    private static readonly Color s_defaultFg = Color.Parse("#d4d4d8");
    private static readonly Color s_defaultBg = Color.Parse("#0b0b0d");

    private static readonly Color[] s_ansi =
    {
        Color.Parse("#1c1c20"), Color.Parse("#e5534b"), Color.Parse("#3fb979"), Color.Parse("#d9a23a"),
        Color.Parse("#4da3e0"), Color.Parse("#b074e0"), Color.Parse("#4cc2c4"), Color.Parse("#c9c9d0"),
        Color.Parse("#5b5b66"), Color.Parse("#ff7b72"), Color.Parse("#56d364"), Color.Parse("#e3b341"),
        Color.Parse("#79c0ff"), Color.Parse("#d2a8ff"), Color.Parse("#76e3ea"), Color.Parse("#f0f0f4"),
    };

    public static readonly StyledProperty<VtScreen?> ScreenProperty =
        AvaloniaProperty.Register<TerminalView, VtScreen?>(nameof(Screen));

    private const double FontSize = 13.0;
    private const double Inset = 6.0;
    private readonly Typeface _regular = new(s_font, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    private readonly Typeface _bold = new(s_font, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
    private double _cellWidth = 8.0;
    private double _cellHeight = 16.0;

    public event Action<byte[]>? InputBytes;

    /// <summary>Quantas linhas para trás o ecrã está mostrado. 0 = ecrã activo.</summary>
    private int _scrollOffset;

    /// <summary>
    /// Selecção em coordenadas de linha lógica da scrollback, não de linha visual: se o
    /// utilizador fizer scroll a meio da selecção, o que estava seleccionado continua lá.
    /// Coordenadas de ecrã só fazem sentido no que está visível neste momento.
    /// </summary>
    private (int Line, int Col)? _selStart;
    private (int Line, int Col)? _selEnd;
    private bool _selecting;

    /// <summary>Versão do ecrã que foi desenhada — sem isto o <see cref="Refresh"/> havia de redesenhar sempre.</summary>
    private long _drawnVersion = -1;

    public VtScreen? Screen
    {
        get => GetValue(ScreenProperty);
        set => SetValue(ScreenProperty, value);
    }

    public TerminalView()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
        MeasureCell();
        ScreenProperty.Changed.AddClassHandler<TerminalView>((v, _) =>
        {
            // A new screen has different scrollback, so the old offset and the drawn version no
            // longer apply.
            v._scrollOffset = 0;
            v._drawnVersion = -1;
            v.InvalidateMeasure();
            v.InvalidateVisual();
        });
    }

    /// <summary>A célula é a largura média de um carácter a 13 px, medida sobre dez "M".</summary>
    private void MeasureCell()
    {
        var probe = new FormattedText("MMMMMMMMMM", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, _regular, FontSize, Brushes.White);
        // The lower bounds of 4 and 8 px stop a failed or tiny measurement from giving zero-sized
        // cells. Those would break the divisions in CellsThatFit and CellAtPoint.
        _cellWidth = Math.Max(4.0, probe.Width / 10.0);
        _cellHeight = Math.Max(8.0, Math.Ceiling(probe.Height) + 1.0);
    }

    /// <summary>Quantas colunas/linhas cabem numa área — para o emulador acompanhar a janela.</summary>
    public (int Columns, int Rows) CellsThatFit(Size area) => (Math.Max(20, (int)Math.Floor((area.Width - 2 * Inset) / _cellWidth)),
                                                              Math.Max(5, (int)Math.Floor((area.Height - 2 * Inset) / _cellHeight)));

    /// <summary>Acerta o ecrã à área dada e redesenha.</summary>
    public (int Columns, int Rows) FitTo(Size area)
    {
        var (cols, rows) = CellsThatFit(area);
        Screen?.Resize(cols, rows);
        InvalidateMeasure();
        InvalidateVisual();
        return (cols, rows);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        Screen is null
            ? new Size(640, 400)
            : new Size(Screen.Columns * _cellWidth + 2 * Inset, Screen.Rows * _cellHeight + 2 * Inset);

    /// <summary>Redesenha só se o ecrã mudou desde o último desenho.</summary>
    public void Refresh()
    {
        if (Screen is null)
        {
            return;
        }
        if (Screen.Version != _drawnVersion)
        {
            InvalidateVisual();
        }
    }

    public override void Render(DrawingContext context)
    {
        var s = Screen;
        context.FillRectangle(new SolidColorBrush(s_defaultBg), new Rect(Bounds.Size));
        if (s is null)
        {
            return;
        }
        // Stored before drawing so that Refresh skips the redraw until the screen's Version moves
        // on.
        _drawnVersion = s.Version;

        var margin = Inset;
        var y0 = Inset;
        int total = s.ScrollbackCount;
        // Clamped again here because the scrollback count can drop below the stored offset after a
        // resize or a new screen.
        int offset = Math.Clamp(_scrollOffset, 0, total);

        // Uma linha visual por linha do ecrã; as de cima podem vir da scrollback.
        for (int row = 0; row < s.Rows; row++)
        {
            // Line counts from the top of the scrollback, so values below total come from history
            // and the rest map to screen rows. With total = 100 and offset = 3, row 0 is history
            // line 97 and row 3 is screen row 0.
            int line = total - offset + row;
            var scrollRow = line < total ? s.GetScrollbackLine(line) : null;
            int screenRow = line - total;
            DrawRow(context, s, scrollRow, screenRow, row, margin, y0 + row * _cellHeight);
            DrawSelection(context, line, margin, y0 + row * _cellHeight);
        }

        // Com foco o cursor é um bloco cheio; sem foco só se contorna.
        if (s.CursorVisible && offset == 0 && s.CursorY < s.Rows)
        {
            var r = new Rect(margin + s.CursorX * _cellWidth, y0 + s.CursorY * _cellHeight, _cellWidth, _cellHeight);
            if (IsKeyboardFocusWithin || IsFocused)
            {
                context.FillRectangle(new SolidColorBrush(Color.FromArgb(150, 0x4d, 0xa3, 0xe0)), r);
            }
            else
            {
                context.DrawRectangle(new Pen(new SolidColorBrush(Color.FromArgb(150, 0x4d, 0xa3, 0xe0)), 1), r);
            }
        }

        if (offset > 0)
        {
            var text = new FormattedText($"scroll-back  {offset} / {total}", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, _regular, 11, new SolidColorBrush(Color.Parse("#d9a23a")));
            context.DrawText(text, new Point(Bounds.Width - text.Width - margin - 4, 4));
        }
    }

    /// <summary>Pinta a parte da selecção que cai na linha lógica dada.</summary>
    private void DrawSelection(DrawingContext context, int line, double x0, double y)
    {
        if (_selStart is null || _selEnd is null)
        {
            return;
        }
        var a = _selStart.Value;
        var b = _selEnd.Value;
        // A tuple compares Line first, then Col, so s is always the earlier end, even when
        // dragging backwards.
        var (s, e) = a.CompareTo(b) <= 0 ? (a, b) : (b, a);
        if (line < s.Line || line > e.Line)
        {
            return;
        }

        int from = line == s.Line ? s.Col : 0;
        // Rows between the two ends are filled to the last column. The 80 is used only when there
        // is no screen.
        int to = line == e.Line ? e.Col : (Screen?.Columns ?? 80) - 1;
        // This catches an empty span on a single line.
        if (to < from)
        {
            return;
        }
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(90, 0x4d, 0xa3, 0xe0)),
            new Rect(x0 + from * _cellWidth, y, (to - from + 1) * _cellWidth, _cellHeight));
    }

    private (int Line, int Col)? CellAtPoint(Point p)
    {
        if (Screen is not { } s)
        {
            return null;
        }
        int total = s.ScrollbackCount;
        int offset = Math.Clamp(_scrollOffset, 0, total);
        // Points in the inset or beyond the grid snap to the nearest edge cell, so a drag outside
        // the control still extends the selection.
        int row = Math.Clamp((int)Math.Floor((p.Y - Inset) / _cellHeight), 0, s.Rows - 1);
        int col = Math.Clamp((int)Math.Floor((p.X - Inset) / _cellWidth), 0, s.Columns - 1);
        // linha lógica, não visual: sem isto a selecção move-se com o scroll
        return (total - offset + row, col);
    }

    public string? SelectedText
    {
        get
        {
            // If start and end are the same cell, this counts as no selection. A right-click then
            // pastes instead of copying.
            if (Screen is not { } s || _selStart is not { } a || _selEnd is not { } b || a == b)
            {
                return null;
            }
            return s.GetTextRange(a.Line, a.Col, b.Line, b.Col);
        }
    }

    public void ClearSelection()
    {
        _selStart = _selEnd = null;
        _selecting = false;
        InvalidateVisual();
    }

    /// <summary>
    /// This is async void because it is started from input handlers that do not await it.
    /// Exceptions therefore go to the synchronization context.
    /// </summary>
    private async void CopySelectionOrAll()
    {
        if (Screen is not { } s || TopLevel.GetTopLevel(this)?.Clipboard is not IClipboard clipboard)
        {
            return;
        }
        // sem selecção: copia o ecrã inteiro
        await clipboard.SetTextAsync(SelectedText ?? s.GetAllText());
    }

    private void DrawRow(DrawingContext context, VtScreen screen, VtCell[]? scrollbackRow, int screenRow, int visualRow, double x0, double y)
    {
        int cols = screen.Columns;
        int runStart = 0;
        VtCell style = default;
        var text = new StringBuilder();

        // The loop runs to cols inclusive. At x == cols no cell is read, and the open run is
        // always flushed.
        for (int x = 0; x <= cols; x++)
        {
            // A coluna a mais serve para fechar o último segmento da linha.
            var c = x < cols ? CellAt(screen, scrollbackRow, screenRow, x) : default;
            // A run continues only while the colours and attributes match the cell that began it.
            // The rune does not affect this.
            bool continues = x < cols && x > runStart && c.Fg == style.Fg && c.Bg == style.Bg && c.Attr == style.Attr;
            // This is the first cell of a run: the style is taken from it and no drawing happens
            // yet.
            if (x == runStart && x < cols)
            {
                style = c;
                text.Clear();
                text.Append(RuneText(c.Rune));
                continue;
            }
            if (continues)
            {
                text.Append(RuneText(c.Rune));
                continue;
            }
            // o segmento fecha (ou chegou ao fim da linha): pinta-se
            if (x > runStart)
            {
                FlushRun(context, style, text.ToString(), x0 + runStart * _cellWidth, y, x - runStart);
            }
            // The cell that broke the run starts the next one.
            runStart = x;
            if (x < cols) { style = c; text.Clear(); text.Append(RuneText(c.Rune)); }
        }
    }

    /// <summary>A célula de uma coluna <em>visual</em>: manda-a a scrollback ou o ecrã.</summary>
    private static VtCell CellAt(VtScreen screen, VtCell[]? scrollbackRow, int screenRow, int x)
    {
        if (scrollbackRow is not null)
        {
            // History rows that are shorter than the current width are padded with default cells.
            return x < scrollbackRow.Length ? scrollbackRow[x] : new VtCell { Fg = VtCell.DefaultColor, Bg = VtCell.DefaultColor };
        }
        return screen.GetCell(x, screenRow);
    }

    /// <summary>
    /// Rune 0 marks a cell that was never written, and it is drawn as a blank.
    /// </summary>
    private static string RuneText(int rune) => rune == 0 ? " " : char.ConvertFromUtf32(rune);

    private void FlushRun(DrawingContext context, VtCell style, string text, double x, double y, int cells)
    {
        var fg = ColorOf(style.Fg, s_defaultFg, bright: style.Attr.HasFlag(VtAttr.Bold));
        var bg = ColorOf(style.Bg, s_defaultBg);
        if (style.Attr.HasFlag(VtAttr.Inverse))
        {
            (fg, bg) = (style.Bg == VtCell.DefaultColor ? s_defaultBg : bg, style.Fg == VtCell.DefaultColor ? s_defaultFg : ColorOf(style.Fg, s_defaultFg));
        }
        if (style.Attr.HasFlag(VtAttr.Dim))
        {
            // Dim mixes 60% of the foreground with 40% of the background. It runs after the
            // inverse swap, so it mixes toward whichever colour ends up behind.
            fg = Color.FromArgb(255, (byte)(fg.R * 0.6 + bg.R * 0.4), (byte)(fg.G * 0.6 + bg.G * 0.4), (byte)(fg.B * 0.6 + bg.B * 0.4));
        }

        // The default background was already filled across the whole control in Render, so only
        // other colours are painted here.
        if (bg != s_defaultBg)
        {
            context.FillRectangle(new SolidColorBrush(bg), new Rect(x, y, cells * _cellWidth, _cellHeight));
        }
        // Desenha-se célula a célula: o espaçamento da fonte pode não bater certo com a grelha VT.
        if (text.Trim().Length > 0)
        {
            for (int i = 0, col = 0; i < text.Length; i++, col++)
            {
                // Spaces are skipped, but col still advances, so each later glyph keeps its own
                // column.
                if (text[i] == ' ')
                {
                    continue;
                }
                int len = char.IsSurrogatePair(text, i) ? 2 : 1;
                var glyph = new FormattedText(text.Substring(i, len), System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, style.Attr.HasFlag(VtAttr.Bold) ? _bold : _regular, FontSize,
                    new SolidColorBrush(fg));
                context.DrawText(glyph, new Point(x + col * _cellWidth, y));
                i += len - 1;
            }
        }
        if (style.Attr.HasFlag(VtAttr.Underline))
        {
            context.DrawLine(new Pen(new SolidColorBrush(fg), 1), new Point(x, y + _cellHeight - 2), new Point(x + cells * _cellWidth, y + _cellHeight - 2));
        }
    }

    private static Color ColorOf(int code, Color fallback, bool bright = false)
    {
        // Cube levels go 0, 95, 135, 175, 215, 255 for v = 0 to 5. For example, level 1 is 55 + 40
        // = 95.
        static byte Level(int v) => (byte)(v == 0 ? 0 : 55 + v * 40);

        if (code == VtCell.DefaultColor)
        {
            return fallback;
        }
        // Bit 24 marks a packed 24-bit RGB value, so code 0x1FF8000 gives (255, 128, 0). These
        // codes never reach the palette branches.
        if ((code & 0x1000000) != 0)
        {
            return Color.FromRgb((byte)(code >> 16), (byte)(code >> 8), (byte)code);
        }
        // Bold brightens only the eight base colours. Codes 8 to 255 are left as they are.
        if (code < 8 && bright)
        {
            code += 8;
        }
        if (code < 16)
        {
            return s_ansi[code];
        }
        // The 6×6×6 cube covers codes 16 to 231. Code 196 gives n = 180, so r = 5, g = 0, b = 0,
        // which is (255, 0, 0).
        if (code < 232)
        {
            int n = code - 16;
            int r = n / 36, g = (n / 6) % 6, b = n % 6;
            return Color.FromRgb(Level(r), Level(g), Level(b));
        }
        // The grey ramp covers codes 232 to 255, going from 8 up to 238 in steps of 10.
        byte gray = (byte)(8 + (code - 232) * 10);
        return Color.FromRgb(gray, gray, gray);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Focus is taken first so that keys and text input reach this control after any click.
        Focus();
        var point = e.GetCurrentPoint(this).Properties;
        if (CellAtPoint(e.GetPosition(this)) is not { } cell || Screen is null)
        {
            return;
        }
        if (point.IsRightButtonPressed)
        {
            // sem selecção, um clique direito cola
            if (SelectedText is not null)
            {
                // The selection is cleared straight after the copy starts. The text has already
                // been read by then.
                CopySelectionOrAll();
                ClearSelection();
            }
            else
            {
                PasteFromClipboard();
            }
            e.Handled = true;
            return;
        }
        if (!point.IsLeftButtonPressed)
        {
            return;
        }
        if (e.ClickCount == 2)
        {
            // Double-click selects the word span that the screen returns for that line.
            var (start, end) = Screen.GetWordAt(cell.Line, cell.Col);
            _selStart = (cell.Line, start);
            _selEnd = (cell.Line, end);
            _selecting = false;
        }
        else if (e.ClickCount >= 3)
        {
            _selStart = (cell.Line, 0);
            _selEnd = (cell.Line, Screen.Columns - 1);
            _selecting = false;
        }
        else
        {
            _selStart = _selEnd = cell;
            _selecting = true;
            // The pointer is captured so that moves and the release still arrive when the drag
            // leaves the control.
            e.Pointer.Capture(this);
        }
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_selecting || CellAtPoint(e.GetPosition(this)) is not { } cell)
        {
            return;
        }
        _selEnd = cell;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_selecting)
        {
            return;
        }
        _selecting = false;
        e.Pointer.Capture(null);
        // um clique parado seleccionava uma célula — e depois a selecção roubava a colagem
        if (_selStart == _selEnd)
        {
            _selStart = _selEnd = null;
            InvalidateVisual();
        }
    }

    private async void PasteFromClipboard()
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            return;
        }
        string? text = await clipboard.TryGetTextAsync();
        if (!string.IsNullOrEmpty(text))
        {
            PasteText(text);
        }
    }

    /// <summary>Colar texto: bytes UTF-8, CR no lugar do LF e bracketed paste se o ecrã o pedir.</summary>
    private void PasteText(string text)
    {
        // CRLF is replaced before lone LF, so a Windows line end becomes one CR rather than two.
        text = text.Replace("\r\n", "\r").Replace('\n', '\r');
        var data = Encoding.UTF8.GetBytes(text);
        if (Screen?.BracketedPaste ?? false)
        {
            // When the screen asks for bracketed paste, the text is wrapped in ESC[200~ … ESC[201~
            // so the session can tell pasted text from typed text.
            while (text.Contains("\x1b[201~"))
            {
                text = text.Replace("\x1b[201~", "");
            }
            data = Encoding.UTF8.GetBytes(text);
            var ps = new System.Collections.Generic.List<byte>(Encoding.ASCII.GetBytes("\x1b[200~"));
            ps.AddRange(data);
            ps.AddRange(Encoding.ASCII.GetBytes("\x1b[201~"));
            data = ps.ToArray();
        }
        Send(data);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        if (Screen is null)
        {
            return;
        }
        // negativo = para baixo, i.e. na direcção do ecrã activo
        int lines = (int)Math.Round(e.Delta.Y * 3);
        _scrollOffset = Math.Clamp(_scrollOffset + lines, 0, Screen.ScrollbackCount);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        // Empty text input sends nothing and is not marked handled.
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }
        Send(Encoding.UTF8.GetBytes(e.Text));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (Screen is not { } s)
        {
            return;
        }
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Copiar com Ctrl+Shift+C — o Ctrl+C continua a ir para a sessão
        if (ctrl && shift && e.Key == Key.C)
        {
            e.Handled = true;
            CopySelectionOrAll();
            return;
        }
        if (ctrl && shift && e.Key == Key.V)
        {
            e.Handled = true;
            PasteFromClipboard();
            return;
        }
        // também sem o Shift à frente: Ctrl+Insert / Shift+Insert é o hábito antigo
        if (ctrl && e.Key == Key.Insert)
        {
            e.Handled = true;
            CopySelectionOrAll();
            return;
        }
        if (shift && e.Key == Key.Insert)
        {
            e.Handled = true;
            PasteFromClipboard();
            return;
        }

        // scroll-back com Shift+PageUp / Shift+PageDown
        if (shift && e.Key == Key.PageUp)
        {
            // Shift+PageUp and Shift+PageDown move by half a screen. With 24 rows, that is 12
            // lines.
            _scrollOffset = Math.Min(s.ScrollbackCount, _scrollOffset + s.Rows / 2);
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (shift && e.Key == Key.PageDown)
        {
            _scrollOffset = Math.Max(0, _scrollOffset - s.Rows / 2);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // These keys are turned into bytes by the screen's KeyBytes, so the current modes and the
        // modifiers decide the sequence.
        string? fn = e.Key switch
        {
            Key.Up => "Up", Key.Down => "Down", Key.Left => "Left", Key.Right => "Right",
            Key.Home => "Home", Key.End => "End", Key.PageUp => "PageUp", Key.PageDown => "PageDown",
            Key.Insert => "Insert", Key.Delete => "Delete", Key.Enter => "Enter", Key.Back => "Backspace",
            Key.Tab => "Tab", Key.Escape => "Escape",
            >= Key.F1 and <= Key.F12 => "F" + (e.Key - Key.F1 + 1),
            _ => null,
        };
        if (fn is not null)
        {
            var bytes = s.KeyBytes(fn, ctrl, alt, shift);
            if (bytes is not null)
            {
                Send(bytes);
                e.Handled = true;
            }
            // A named key returns here even when KeyBytes gives null. It then falls through to
            // neither the Ctrl+letter nor the C0 handling.
            return;
        }

        // Ctrl+letra: bytes de controlo 1 a 26
        if (ctrl && !alt && e.Key >= Key.A && e.Key <= Key.Z)
        {
            // The letter keys are consecutive in the Key enum, so Ctrl+A sends 1 and Ctrl+Z sends
            // 26.
            Send([(byte)(e.Key - Key.A + 1)]);
            e.Handled = true;
            return;
        }
        // Ctrl+[, Ctrl+], Ctrl+\ e Ctrl+Espaço chegam como C0
        if (ctrl && !alt)
        {
            // These map to ESC (0x1B), GS (0x1D), FS (0x1C) and NUL.
            byte? controlByte = e.Key switch
            {
                Key.OemOpenBrackets => 0x1B,
                Key.OemCloseBrackets => 0x1D,
                Key.OemBackslash => 0x1C,
                Key.Space => 0x00,
                _ => null,
            };
            if (controlByte is { } b)
            {
                Send([b]);
                e.Handled = true;
            }
        }
    }

    private void Send(byte[] bytes)
    {
        // mandar é ir ao fundo: se o operador digitasse a olhar para acima, não via o eco
        _scrollOffset = 0;
        // Any sent input also clears the selection.
        _selStart = _selEnd = null;
        InputBytes?.Invoke(bytes);
        InvalidateVisual();
    }
}
