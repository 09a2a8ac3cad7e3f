/*
 * Checks embedded source in-process for the errors a compiler would stop at, and runs MicroPython
 * scripts on IronPython. Compile logs which toolchains are on PATH, dispatches on the exact
 * language string to a bracket check, required-function regexes, a Python parse or an AVR mnemonic
 * check, and on success returns the source's UTF-8 bytes as the binary. ExecuteMicroPythonScript
 * builds a fresh IronPython runtime for each call, runs Python text for the time and machine
 * modules into it, counts trace events to stop a runaway script, and returns the captured output
 * followed by any error.
 */
using System.Text;
using System.Text.RegularExpressions;
using IronPython.Hosting;
using IronPython.Runtime.Exceptions;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Bastion.Simulation.Firmware;

/// <summary>
/// The code editor's compile step. Sources are run by the simulator (sketches by the interpreter,
/// RISC-V assembly by the assembler and core), so compiling here means checking the source
/// in-process for the errors a compiler would stop at, sizing what gets flashed (the source
/// itself), and telling which external toolchains are on PATH. MicroPython scripts run on
/// IronPython with small <c>machine</c> and <c>time</c> modules in simulated time.
/// </summary>
public sealed class EmbeddedCompilerManager
{
    /// <summary>Python line events a script may take before it is stopped as a runaway loop.</summary>
    private const long MaxScriptSteps = 2_000_000;

    private readonly ToolchainResolver _toolchains = new();

    /// <summary>
    /// Runs the whole check on the thread pool and hands back its result through the task; nothing
    /// here can cancel it.
    /// </summary>
    public Task<CompilationResult> CompileAsync(string source, string language, string targetMcu) =>
        Task.Run(() => Compile(source, language, targetMcu));

    private CompilationResult Compile(string source, string language, string targetMcu)
    {
        var result = new CompilationResult();
        result.Logs.Add(new(CompilerLogLevel.Info, $"Checking {language} source for {targetMcu}."));
        foreach (var t in _toolchains.ForLanguage(language))
            result.Logs.Add(new(CompilerLogLevel.Info, t.IsInstalled
                ? $"{t.Name} found at {t.FullPath}."
                : $"{t.Name} ({t.ExecutableName}) is not on PATH; the built-in simulator runs the source."));

        // Matching is by exact display string, so any other spelling or case falls to the default
        // error.
        switch (language)
        {
            case "C++ (Arduino)":
                CheckBrackets(source, result);
                // Each regex accepts the name followed by '(' anywhere in the text, so "void setup
                // ()" passes.
                if (!Regex.IsMatch(source, @"\bsetup\s*\(")) Error(result, "no setup() function: an Arduino sketch needs setup() and loop()");
                if (!Regex.IsMatch(source, @"\bloop\s*\(")) Error(result, "no loop() function: an Arduino sketch needs setup() and loop()");
                break;
            case "C (AVR / ARM)":
                CheckBrackets(source, result);
                // Accepts main() alone, or setup() and loop() together; setup() without loop()
                // fails.
                if (!Regex.IsMatch(source, @"\bmain\s*\(") && !(Regex.IsMatch(source, @"\bsetup\s*\(") && Regex.IsMatch(source, @"\bloop\s*\(")))
                    Error(result, "no main() (or setup() and loop()) function");
                break;
            case "MicroPython":
                // Compile only parses the script without running it; the exception's line and
                // column go into the logged error.
                try { Python.CreateEngine().CreateScriptSourceFromString(source, SourceCodeKind.File).Compile(); }
                catch (SyntaxErrorException e) { Error(result, "SyntaxError: " + e.Message, e.Line, e.Column); }
                break;
            case "Assembly (AVR)":
                CheckAvrAssembly(source, result);
                break;
            default:
                Error(result, $"the language '{language}' is not supported here");
                break;
        }

        // Success is read back from the logs, so an Error from any check fails the build while the
        // earlier Info lines do not.
        result.Success = result.Logs.All(l => l.Level != CompilerLogLevel.Error);
        result.ExitCode = result.Success ? 0 : 1;
        if (result.Success)
        {
            // The image is the source text itself, so for non-ASCII text the byte count exceeds
            // the character count.
            result.BinaryData = Encoding.UTF8.GetBytes(source);
            result.Logs.Add(new(CompilerLogLevel.Info, $"{result.BinaryData.Length:N0} bytes of {language} source for {targetMcu}."));
        }
        return result;
    }

