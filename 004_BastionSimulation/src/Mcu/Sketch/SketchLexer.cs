/*
 * Turns sketch source text into a flat token list that ends in an End token, handling C-style
 * comments, literals and punctuation, and acting on #define directives while scanning. Lex walks
 * the text once with an index, a line counter and a start-of-line flag. Identifiers found in the
 * macro table are replaced on the spot by the tokens stored for them. HandleDirective fills that
 * table by lexing each macro body with the same Lex call. ReadNumber converts numeric literals,
 * and Lex turns their parse errors into a SketchException carrying the line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Bastion.Simulation.Mcu.Sketch;

public enum TokKind { End, Ident, Int, Float, String, Char, Punct }

/// <summary>
/// Text holds the source spelling, or the unescaped contents for strings; IntValue is set for Int
/// and Char tokens, FloatValue for Float tokens.
/// </summary>
public sealed record Token(TokKind Kind, string Text, int Line)
{
    public long IntValue { get; init; }
    public double FloatValue { get; init; }
}

public static class SketchLexer
{
    /// <summary>
    /// Ordered longest first because Lex takes the first entry that matches at the current
    /// position, so "&lt;&lt;=" must be tried before "&lt;&lt;" and "&lt;".
    /// </summary>
    private static readonly string[] Puncts =
    [
        "<<=", ">>=", "++", "--", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "<<", ">>", "<=",
        ">=", "==", "!=", "&&", "||", "+", "-", "*", "/", "%", "&", "|", "^", "~", "!", "<", ">",
        "=", "?", ":", ";", ",", ".", "(", ")", "{", "}", "[", "]",
    ];

    public static List<Token> Tokenize(string source)
    {
        // The macro table lives only for this call, so defines never carry over between sources.
        var macros = new Dictionary<string, List<Token>>();
        var toks = Lex(source, macros, expandMacros: true);
        // The End token takes the last token's line, or 1 for empty input, so errors at end of
        // input point at a real line.
        toks.Add(new Token(TokKind.End, "<end>", toks.Count > 0 ? toks[^1].Line : 1));
        return toks;
    }

    private static List<Token> Lex(string src, Dictionary<string, List<Token>> macros, bool expandMacros)
    {
        var toks = new List<Token>();
        var i = 0;
        var line = 1;
        var n = src.Length;
        // Only a newline sets this; spaces and comments leave it unchanged, so an indented '#'
        // still starts a directive while a '#' after code on the same line does not.
        var atLineStart = true;

        while (i < n)
        {
            var c = src[i];
            if (c == '\n') { line++; i++; atLineStart = true; continue; }
            if (char.IsWhiteSpace(c)) { i++; continue; }

            if (c == '/' && i + 1 < n && src[i + 1] == '/')
            {
                while (i < n && src[i] != '\n') i++;
                continue;
            }

            if (c == '/' && i + 1 < n && src[i + 1] == '*')
            {
                i += 2;
                while (i + 1 < n && !(src[i] == '*' && src[i + 1] == '/'))
                {
                    if (src[i] == '\n') line++;
                    i++;
                }

                // Math.Min keeps i at n when the comment is never closed, so an unclosed comment
                // simply ends the source.
                i = Math.Min(n, i + 2);
                continue;
            }

            if (c == '#' && atLineStart)
            {
                var end = i;
                // Collects the directive up to its newline, treating backslash-newline as a
                // continuation and counting the lines it spans; the final newline is left for the
                // main loop to count.
                while (end < n && src[end] != '\n')
                {
                    if (src[end] == '\\' && end + 1 < n && src[end + 1] == '\n')
                    {
                        end += 2;
                        line++;
                        continue;
                    }

                    end++;
                }

                // The text passes without its '#', with continuations turned into spaces.
                HandleDirective(src.Substring(i + 1, end - i - 1).Replace("\\\n", " ").Trim(), line, macros);
                i = end;
                continue;
            }

            atLineStart = false;

            if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < n && (char.IsLetterOrDigit(src[i]) || src[i] == '_')) i++;
                var text = src[start..i];
                // Macro bodies are stored already lexed, so their tokens are inserted as they are
                // and are not scanned again for macros; each inserted token takes the line of the
                // use site.
                if (expandMacros && macros.TryGetValue(text, out var body))
                {
                    foreach (var t in body)
                    {
                        toks.Add(t with { Line = line });
                    }
                }
                else
                {
                    toks.Add(new Token(TokKind.Ident, text, line));
                }

                continue;
            }

            // A '.' followed by a digit also starts a number, so ".5" lexes as a Float.
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(src[i + 1])))
            {
                var numberStart = i;
                try
                {
                    toks.Add(ReadNumber(src, ref i, line));
                }
                catch (Exception e) when (e is FormatException or OverflowException)
                {
                    throw new SketchException(line, $"malformed number '{src[numberStart..i]}'");
                }

                continue;
            }

            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                // Escapes are resolved here. A string with no closing quote runs to the end of the
                // source and is still emitted, carrying the line on which it ends.
                while (i < n && src[i] != '"')
                {
                    if (src[i] == '\\' && i + 1 < n)
                    {
                        i++;
                        sb.Append(Unescape(src[i]));
                    }
                    else
                    {
                        sb.Append(src[i]);
                    }

                    if (src[i] == '\n') line++;
                    i++;
                }

                i++;
                toks.Add(new Token(TokKind.String, sb.ToString(), line));
                continue;
            }

            if (c == '\'')
            {
                i++;
                // A quote (or quote and backslash) ending the source leaves no character to read.
                if (i >= n || (src[i] == '\\' && i + 1 >= n))
                {
                    throw new SketchException(line, "unterminated character constant");
                }

                // Only one character is read, and the closing quote is skipped if present;
                // IntValue holds the character code, so '\n' gives 10.
                var ch = src[i] == '\\' ? Unescape(src[++i]) : src[i];
                i++;
                if (i < n && src[i] == '\'') i++;
                toks.Add(new Token(TokKind.Char, ch.ToString(), line) { IntValue = ch });
                continue;
            }

            string? punct = null;
            foreach (var p in Puncts)
            {
                if (string.CompareOrdinal(src, i, p, 0, p.Length) == 0)
                {
                    punct = p;
                    break;
                }
            }

            if (punct is null)
            {
                throw new SketchException(line, $"unexpected character '{c}'");
            }

            toks.Add(new Token(TokKind.Punct, punct, line));
            i += punct.Length;
        }

        return toks;
    }

    private static void HandleDirective(string d, int line, Dictionary<string, List<Token>> macros)
    {
        // Only #define is acted on; any other directive, such as #include, is dropped without
        // effect.
        if (d.StartsWith("define", StringComparison.Ordinal))
        {
            var rest = d[6..].Trim();
            var idEnd = 0;
            while (idEnd < rest.Length && (char.IsLetterOrDigit(rest[idEnd]) || rest[idEnd] == '_')) idEnd++;
            if (idEnd == 0)
            {
                throw new SketchException(line, "malformed #define");
            }

            var name = rest[..idEnd];
            if (idEnd < rest.Length && rest[idEnd] == '(')
            {
                throw new SketchException(line, "function-like macros are not supported; use a function");
            }

            var rhs = rest[idEnd..].Trim();
            // The body is lexed now with the macros known so far, so redefining a name later does
            // not change bodies already stored; an empty body makes the name expand to nothing.
            macros[name] = rhs.Length == 0 ? new List<Token>() : Lex(rhs, macros, expandMacros: true);
        }
    }

    /// <summary>
    /// Unknown escapes yield the character itself, so "\q" gives 'q'.
    /// </summary>
    private static char Unescape(char c) => c switch
    {
        'n' => '\n',
        't' => '\t',
        'r' => '\r',
        '0' => '\0',
        '\\' => '\\',
        '\'' => '\'',
        '"' => '"',
        _ => c,
    };

    private static Token ReadNumber(string src, ref int i, int line)
    {
        var start = i;
        var n = src.Length;
        // The prefix checks need a character after the 0; a lone "0" falls through to the decimal
        // path.
        if (src[i] == '0' && i + 1 < n)
        {
            if (src[i + 1] is 'x' or 'X')
            {
                i += 2;
                var hs = i;
                while (i < n && Uri.IsHexDigit(src[i])) i++;
                // "0x" with no digits makes long.Parse throw a FormatException, which Lex reports
                // as a malformed number.
                var hv = long.Parse(src.AsSpan(hs, i - hs), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                SkipIntSuffix(src, ref i);
                return new Token(TokKind.Int, src[start..i], line) { IntValue = hv };
            }

            if (src[i + 1] is 'b' or 'B')
            {
                i += 2;
                long bv = 0;
                // Each binary digit shifts the value left one place, so 0b101 gives 1, then 2,
                // then 5.
                while (i < n && (src[i] == '0' || src[i] == '1')) { bv = (bv << 1) | (src[i] - '0'); i++; }
                SkipIntSuffix(src, ref i);
                return new Token(TokKind.Int, src[start..i], line) { IntValue = bv };
            }
        }

        var isFloat = false;
        // A second '.' is accepted here and then makes double.Parse throw; Lex reports it.
        while (i < n && (char.IsDigit(src[i]) || src[i] == '.')) { if (src[i] == '.') isFloat = true; i++; }
        // An exponent makes the literal a Float even without a '.', as in 1e3.
        if (i < n && (src[i] == 'e' || src[i] == 'E'))
        {
            isFloat = true;
            i++;
            if (i < n && (src[i] == '+' || src[i] == '-')) i++;
            while (i < n && char.IsDigit(src[i])) i++;
        }

        var text = src[start..i];
        if (isFloat)
        {
            // A trailing f or F is consumed but left out of the token text and the parsed value.
            if (i < n && (src[i] == 'f' || src[i] == 'F')) i++;
            return new Token(TokKind.Float, text, line) { FloatValue = double.Parse(text, CultureInfo.InvariantCulture) };
        }

        // A leading zero means octal, as in C; "019" makes Convert throw and Lex reports it.
        var iv = text.Length > 1 && text[0] == '0'
            ? Convert.ToInt64(text, 8)
            : long.Parse(text, CultureInfo.InvariantCulture);
        SkipIntSuffix(src, ref i);
        // The text keeps the u/l suffix, as the hex and binary forms do: it sets the literal's C type.
        return new Token(TokKind.Int, src[start..i], line) { IntValue = iv };
    }

    private static void SkipIntSuffix(string src, ref int i)
    {
        while (i < src.Length && (src[i] is 'u' or 'U' or 'l' or 'L')) i++;
    }
}
