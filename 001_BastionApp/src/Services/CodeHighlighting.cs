/*
 * Builds the editor's syntax highlighting by putting together XSHD text from shared pieces (the
 * colour palette, the number rule, the string spans and SyntaxHighlighter's word lists) and
 * handing it to AvaloniaEdit's loader. Each definition sits in a Lazy, so its XML is built and
 * parsed only when first asked for. ForLanguage picks a definition from the editor's language
 * name, and Log serves the serial monitor. Load wraps every rule set in one SyntaxDefinition that
 * carries Colors, so rules refer to colours by name only.
 */
using System.Security;
using System.Xml;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;

namespace Bastion.App.Services;

/// <summary>
/// AvaloniaEdit highlighting for the code editor's languages and the serial monitor's stream.
/// AvaloniaEdit's own definitions are coloured for light backgrounds, so these use the dark
/// palette and the word lists of SyntaxHighlighter, the app's lexer, so that both colour alike.
/// </summary>
public static class CodeHighlighting
{
    private const string Colors = """
        <Color name="Comment" foreground="#71717a" />
        <Color name="String" foreground="#f59e0b" />
        <Color name="Number" foreground="#4ade80" />
        <Color name="Keyword" foreground="#c084fc" />
        <Color name="Type" foreground="#60a5fa" />
        <Color name="Function" foreground="#38bdf8" />
        <Color name="Directive" foreground="#ec4899" />
        <Color name="Muted" foreground="#63636b" />
        """;

    /// <summary>
    /// Hex and binary come before plain decimals, so a literal such as 0x1F or 0b101 is coloured
    /// whole; decimals may carry a fraction, as in 3.14.
    /// </summary>
    private const string NumberRule = @"<Rule color=""Number"">\b0[xX][0-9a-fA-F]+\b|\b0[bB][01]+\b|\b\d+(\.\d+)?\b</Rule>";
    /// <summary>
    /// The inner span starts at a backslash and ends at the next character, so it takes an escape
    /// whole; \" therefore does not close the string.
    /// </summary>
    private const string StringSpans = """
        <Span color="String"><Begin>"</Begin><End>"</End><RuleSet><Span begin="\\" end="." /></RuleSet></Span>
        <Span color="String"><Begin>'</Begin><End>'</End><RuleSet><Span begin="\\" end="." /></RuleSet></Span>
        """;

    /// <summary>
    /// Comments, directives and strings are listed before the word lists, so a keyword inside a
    /// comment or string keeps the comment or string colour.
    /// </summary>
    private static readonly Lazy<IHighlightingDefinition> s_cpp = new(() => Load("Bastion C/C++", $"""
        <Span color="Comment" begin="//" />
        <Span color="Comment" multiline="true" begin="/\*" end="\*/" />
        <Rule color="Directive">^\s*\#\s*\w+</Rule>
        {StringSpans}
        {Words("Keyword", SyntaxHighlighter.CppKeywords)}
        {Words("Type", SyntaxHighlighter.CppTypes)}
        {Words("Function", SyntaxHighlighter.EmbeddedFunctions)}
        {NumberRule}
        """));

    /// <summary>
    /// The triple-quote span comes before StringSpans so that """ opens one docstring rather than
    /// an empty string. The quotes are written as &amp;quot; because they sit inside an attribute.
    /// </summary>
    private static readonly Lazy<IHighlightingDefinition> s_python = new(() => Load("Bastion MicroPython", $"""
        <Span color="Comment" begin="\#" />
        <Span color="String" multiline="true" begin="&quot;&quot;&quot;" end="&quot;&quot;&quot;" />
        {StringSpans}
        {Words("Keyword", SyntaxHighlighter.PythonKeywords)}
        {Words("Function", SyntaxHighlighter.PythonEmbeddedModules)}
        {NumberRule}
        """));

    /// <summary>
    /// The registers are r0 to r31 in either case, plus the pointer pairs X, Y and Z.
    /// </summary>
    private static readonly Lazy<IHighlightingDefinition> s_avrAssembly = new(() => Assembly("Bastion AVR assembly", ";",
        @"\b([rR]([12]?[0-9]|3[01])|[XYZ])\b"));

    /// <summary>
    /// The comment mark is a regular expression, so # is escaped. The registers are x0 to x31 and
    /// the ABI names, such as t0 to t6 and a0 to a7.
    /// </summary>
    private static readonly Lazy<IHighlightingDefinition> s_riscVAssembly = new(() => Assembly("Bastion RISC-V assembly", @"\#",
        @"\b(x([12]?[0-9]|3[01])|zero|ra|sp|gp|tp|fp|t[0-6]|s([0-9]|1[01])|a[0-7])\b"));

    /// <summary>Time stamps are dimmed and the direction arrows coloured, so sent and received lines part.</summary>
    private static readonly Lazy<IHighlightingDefinition> s_log = new(() => Load("Bastion serial log", $"""
        <Rule color="Muted">^\[[0-9:.]+\]</Rule>
        <Rule color="Function">TX &gt;&gt;</Rule>
        <Rule color="Number">RX &lt;&lt;</Rule>
        {NumberRule}
        """));

    public static IHighlightingDefinition Log => s_log.Value;

    /// <summary>
    /// Takes the editor's language names ("C++ (Arduino)", "MicroPython", "Assembly (RISC-V)", ...);
    /// without a language the text stays plain.
    /// </summary>
    public static IHighlightingDefinition? ForLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return null;
        // The order of checks matters. "MicroPython" takes the first branch, "Assembly (RISC-V)"
        // the RISC-V branch, a plain "Assembly" the AVR branch, and any other name, such as "C++
        // (Arduino)", gets C/C++.
        if (language.Contains("Python", StringComparison.OrdinalIgnoreCase)) return s_python.Value;
        if (language.Contains("Assembly", StringComparison.OrdinalIgnoreCase))
            return language.Contains("RISC-V", StringComparison.OrdinalIgnoreCase) ? s_riscVAssembly.Value : s_avrAssembly.Value;
        return s_cpp.Value;
    }

    private static IHighlightingDefinition Assembly(string name, string commentStart, string registers) => Load(name, $"""
        <Span color="Comment" begin="{commentStart}" />
        <Span color="Comment" begin="//" />
        {StringSpans}
        <Rule color="Directive">\.\w+</Rule>
        <Rule color="Function">^\s*\w+:</Rule>
        <Rule color="Type">{registers}</Rule>
        {NumberRule}
        """);

    /// <summary>
    /// Each word is XML-escaped, so entries with characters such as &amp; or &lt; leave the
    /// generated markup well-formed.
    /// </summary>
    private static string Words(string color, IEnumerable<string> words) =>
        $"<Keywords color=\"{color}\">{string.Concat(words.Select(w => $"<Word>{SecurityElement.Escape(w)}</Word>"))}</Keywords>";

    private static IHighlightingDefinition Load(string name, string rules)
    {
        var xshd = $"""
            <SyntaxDefinition name="{name}" xmlns="http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008">
            {Colors}
            <RuleSet>
            {rules}
            </RuleSet>
            </SyntaxDefinition>
            """;
        using var reader = XmlReader.Create(new StringReader(xshd));
        return HighlightingLoader.Load(reader, HighlightingManager.Instance);
    }
}
