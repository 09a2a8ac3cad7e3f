/*
 * Turns editor source text into coloured tokens with one regular expression for Python-like text
 * and another for C/Arduino-like text. Each match is then classified by its first characters and
 * by lookups in the static word sets. The static helpers work on the raw text on their own. One
 * counts newline characters to build a line-number gutter. One walks the text as a small state
 * machine tracking comments, literals and a stack of open brackets. One returns ready-made snippet
 * lists chosen by the same Python test on the language name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bastion.App.Services
{
    /// <summary>
    /// Represents a classified code token for syntax highlighting.
    /// </summary>
    public enum SyntaxTokenType
    {
        Keyword,
        Type,
        Function,
        Number,
        StringLiteral,
        Comment,
        Preprocessor,
        Identifier,
        Operator,
        Punctuation,
        Whitespace
    }

    /// <summary>
    /// Represents a single tokenized segment of code.
    /// </summary>
    public class SyntaxToken
    {
        public string Text { get; set; }
        public SyntaxTokenType Type { get; set; }
        /// <summary>
        /// A "#rrggbb" string chosen by Tokenize from the token type; the light-gray identifier
        /// colour also goes to every single symbol character.
        /// </summary>
        public string HexColor { get; set; }

        public SyntaxToken(string text, SyntaxTokenType type, string hexColor)
        {
            Text = text;
            Type = type;
            HexColor = hexColor;
        }
    }

    /// <summary>
    /// Defines a code snippet template for insertion into the editor.
    /// </summary>
    public class CodeSnippet
    {
        public string Name { get; set; }
        public string Shortcut { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }

        public CodeSnippet(string name, string shortcut, string description, string code)
        {
            Name = name;
            Shortcut = shortcut;
            Description = description;
            Code = code;
        }

        /// <summary>
        /// Display text combines both fields, e.g. "Blink LED (blink)".
        /// </summary>
        public override string ToString() => $"{Name} ({Shortcut})";
    }

    /// <summary>
    /// Service providing lexer-based syntax coloring and code formatting utilities.
    /// </summary>
    public class SyntaxHighlighter
    {
        // Common C++ / Arduino Keywords
        internal static readonly HashSet<string> CppKeywords = new(StringComparer.Ordinal)
        {
            "if", "else", "while", "for", "do", "return", "switch", "case", "default", "break", "continue",
            "goto", "new", "delete", "sizeof", "typedef", "struct", "class", "enum", "union", "public", "private",
            "protected", "virtual", "override", "static", "const", "extern", "volatile", "inline", "true", "false",
            "namespace", "using", "template"
        };

        // Common Built-in C/C++ data types
        internal static readonly HashSet<string> CppTypes = new(StringComparer.Ordinal)
        {
            "void", "bool", "char", "int", "short", "long", "float", "double", "unsigned", "signed",
            "uint8_t", "uint16_t", "uint32_t", "int8_t", "int16_t", "int32_t", "size_t", "byte", "word",
            "String", "boolean"
        };

        // Arduino / Embedded built-in functions
        internal static readonly HashSet<string> EmbeddedFunctions = new(StringComparer.Ordinal)
        {
            "setup", "loop", "pinMode", "digitalWrite", "digitalRead", "analogRead", "analogWrite",
            "delay", "delayMicroseconds", "millis", "micros", "pulseIn", "tone", "noTone", "shiftOut",
            "shiftIn", "attachInterrupt", "detachInterrupt", "interrupts", "noInterrupts",
            "HIGH", "LOW", "INPUT", "OUTPUT", "INPUT_PULLUP", "LED_BUILTIN"
        };

        // MicroPython Keywords
        internal static readonly HashSet<string> PythonKeywords = new(StringComparer.Ordinal)
        {
            "def", "class", "import", "from", "as", "if", "elif", "else", "while", "for", "in",
            "try", "except", "finally", "raise", "with", "pass", "return", "yield", "lambda",
            "True", "False", "None", "and", "or", "not", "is", "global", "nonlocal"
        };

        // MicroPython embedded modules / methods
        internal static readonly HashSet<string> PythonEmbeddedModules = new(StringComparer.Ordinal)
        {
            "machine", "Pin", "ADC", "PWM", "I2C", "SPI", "UART", "Timer", "RTC", "WDT",
            "time", "sleep", "sleep_ms", "sleep_us", "ticks_ms", "ticks_diff", "on", "off", "value"
        };

        /// <summary>
        /// Tokenizes source code of a given language into a list of classified SyntaxTokens.
        /// </summary>
        public List<SyntaxToken> Tokenize(string sourceCode, string language)
        {
            var tokens = new List<SyntaxToken>();
            // Null or empty source returns an empty list before language is read; for any other
            // source, language must be non-null because Contains dereferences it.
            if (string.IsNullOrEmpty(sourceCode)) return tokens;

            // Any language name containing "Python" in any letter case, such as "MicroPython",
            // takes the Python rules; every other name is treated as C/C++/Arduino.
            bool isPython = language.Contains("Python", StringComparison.OrdinalIgnoreCase);

            string pattern;
            // Both patterns are ordered alternations: at each position the first group that
            // matches wins, so comments and strings are tried before numbers and names, and the
            // last group takes any single symbol character. A '#' inside a Python string is not a
            // comment, because the string starting earlier is matched first: print('a # b') yields
            // the string token 'a # b'.
            if (isPython)
            {
                // Python comments start with '#'
                pattern = @"(#.*?$)|("".*?""|'.*?')|(\b\d+(?:\.\d+)?\w*\b)|([a-zA-Z_]\w*)|(\s+)|([^\s\w])";
            }
            else
            {
                // The C pattern adds a group that takes only the directive word at a line start,
                // so "#include <Arduino.h>" yields "#include", then "<", "Arduino", ".", "h" and
                // ">" as separate tokens. A number match absorbs trailing word characters, so
                // "0x1F" and "3.14f" are single number tokens.
                pattern = @"(//.*?$|/\*.*?\*/)|("".*?""|'.*?')|(^\s*#\s*\w+)|(\b\d+(?:\.\d+)?\w*\b)|([a-zA-Z_]\w*)|(\s+)|([^\s\w])";
            }
            // Multiline lets ^ and $ match at each line start and end, so a line comment stops at
            // its newline. Singleline lets . cross newlines, so a block comment or string runs
            // across lines up to its first closing delimiter. A character no group accepts, such
            // as a non-ASCII letter, is part of no match and is left out of the token list.
            var matches = Regex.Matches(sourceCode, pattern, RegexOptions.Multiline | RegexOptions.Singleline);

            // Matches arrive in source order, and the checks below run in order, so the first test
            // that fits decides the type.
            foreach (Match match in matches)
            {
                string val = match.Value;

                if (isPython)
                {
                    // In Python text only the comment group yields a value starting with '#',
                    // because that group always matches from a '#' to the line end.
                    if (val.StartsWith("#"))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Comment, "#71717a")); // Zinc/Gray comment
                    }
                    else if (val.StartsWith("\"") || val.StartsWith("'"))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.StringLiteral, "#f59e0b")); // Amber string
                    }
                    else if (char.IsDigit(val[0]))
                    {
                        // val is never empty, since every group needs at least one character, so
                        // val[0] cannot go out of range; a leading digit means the number group
                        // matched.
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Number, "#4ade80")); // Green number
                    }
                    else if (PythonKeywords.Contains(val))
                    {
                        // Lookups are ordinal and case-sensitive: "True" is a keyword here, but
                        // "true" falls through to Identifier.
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Keyword, "#c084fc")); // Purple keyword
                    }
                    else if (PythonEmbeddedModules.Contains(val))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Function, "#38bdf8")); // Sky Blue embedded module/method
                    }
                    else if (string.IsNullOrWhiteSpace(val))
                    {
                        // A whitespace run, including any line breaks in it, becomes a single
                        // token.
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Whitespace, "#ffffff"));
                    }
                    else
                    {
                        // This branch also receives each single symbol character from the last
                        // group; e.g. "==" arrives as two "=" tokens, both typed Identifier.
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Identifier, "#e4e4e7")); // Light gray standard text
                    }
                }
                else
                {
                    if (val.StartsWith("//") || val.StartsWith("/*"))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Comment, "#71717a")); // Zinc/Gray comment
                    }
                    else if (val.StartsWith("\"") || val.StartsWith("'"))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.StringLiteral, "#f59e0b")); // Amber string
                    }
                    else if (val.TrimStart().StartsWith("#"))
                    {
                        // TrimStart lets a directive match even with leading spaces; a lone "#"
                        // from the symbol group also lands here and is typed Preprocessor.
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Preprocessor, "#ec4899")); // Pink preprocessor directive
                    }
                    else if (char.IsDigit(val[0]))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Number, "#4ade80")); // Green number
                    }
                    else if (CppKeywords.Contains(val))
                    {
                        // The keyword, type and embedded-function sets share no word, so each word
                        // can reach only one of these three branches.
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Keyword, "#c084fc")); // Purple keyword
                    }
                    else if (CppTypes.Contains(val))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Type, "#60a5fa")); // Blue type
                    }
                    else if (EmbeddedFunctions.Contains(val))
                    {
                        // Arduino constants such as HIGH and OUTPUT are in this set too, so they
                        // are typed Function.
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Function, "#38bdf8")); // Sky Blue embedded function
                    }
                    else if (string.IsNullOrWhiteSpace(val))
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Whitespace, "#ffffff"));
                    }
                    else
                    {
                        tokens.Add(new SyntaxToken(val, SyntaxTokenType.Identifier, "#e4e4e7")); // Light gray standard text
                    }
                }
            }

            return tokens;
        }

        /// <summary>
        /// Generates a formatted line number gutter text for the active code.
        /// </summary>
        public static string GenerateLineNumberGutter(string sourceCode)
        {
            // One number per line as counted by GetLineCount; e.g. "a\nb\n" counts three lines and
            // gives "1", "2" and "3" on separate lines.
            int lines = GetLineCount(sourceCode);
            var sb = new StringBuilder();
            for (int i = 1; i <= lines; i++)
            {
                sb.AppendLine(i.ToString());
            }
            // TrimEnd drops the line break AppendLine adds after the last number, so the gutter
            // has as many lines as the count.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Gets total line count.
        /// </summary>
        public static int GetLineCount(string sourceCode)
        {
            // Null or empty text still counts as one line, so the gutter shows at least "1".
            if (string.IsNullOrEmpty(sourceCode)) return 1;
            int lines = 1;
            for (int i = 0; i < sourceCode.Length; i++)
            {
                // Only '\n' is counted, so "\r\n" endings count once and a lone '\r' starts no
                // line; a trailing newline adds an empty last line.
                if (sourceCode[i] == '\n') lines++;
            }
            return lines;
        }

        /// <summary>
        /// Verifies brace, bracket, and parenthesis balance and syntax integrity, ignoring
        /// brackets within C-style comments, line comments, and string/character literals.
        /// </summary>
        public static (bool valid, string summary) CheckBraceBalance(string sourceCode)
        {
            // Each opener is stored with its line so error messages can point back to it.
            // sourceCode must be non-null; an empty string gives the balanced result.
            var stack = new Stack<(char Char, int Line)>();
            int line = 1;
            bool inLineComment = false;
            bool inBlockComment = false;
            bool inString = false;
            char stringChar = '\0';

            for (int i = 0; i < sourceCode.Length; i++)
            {
                char c = sourceCode[i];

                // The newline check comes first, so lines are counted inside comments and literals
                // too. It is the only thing that ends a line comment; a literal stays open across
                // a newline.
                if (c == '\n')
                {
                    line++;
                    inLineComment = false;
                    continue;
                }

                if (inLineComment) continue;

                if (inBlockComment)
                {
                    if (c == '*' && i + 1 < sourceCode.Length && sourceCode[i + 1] == '/')
                    {
                        inBlockComment = false;
                        i++;
                    }
                    continue;
                }

                if (inString)
                {
                    // A backslash consumes the next character, so an escaped quote such as \" does
                    // not close the literal.
                    if (c == '\\')
                    {
                        // Skip escaped character
                        if (i + 1 < sourceCode.Length)
                        {
                            i++;
                        }
                    }
                    else if (c == stringChar)
                    {
                        // Only the quote character that opened the literal closes it, so a '
                        // inside "..." is ignored.
                        inString = false;
                    }
                    continue;
                }

                // Check for comment starts
                if (c == '/' && i + 1 < sourceCode.Length && sourceCode[i + 1] == '/')
                {
                    // The second '/' is skipped with i++, and the rest of the line is ignored
                    // until the newline check resets the flag.
                    inLineComment = true;
                    i++;
                    continue;
                }

                if (c == '/' && i + 1 < sourceCode.Length && sourceCode[i + 1] == '*')
                {
                    inBlockComment = true;
                    i++;
                    continue;
                }

                // Check for string / char literal starts
                if (c == '"' || c == '\'')
                {
                    // Single and double quotes both open a literal; stringChar remembers which
                    // one.
                    inString = true;
                    stringChar = c;
                    continue;
                }

                // Process bracket balance
                if (c == '{' || c == '(' || c == '[')
                {
                    stack.Push((c, line));
                }
                else if (c == '}' || c == ')' || c == ']')
                {
                    if (stack.Count == 0)
                    {
                        return (false, $"Unexpected closing bracket '{c}' at line {line}.");
                    }

                    var top = stack.Pop();
                    char open = top.Char;
                    int openLine = top.Line;

                    // A closer must pair with the most recent opener. "(]" pops '(' against ']'
                    // and returns a mismatch naming both lines. Checking stops at the first error.
                    bool matched = (c == '}' && open == '{') ||
                                   (c == ')' && open == '(') ||
                                   (c == ']' && open == '[');

                    if (!matched)
                    {
                        return (false, $"Mismatched bracket '{c}' at line {line} (opened with '{open}' at line {openLine}).");
                    }
                }
            }

            // Leftover openers mean unclosed brackets. Peek reports the most recently opened one,
            // so "{ (" reports '(' rather than '{'.
            if (stack.Count > 0)
            {
                var top = stack.Peek();
                char open = top.Char;
                int openLine = top.Line;
                return (false, $"Unclosed bracket '{open}' from line {openLine}.");
            }

            return (true, "All brackets and parentheses are balanced.");
        }

        /// <summary>
        /// Gets common code snippet templates for embedded/microcontroller programming.
        /// </summary>
        public static IReadOnlyList<CodeSnippet> GetAvailableSnippets(string language)
        {
            // Same Python test as Tokenize: a name containing "Python" gets the MicroPython list
            // and any other name the Arduino list; a null name throws from Contains.
            if (language.Contains("Python", StringComparison.OrdinalIgnoreCase))
            {
                return new List<CodeSnippet>
                {
                    new CodeSnippet("Blink LED", "blink", "Toggle GPIO pin with sleep delay",
                        "from machine import Pin\nimport time\n\nled = Pin(2, Pin.OUT)\nwhile True:\n    led.value(1)\n    time.sleep_ms(500)\n    led.value(0)\n    time.sleep_ms(500)\n"),
                    new CodeSnippet("Analog Read (ADC)", "adc", "Read 12-bit ADC voltage from pin",
                        "from machine import ADC, Pin\nimport time\n\nadc = ADC(Pin(34))\nadc.atten(ADC.ATTN_11DB) # 0 - 3.3V range\n\nwhile True:\n    raw = adc.read()\n    voltage = raw * (3.3 / 4095.0)\n    print(f\"ADC: {raw} | Voltage: {voltage:.2f}V\")\n    time.sleep(1)\n"),
                    new CodeSnippet("I2C Scanner", "i2c", "Scan I2C bus for connected sensors",
                        "from machine import I2C, Pin\n\ni2c = I2C(0, scl=Pin(22), sda=Pin(21), freq=400000)\ndevices = i2c.scan()\nprint('I2C Scan complete. Found:', [hex(d) for d in devices])\n")
                };
            }

            return new List<CodeSnippet>
            {
                new CodeSnippet("Arduino Setup & Loop", "sketch", "Standard Arduino entrypoints",
                    "#include <Arduino.h>\n\nvoid setup() {\n    Serial.begin(115200);\n}\n\nvoid loop() {\n    // Your main virtual hardware loop\n}\n"),
                new CodeSnippet("Blink LED", "blink", "Classic pin toggle with delay",
                    "const int ledPin = 13;\n\nvoid setup() {\n    pinMode(ledPin, OUTPUT);\n}\n\nvoid loop() {\n    digitalWrite(ledPin, HIGH);\n    delay(500);\n    digitalWrite(ledPin, LOW);\n    delay(500);\n}\n"),
                new CodeSnippet("Serial Print Debugger", "serial", "Print formatted text to Serial Monitor",
                    "void logStatus(const char* msg, int val) {\n    Serial.print(F(\"[STATUS] \"));\n    Serial.print(msg);\n    Serial.print(F(\" = \"));\n    Serial.println(val);\n}\n"),
                new CodeSnippet("I2C Bus Init", "wire", "Initialize Wire I2C communication",
                    "#include <Wire.h>\n\nvoid setupI2C() {\n    Wire.begin();\n    Serial.println(F(\"I2C Master Bus Ready.\"));\n}\n")
            };
        }
    }
}
