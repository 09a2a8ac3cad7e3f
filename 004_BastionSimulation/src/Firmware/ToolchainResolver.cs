namespace Bastion.Simulation.Firmware;

public enum CompilerLogLevel
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Zero line and column and a null path mean the message is not tied to a source location.
/// </summary>
public record CompilerLogMessage(
    CompilerLogLevel Level,
    string Message,
    int LineNumber = 0,
    int Column = 0,
    string? FilePath = null);

public class CompilationResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts empty rather than null, so consumers can read its length even when compilation fails.
    /// </summary>
    public byte[] BinaryData { get; set; } = [];
    public string? OutputBinaryPath { get; set; }
    public List<CompilerLogMessage> Logs { get; } = [];
    public string RawStdout { get; set; } = string.Empty;
    public string RawStderr { get; set; } = string.Empty;
    public int ExitCode { get; set; }
}

/// <summary>
/// FullPath is nullable, as when IsInstalled is false and no path is known.
/// </summary>
public record ToolchainInfo(
    string Name,
    string ExecutableName,
    string? FullPath,
    bool IsInstalled,
    string Description);

/// <summary>
/// Finds the external compilers a language could use on PATH. Nothing the workbench runs needs
/// them (sources are checked here and run by the simulator's interpreters and cores), so a
/// missing toolchain is reported, not required.
/// </summary>
public sealed class ToolchainResolver
{
    private static readonly Dictionary<string, ToolchainInfo[]> ByLanguage = new()
    {
        ["C++ (Arduino)"] =
        [
            new("Arduino CLI", "arduino-cli", null, false, "builds sketches for real boards"),
            new("GNU C++ for AVR", "avr-g++", null, false, "AVR C++ compiler"),
        ],
        ["C (AVR / ARM)"] =
        [
            new("GNU C for AVR", "avr-gcc", null, false, "AVR C compiler"),
            new("GNU C for ARM", "arm-none-eabi-gcc", null, false, "Cortex-M C compiler"),
        ],
        ["Assembly (AVR)"] = [new("GNU assembler for AVR", "avr-as", null, false, "AVR assembler")],
        ["Assembly (RISC-V)"] = [new("GNU assembler for RISC-V", "riscv64-unknown-elf-as", null, false, "RISC-V assembler")],
        ["MicroPython"] = [new("MicroPython cross compiler", "mpy-cross", null, false, "compiles .py to .mpy bytecode")],
    };

    /// <summary>The toolchains a language could use, each with where it was found (if anywhere).</summary>
    public IReadOnlyList<ToolchainInfo> ForLanguage(string language) =>
        ByLanguage.TryGetValue(language, out var known)
            ? known.Select(t => FindExecutable(t.ExecutableName) is string path ? t with { FullPath = path, IsInstalled = true } : t).ToList()
            : [];

    /// <summary>The full path of an executable on PATH (trying PATHEXT's endings on Windows), or null.</summary>
    public static string? FindExecutable(string name)
    {
        var endings = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var ending in endings)
            {
                string candidate = Path.Combine(dir, name + ending);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }
}