    /// <summary>
    /// Line and column stay 0 when a check has no position to report.
    /// </summary>
    private static void Error(CompilationResult result, string message, int line = 0, int column = 0) =>
        result.Logs.Add(new(CompilerLogLevel.Error, message, line, column));

    /// <summary>Matches (), [] and {} outside comments, strings and character literals.</summary>
    private static void CheckBrackets(string source, CompilationResult result)
    {
        // Each open bracket keeps where it was opened, so an unclosed one is reported at its
        // start. Every check below returns at the first error.
        var open = new Stack<(char C, int Line, int Column)>();
        int line = 1, column = 0;
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            column++;
            if (c == '\n') { line++; column = 0; continue; }
            // Stops just before the newline so the loop still sees it and counts the line.
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/') { while (i + 1 < source.Length && source[i + 1] != '\n') i++; continue; }
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                int end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) { Error(result, "unterminated /* comment", line, column); return; }
                for (int j = i; j < end; j++) if (source[j] == '\n') { line++; column = 0; }
                // Leaves i on the closing '/', which the loop's i++ steps past.
                i = end + 1;
                continue;
            }
            if (c is '"' or '\'')
            {
                int j = i + 1;
                while (j < source.Length && source[j] != c && source[j] != '\n') j += source[j] == '\\' ? 2 : 1;
                if (j >= source.Length || source[j] != c) { Error(result, $"missing closing {c}", line, column); return; }
                column += j - i;
                i = j;
                continue;
            }
            if (c is '(' or '[' or '{') open.Push((c, line, column));
            else if (c is ')' or ']' or '}')
            {
                char want = c == ')' ? '(' : c == ']' ? '[' : '{';
                if (open.Count == 0) { Error(result, $"unexpected '{c}'", line, column); return; }
                // A mismatch is reported where it started: the bracket left open.
                var o = open.Peek();
                if (o.C != want) { Error(result, $"'{o.C}' is never closed", o.Line, o.Column); return; }
                open.Pop();
            }
        }
        // Only the innermost bracket still open is reported.
        if (open.Count > 0) { var o = open.Peek(); Error(result, $"'{o.C}' is never closed", o.Line, o.Column); }
    }

    /// <summary>
    /// Case-insensitive, so "LDI" and "ldi" both match.
    /// </summary>
    private static readonly HashSet<string> AvrMnemonics = new(
        ("adc add adiw and andi asr bclr bld brbc brbs brcc brcs break breq brge brhc brhs brid brie brlo brlt brmi brne " +
         "brpl brsh brtc brts brvc brvs bset bst call cbi cbr clc clh cli cln clr cls clt clv clz com cp cpc cpi cpse dec " +
         "des eicall eijmp elpm eor fmul fmuls fmulsu icall ijmp in inc jmp lac las lat ld ldd ldi lds lpm lsl lsr mov movw " +
         "mul muls mulsu neg nop or ori out pop push rcall ret reti rjmp rol ror sbc sbci sbi sbic sbis sbiw sbr sbrc sbrs " +
         "sec seh sei sen ser ses set sev sez sleep spm st std sts sub subi swap tst wdr xch").Split(' '),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Each statement must be a label, a directive or an AVR instruction.</summary>
    private static void CheckAvrAssembly(string source, CompilationResult result)
    {
        var lines = source.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string text = lines[n];
            // ';' or '#' starts a comment, except on #include and #define lines, which keep their
            // text and are skipped by the '#' test below.
            int comment = text.IndexOfAny([';', '#']);
            if (comment >= 0 && !text.TrimStart().StartsWith("#include") && !text.TrimStart().StartsWith("#define")) text = text[..comment];
            // Strips one leading label, a name or a number followed by a colon: "loop: rjmp loop"
            // becomes "rjmp loop", "1: nop" becomes "nop".
            text = Regex.Replace(text.Trim(), @"^([A-Za-z_.$][\w.$]*|\d+)\s*:\s*", "");
            // Blank lines, directives starting with '.' and lines starting with '#' are accepted
            // unchecked.
            if (text.Length == 0 || text[0] is '.' or '#') continue;
            // The mnemonic is the text up to the first space or tab: "ldi r16, 1" gives "ldi".
            // Errors are reported on the 1-based line at column 1.
            string mnemonic = text.Split([' ', '\t'], 2)[0];
            if (!AvrMnemonics.Contains(mnemonic)) Error(result, $"unknown AVR instruction '{mnemonic}'", n + 1, 1);
        }
    }

    /// <summary>
    /// Runs a MicroPython script and returns what it printed, line by line, then the error that
    /// stopped it (if any). time.sleep* advance a simulated clock instead of waiting, and a script
    /// that runs away (a busy loop) is stopped after a fixed number of steps.
    /// </summary>
    public IEnumerable<string> ExecuteMicroPythonScript(string script)
    {
        // The output is set before the engine exists: Python's stdout takes its encoding then, and
        // would otherwise follow the console's (UTF-16 under some hosts).
        var runtime = Python.CreateRuntime();
        // stdout and stderr share one stream, so printed lines and error text keep their order.
        var output = new MemoryStream();
        runtime.IO.SetOutput(output, Encoding.UTF8);
        runtime.IO.SetErrorOutput(output, Encoding.UTF8);
        var engine = Python.GetEngine(runtime);
        // The module texts below run into modules named time and machine created on this engine,
        // giving the script a simulated clock and pins.
        engine.Execute(TimeModule, Python.CreateModule(engine, "time"));
        engine.Execute(MachineModule, Python.CreateModule(engine, "machine"));
        string? failure = null;
        long steps = 0;
        TracebackDelegate? trace = null;
        // Every trace event counts a step; the callback returns itself so tracing continues, and
        // after 2,000,000 events it throws, which the catch below turns into the failure line.
        trace = (frame, kind, payload) =>
            ++steps > MaxScriptSteps ? throw new TimeoutException($"stopped after {MaxScriptSteps:N0} steps (an endless loop?)") : trace!;
        Python.SetTrace(engine, trace);
        try
        {
            engine.CreateScriptSourceFromString(script, SourceCodeKind.File).Execute(engine.CreateScope());
        }
        catch (SyntaxErrorException e) { failure = $"SyntaxError: {e.Message} (line {e.Line})"; }
        catch (SystemExitException) { }
        catch (TimeoutException e) { failure = "Script " + e.Message; }
        catch (Exception e) { failure = engine.GetService<ExceptionOperations>().FormatException(e).TrimEnd(); }
        finally { Python.SetTrace(engine, null); }

        // Carriage returns are dropped before splitting, so "a\r\nb\r\n" gives "a", "b" and a
        // trailing empty item, which the next line removes.
        var lines = Encoding.UTF8.GetString(output.ToArray()).Replace("\r", "").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        if (failure != null) lines.AddRange(failure.Split('\n'));
        return lines;
    }

    /// <summary>
    /// The clock is microseconds in a one-element list so the functions can change it without a
    /// global statement; sleeping only advances it. sleep(0.5) adds 500000, after which ticks_ms()
    /// returns 500; ticks_diff subtracts without wraparound.
    /// </summary>
    private const string TimeModule = """
        _us = [0]
        def sleep(s): _us[0] += int(s * 1000000)
        def sleep_ms(ms): _us[0] += int(ms) * 1000
        def sleep_us(us): _us[0] += int(us)
        def ticks_ms(): return _us[0] // 1000
        def ticks_us(): return _us[0]
        def ticks_cpu(): return _us[0]
        def ticks_add(ticks, delta): return ticks + delta
        def ticks_diff(new, old): return new - old
        def time(): return _us[0] // 1000000
        def time_ns(): return _us[0] * 1000
        """;

    /// <summary>
    /// Pin only remembers its last written value, starting at 1 with PULL_UP and 0 otherwise; irq
    /// registers nothing. freq stores the requested rate, and reset raises SystemExit.
    /// </summary>
    private const string MachineModule = """
        class Pin:
            IN = 0
            OUT = 1
            OPEN_DRAIN = 2
            PULL_UP = 1
            PULL_DOWN = 2
            IRQ_RISING = 1
            IRQ_FALLING = 2
            def __init__(self, id, mode=-1, pull=-1, value=None):
                self.id = id
                self.mode = mode
                self.pull = pull
                self._value = 1 if pull == Pin.PULL_UP else 0
                if value is not None: self._value = 1 if value else 0
            def init(self, mode=-1, pull=-1, value=None):
                self.__init__(self.id, mode, pull, value)
            def value(self, x=None):
                if x is None: return self._value
                self._value = 1 if x else 0
            def __call__(self, x=None): return self.value(x)
            def on(self): self._value = 1
            def off(self): self._value = 0
            def high(self): self._value = 1
            def low(self): self._value = 0
            def toggle(self): self._value ^= 1
            def irq(self, handler=None, trigger=3): return None
            def __repr__(self): return "Pin(%r)" % (self.id,)
        _freq = [160000000]
        def freq(hz=None):
            if hz is None: return _freq[0]
            _freq[0] = hz
        def reset(): raise SystemExit
        def unique_id(): return b"BASTION0"
        """;
}
