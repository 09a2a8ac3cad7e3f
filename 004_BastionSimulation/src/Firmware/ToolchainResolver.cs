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
