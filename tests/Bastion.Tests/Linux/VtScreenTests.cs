using System.Text;
using Bastion.Simulation.Terminal;

namespace Bastion.Tests.Linux;

public sealed class VtScreenTests
{
    private static string Row(VtScreen s, int row) =>
        string.Concat(Enumerable.Range(0, s.Columns).Select(x => char.ConvertFromUtf32(s.GetCell(x, row).Rune))).TrimEnd();

    [Fact]
    public void AStreamOfColoursMovesClearsAndScrollsLandsInTheRightCells()
    {
        var s = new VtScreen(10, 3, 100);
        s.Write("\x1b]0;duo: ~\x07\x1b[1;31mred\x1b[0m \x1b[38;5;196mX\x1b[48;2;1;2;3mY\x1b[m\r\n");
        s.Write(Encoding.UTF8.GetBytes("h\u00e9llo").Concat(new byte[] { 0xE2, 0x94 }).ToArray());
        s.Write(new byte[] { 0x80 }); // the rest of U+2500, split across writes
        Assert.Equal("h\u00e9llo\u2500", Row(s, 1));
        s.Write("\x1b[3;5Hz\x1b[2;2H\x1b[K");

        Assert.Equal("duo: ~", s.Title);
        Assert.Equal(new VtCell { Rune = 'r', Fg = 1, Bg = -1, Attr = VtAttr.Bold }, s.GetCell(0, 0));
        Assert.Equal(-1, s.GetCell(3, 0).Fg);
        Assert.Equal(196, s.GetCell(4, 0).Fg);
        Assert.Equal((196, 0x1010203), (s.GetCell(5, 0).Fg, s.GetCell(5, 0).Bg));
        Assert.Equal("h", Row(s, 1));
        Assert.Equal("    z", Row(s, 2));
        Assert.Equal((1, 1), (s.CursorX, s.CursorY));

        // Filling the last column wraps on the next character, and a line feed on the bottom row scrolls the top one into the scrollback.
        s.Write("\x1b[3;1H0123456789AB");
        Assert.Equal("red XY", s.GetAllText().Split('\n')[0]);
        Assert.Equal(1, s.ScrollbackCount);
        Assert.Equal(("0123456789", "AB"), (Row(s, 1), Row(s, 2)));

        // A scroll region keeps the row above it; lines leaving the region are not history.
        s.Write("\x1b[2;3r\x1b[3;1H\n\x1b[r");
        Assert.Equal(("h", "AB", ""), (Row(s, 0), Row(s, 1), Row(s, 2)));
        Assert.Equal(1, s.ScrollbackCount);

        // The alternate screen leaves the main one as it was; ED 2 and ED 3 clear the screen and the history.
        s.Write("\x1b[?1049h\x1b[2Jalt\x1b[?1049l");
        Assert.Equal("AB", Row(s, 1));
        s.Write("\x1b[2J\x1b[H\x1b[3J");
        Assert.Equal("", s.GetAllText());
        Assert.Equal(0, s.ScrollbackCount);
    }

    [Fact]
    public void KeysAndQueriesAreAnsweredInXtermEncoding()
    {
        var s = new VtScreen(80, 24);
        var replies = new List<string>();
        s.Response += bytes => replies.Add(Encoding.ASCII.GetString(bytes));
        s.Write("\x1b[5;12H\x1b[6n\x1b[c");
        Assert.Equal(new[] { "\x1b[5;12R", "\x1b[?62;22c" }, replies);

        string Key(string key, bool ctrl = false, bool alt = false, bool shift = false) =>
            Encoding.ASCII.GetString(s.KeyBytes(key, ctrl, alt, shift)!);
        Assert.Equal("\x1b[A", Key("Up"));
        Assert.Equal("\x1b[1;5C", Key("Right", ctrl: true));
        Assert.Equal("\x1b[3~", Key("Delete"));
        Assert.Equal("\x1bOP", Key("F1"));
        Assert.Equal("\x1b[24;2~", Key("F12", shift: true));
        Assert.Equal("\x7f", Key("Backspace"));
        Assert.Equal("\x1b[Z", Key("Tab", shift: true));
        Assert.Null(s.KeyBytes("Menu", false, false, false));
        // Application cursor mode (as less and vi set it) sends SS3 forms.
        s.Write("\x1b[?1h");
        Assert.Equal("\x1bOA", Key("Up"));
    }
}
