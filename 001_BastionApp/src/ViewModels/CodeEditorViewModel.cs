/*
 * A view model for a firmware editor. It holds the source text, the selected language and the
 * selected target microcontroller. Each edit recomputes the line-number gutter and the brace
 * check, and each language change swaps in matching snippets and a template. CompileAndFlashAsync
 * takes one of three paths: machine code, RISC-V assembly, or the compiler manager. It can then
 * hand the source to a host-supplied FlashToSchematic callback. Every status assignment clears
 * CompilationFailed, so a failing path sets the status first and the failure flag after it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.App.Services;
using Bastion.Simulation.Firmware;

namespace Bastion.App.ViewModels;

public partial class CodeEditorViewModel : ObservableObject
{
    /// <summary>
    /// Used both by the compile path and by ExecuteMicroPythonScript.
    /// </summary>
    private readonly EmbeddedCompilerManager _compilerManager = new();
    private readonly SyntaxHighlighter _highlighter = new();

    [ObservableProperty]
    private string _sourceCode = string.Empty;

    [ObservableProperty]
    private string _selectedLanguage = "C++ (Arduino)";

    [ObservableProperty]
    private string _selectedTargetMcu = "Arduino Uno (ATmega328P)";

    [ObservableProperty]
    private string _compilationStatus = "Ready to compile & flash.";

    [ObservableProperty]
    private bool _compilationFailed;

    [ObservableProperty]
    private bool _isCompiling;

    /// <summary>
    /// These two defaults equal the Arduino Uno branch of OnSelectedTargetMcuChanged, which is the
    /// starting target.
    /// </summary>
    [ObservableProperty]
    private int _flashUsageBytes = 2048;

    [ObservableProperty]
    private int _flashTotalBytes = 32768; // 32 KiB standard (ATmega328P)

    [ObservableProperty]
    private string _loadedFirmwareFileName = "sketch.ino";

    /// <summary>
    /// Rebuilt from the whole source by UpdateGutterAndBraces on every edit.
    /// </summary>
    [ObservableProperty]
    private string _lineNumberGutter = "1";

    [ObservableProperty]
    private string _braceStatus = "✔ Braces balanced";

    [ObservableProperty]
    private bool _isBraceBalanced = true;

    /// <summary>
    /// The same collection instance is kept and refilled in place by UpdateSnippets, so a view
    /// bound to it keeps working.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CodeSnippet> _availableSnippets = new();

    [ObservableProperty]
    private CodeSnippet? _selectedSnippet;

    /// <summary>
    /// Set by the host; when it is null, every flash step is skipped. Its returned text becomes the
    /// status, and only a result starting with ✔ counts as success.
    /// </summary>
    public Func<string, string>? FlashToSchematic { get; set; }
    /// <summary>
    /// A null callback, or a null or blank result, is reported as "no firmware stored".
    /// </summary>
    public Func<string?>? LoadFromSchematic { get; set; }

    /// <summary>
    /// Order matters: LanguageNamed picks entries 1 to 4 by index. IsMicroPython and
    /// IsRiscVAssembly detect a language by the substrings "Python" and "RISC-V".
    /// </summary>
    public string[] AvailableLanguages { get; } = new[] 
    { 
        "C++ (Arduino)", 
        "C (AVR / ARM)", 
        "MicroPython", 
        "Assembly (AVR)",
        "Assembly (RISC-V)"
    };

    /// <summary>
    /// The entry of <see cref="AvailableLanguages"/> a name stands for: the entry itself, or an MCP
    /// client's "cpp", "c", "micropython", "asm" or "riscv"; C++ for any other.
    /// </summary>
    public string LanguageNamed(string name) =>
        AvailableLanguages.FirstOrDefault(l => l.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? name.Trim().ToLowerInvariant() switch
        {
            "c" => AvailableLanguages[1],
            "micropython" or "python" or "py" => AvailableLanguages[2],
            "asm" or "assembly" or "avr" => AvailableLanguages[3],
            "riscv" or "risc-v" or "rv32" => AvailableLanguages[4],
            _ => AvailableLanguages[0],
        };

    /// <summary>
    /// OnSelectedTargetMcuChanged sizes flash by the substrings "HiFive", "ESP32" and "ATtiny85".
    /// Any other entry gets the Uno sizes.
    /// </summary>
    public string[] AvailableTargetMcus { get; } = new[] 
    { 
        "Arduino Uno (ATmega328P)", 
        "ESP32-WROOM-32", 
        "ATtiny85",
        "SiFive HiFive1 (FE310 RISC-V)"
    };

    /// <summary>
    /// A fraction, not a percent. For example, 2048 of 32768 bytes gives 0.0625, which
    /// FlashUsageFormatted shows as about 6.3% through the P1 format.
    /// </summary>
    public double FlashUsagePercentage
    {
        get
        {
            // Guards against dividing by a zero or negative capacity.
            if (FlashTotalBytes <= 0) return 0;
            return (double)FlashUsageBytes / FlashTotalBytes;
        }
    }

    /// <summary>
    /// Neither derived flash property is raised automatically when the byte counts change, so each
    /// method that changes them raises both by hand.
    /// </summary>
    public string FlashUsageFormatted => $"{FlashUsageBytes:N0} / {FlashTotalBytes:N0} bytes ({FlashUsagePercentage:P1})";

    public bool IsMicroPython => SelectedLanguage.Contains("Python", StringComparison.OrdinalIgnoreCase);

    public bool IsRiscVAssembly => SelectedLanguage.Contains("RISC-V", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SelectedLanguage still holds its C++ default here, so the Arduino template loads first and
    /// then its snippets.
    /// </summary>
    public CodeEditorViewModel()
    {
        LoadDefaultTemplate();
        UpdateSnippets();
    }

    /// <summary>
    /// Replaces the editor text with a starter program for the current language, checking RISC-V
    /// before MicroPython. C++ covers every other language. Assigning SourceCode already refreshes
    /// the gutter through OnSourceCodeChanged. Resetting the status also clears any earlier
    /// failure.
    /// </summary>
    public void LoadDefaultTemplate()
    {
        if (IsRiscVAssembly)
        {
            SourceCode = @"# Bastion Virtual Workbench - RISC-V (HiFive1 / FE310) assembly
# Blinks IO5 (GPIO21). The core starts at the reset clock (about 14.4 MHz); raise it with the PLL for speed.
_start:
    li   sp, 0x80004000          # top of the 16 KiB data RAM
    li   s0, 0x10012000          # GPIO base
    li   t1, 1 << 21             # IO5 = GPIO21
    sw   t1, 0x08(s0)            # output_en
loop:
    sw   t1, 0x0C(s0)            # output_val high
    jal  delay
    sw   zero, 0x0C(s0)          # low
    jal  delay
    j    loop
delay:
    li   t2, 36000               # 4 cycles per iteration: 10 ms at 14.4 MHz
1:  addi t2, t2, -1
    bnez t2, 1b
    ret
";
            LoadedFirmwareFileName = "main.S";
        }
        else if (IsMicroPython)
        {
            SourceCode = @"# Bastion Virtual Workbench - MicroPython Firmware
import time
from machine import Pin

led = Pin(13, Pin.OUT)

print(""[MicroPython] Virtual core initialized on D13"")

for i in range(5):
    led.on()
    print(""LED ON"")
    time.sleep_ms(500)
    led.off()
    print(""LED OFF"")
    time.sleep_ms(500)
";
            LoadedFirmwareFileName = "main.py";
        }
        else
        {
            SourceCode = @"// Bastion Virtual Workbench - MCU Firmware
#include <Arduino.h>
#include <Wire.h>

#define LED_PIN 13
#define OLED_ADDR 0x3C

void setup() {
    Serial.begin(115200);
    Wire.begin();
    pinMode(LED_PIN, OUTPUT);
    
    Serial.println(F(""[BASTION] Virtual Core Initialized.""));
    Serial.println(F(""[I2C] Scanning bus at 0x3C...""));
}

void loop() {
    digitalWrite(LED_PIN, HIGH);
    Serial.println(F(""TICK: Status NORMAL""));
    delay(500);

    digitalWrite(LED_PIN, LOW);
    delay(500);
}
";
            LoadedFirmwareFileName = "sketch.ino";
        }
        CompilationStatus = "Ready to compile & flash.";
        UpdateGutterAndBraces();
    }

    /// <summary>
    /// Called after every source change. Both results are computed from the full text, not from the
    /// edited part alone.
    /// </summary>
    private void UpdateGutterAndBraces()
    {
        LineNumberGutter = SyntaxHighlighter.GenerateLineNumberGutter(SourceCode);
        var (balanced, status) = SyntaxHighlighter.CheckBraceBalance(SourceCode);
        IsBraceBalanced = balanced;
        BraceStatus = status;
    }

    /// <summary>
    /// Clears first, so snippets of an earlier language never linger. Selects the first new
    /// snippet, or null when the language has none.
    /// </summary>
    private void UpdateSnippets()
    {
        AvailableSnippets.Clear();
        var snippets = SyntaxHighlighter.GetAvailableSnippets(SelectedLanguage);
        foreach (var s in snippets)
        {
            AvailableSnippets.Add(s);
        }
        SelectedSnippet = AvailableSnippets.FirstOrDefault();
    }

    [RelayCommand]
    public void InsertSelectedSnippet()
    {
        // With nothing selected, the command changes nothing.
        if (SelectedSnippet == null) return;

        // Append the snippet at the end of the source
        SourceCode = (SourceCode.TrimEnd() + "\n\n" + SelectedSnippet.Code).TrimStart();
        AppLogService.LogInfo($"Inserted snippet '{SelectedSnippet.Name}' into editor.", "Editor");
    }

    [RelayCommand]
    public async Task CompileAndFlashAsync()
    {
        IsCompiling = true;
        CompilationStatus = "Compiling firmware via toolchain manager...";
        AppLogService.LogInfo($"Starting compilation for target '{SelectedTargetMcu}' using language '{SelectedLanguage}'...", "Compiler");

        try
        {
            // Machine code path: raw Intel HEX, or base64: with an ELF or a raw binary (which the
            // board's firmware loader decodes), is flashed as is, before any language-specific
            // compile path. base64 text counts as its decoded bytes.
            string head = SourceCode.TrimStart();
            // Detection uses the text with leading whitespace removed. The base64 prefix is
            // case-insensitive. Intel HEX needs a colon followed by at least ten hex digits.
            bool base64 = head.StartsWith("base64:", StringComparison.OrdinalIgnoreCase);
            if (base64 || System.Text.RegularExpressions.Regex.IsMatch(head, @"^:[0-9A-Fa-f]{10,}"))
            {
                try
                {
                    // The base64 payload is decoded from everything after the prefix and loaded at
                    // offset 0. The HEX path parses the full SourceCode, not the trimmed head.
                    var img = base64
                        ? Bastion.Simulation.Mcu.RiscV.RvImage.FromBinary(Convert.FromBase64String(head["base64:".Length..]), 0)
                        : Bastion.Simulation.Mcu.RiscV.RvImage.FromIntelHex(SourceCode);
                    // Usage is clamped between 4 bytes and the target's capacity. A 10-byte image
                    // on the Uno shows 10, and a 100,000-byte image shows 32768.
                    FlashUsageBytes = Math.Min(FlashTotalBytes, Math.Max(img.TotalBytes, 4));
                    AppLogService.LogInfo($"{(base64 ? "base64" : "Intel HEX")}: {img.Segments.Count} segment(s), {img.TotalBytes:N0} bytes.", "Firmware");
                    CompilationStatus = $"✔ {(base64 ? "base64" : "Intel HEX")}: {img.TotalBytes:N0} bytes.";
                    if (FlashToSchematic != null)
                    {
                        // The callback receives the original text, not the decoded image.
                        var flashResult = FlashToSchematic(SourceCode);
                        CompilationStatus = flashResult;
                        // This comes after the status assignment, because that assignment has just
                        // cleared the flag.
                        CompilationFailed = !flashResult.StartsWith('✔');   // a refused flash
                        AppLogService.LogInfo(flashResult, "Firmware");
                    }
                    // The return still runs the finally block, which refreshes the derived flash
                    // properties.
                    return;
                }
                catch (FormatException ex)
                {
                    CompilationStatus = ex.Message;
                    CompilationFailed = true;
                    AppLogService.LogError(ex.Message, "Firmware");
                    return;
                }
            }

            // RISC-V assembly path: assemble with the real text assembler and flash the image.
            if (IsRiscVAssembly)
            {
                // Code is placed at 0x20400000 and data at 0x80000000. The template's stack
                // pointer, 0x80004000, lies 0x4000 (16 KiB) above the data base.
                var asm = Bastion.Simulation.Mcu.RiscV.RvAssembler.Assemble(SourceCode, new Bastion.Simulation.Mcu.RiscV.RvAsmOptions
                {
                    TextBase = 0x20400000u,
                    DataBase = 0x80000000u
                });
                foreach (var e in asm.Errors) AppLogService.LogError(e, "Assembler");
                if (!asm.Ok)
                {
                    // Every error has already been logged above; only the first one becomes the
                    // status.
                    CompilationStatus = asm.Errors[0];
                    CompilationFailed = true;
                    return;
                }
                // Same 4-byte floor and capacity ceiling as the machine-code path.
                FlashUsageBytes = Math.Min(FlashTotalBytes, Math.Max(asm.Image.TotalBytes, 4));
                AppLogService.LogInfo($"Assembled {asm.Listing.Count} instructions, {asm.Image.TotalBytes:N0} bytes, entry 0x{asm.Image.Entry:X8}.", "Assembler");
                CompilationStatus = $"✔ Assembled {asm.Image.TotalBytes:N0} bytes.";

                if (FlashToSchematic != null)
                {
                    var flashResult = FlashToSchematic(SourceCode);
                    CompilationStatus = flashResult;
                    CompilationFailed = !flashResult.StartsWith('✔');   // a refused flash
                    AppLogService.LogInfo(flashResult, "Firmware");
                }
                return;
            }

            // All remaining languages, including MicroPython, go through the compiler manager.
            var result = await _compilerManager.CompileAsync(SourceCode, SelectedLanguage, SelectedTargetMcu);

            // Forward compiler logs to global log terminal
            foreach (var logMsg in result.Logs)
            {
                // Any compiler level other than Error or Warning is logged as Info.
                var level = logMsg.Level switch
                {
                    CompilerLogLevel.Error => LogLevel.Error,
                    CompilerLogLevel.Warning => LogLevel.Warning,
                    _ => LogLevel.Info
                };
                // A line number of zero or less means the message has no source position, so no
                // suffix is added.
                var lineStr = logMsg.LineNumber > 0 ? $" (line {logMsg.LineNumber})" : "";
                AppLogService.Instance.Log(level, "Compiler", $"{logMsg.Message}{lineStr}");
            }

            // A sketch that fails validation must fail the flash loudly rather
            // than silently succeed.
            if (result.Success && !IsMicroPython)
            {
                var sketchError = ValidateSketch(SourceCode);
                if (sketchError != null)
                {
                    result.Success = false;
                    AppLogService.LogError("Sketch error: " + sketchError, "Compiler");
                    CompilationStatus = sketchError;
                    CompilationFailed = true;
                    return;
                }
            }

            if (result.Success)
            {
                // Success shows at least 128 bytes, capped at capacity. A 40-byte binary shows
                // 128.
                FlashUsageBytes = Math.Min(FlashTotalBytes, Math.Max(result.BinaryData.Length, 128));
                CompilationStatus = $"✔ Flash Succeeded: {FlashUsageBytes:N0} bytes written to {SelectedTargetMcu} flash.";
                AppLogService.LogAudit($"Flash binary ({FlashUsageBytes:N0} bytes) uploaded to virtual MCU memory.", "App");

                // MicroPython is interpreted at Execute time, not flashed to schematic MCU text templates.
                if (!IsMicroPython && FlashToSchematic != null)
                {
                    var flashResult = FlashToSchematic(SourceCode);
                    CompilationStatus = flashResult; // Show schematic flash result
                    CompilationFailed = !flashResult.StartsWith('✔');   // a refused flash
                    AppLogService.LogInfo(flashResult, "Firmware");
                }
            }
            else
            {
                // The details are only in the forwarded compiler logs, not in the status.
                CompilationStatus = "Compilation failed. Check Log Terminal for details.";
                CompilationFailed = true;
            }
        }
        catch (Exception ex)
        {
            // Any exception other than the machine-code FormatException ends up here.
            CompilationStatus = $"Error: {ex.Message}";
            CompilationFailed = true;
            AppLogService.LogError($"Compiler manager exception: {ex.Message}", "Compiler");
        }
        finally
        {
            IsCompiling = false;
            // Raised on every exit, because several paths change FlashUsageBytes before returning.
            OnPropertyChanged(nameof(FlashUsagePercentage));
            OnPropertyChanged(nameof(FlashUsageFormatted));
        }
    }

    /// <summary>
    /// Checks that the loaded sketch program is sane. Returns an error message,
    /// or null when it is valid. Delegates to the shared Mcu validator.
    /// </summary>
    public static string? ValidateSketch(string source) =>
        Bastion.Simulation.Mcu.Sketch.SketchProgram.Validate(source, Bastion.Simulation.Mcu.McuProfile.GenericFallback);

    [RelayCommand]
    public void LoadFirmwareFromSchematic()
    {
        var text = LoadFromSchematic?.Invoke();
        if (string.IsNullOrWhiteSpace(text))
        {
            CompilationStatus = "The microcontroller has no firmware stored yet.";
            return;
        }
        // Setting SourceCode refreshes the gutter and braces. The status is set afterwards, so any
        // earlier failure flag is cleared.
        SourceCode = text!;
        CompilationStatus = "✔ Loaded the firmware stored in the schematic's microcontroller.";
    }

    [RelayCommand]
    public void ExecuteMicroPythonScript()
    {
        AppLogService.LogInfo("Executing MicroPython script in virtual interpreter...", "Python");
        // Runs the current text directly, with no compile step, and logs each returned line as
        // Info. The final status does not depend on those lines.
        var logs = _compilerManager.ExecuteMicroPythonScript(SourceCode);
        foreach (var log in logs)
        {
            AppLogService.LogInfo(log, "Python");
        }
        CompilationStatus = "✔ MicroPython execution completed.";
    }

    /// <summary>
    /// Builds two 16-byte data records, at 0x0000 and 0x0010, plus the end-of-file record. It
    /// parses them back and sums the data lengths: 16 + 16 = 32 bytes. It leaves SourceCode
    /// untouched and never calls FlashToSchematic.
    /// </summary>
    [RelayCommand]
    public void LoadSampleHex()
    {
        // Sample: two 16-byte segments of AVR jump vectors @ 0x0000 and 0x0010
        var seg1Bytes = new byte[] { 0x0C, 0x94, 0x34, 0x00, 0x0C, 0x94, 0x51, 0x00, 0x0C, 0x94, 0x51, 0x00, 0x0C, 0x94, 0x51, 0x00 };
        var seg2Bytes = new byte[] { 0x0C, 0x94, 0x51, 0x00, 0x0C, 0x94, 0x51, 0x00, 0x0C, 0x94, 0x51, 0x00, 0x0C, 0x94, 0x51, 0x00 };

        var seg1 = IntelHexParser.CreateRecord(0x0000, 0x00, seg1Bytes);
        var seg2 = IntelHexParser.CreateRecord(0x0010, 0x00, seg2Bytes);

        var hexContent = $"{seg1}\n{seg2}\n:00000001FF";

        var parsed = IntelHexParser.ParseHex(hexContent);
        int total = 0;
        foreach(var s in parsed) total += s.Data.Length;

        // Unlike the compile paths, this value is not clamped to capacity.
        FlashUsageBytes = total;
        LoadedFirmwareFileName = "firmware_release.hex";
        CompilationStatus = $"✔ Intel HEX Loaded: {parsed.Count} segments, {total} bytes flashed.";
        AppLogService.LogInfo($"Flashed raw Intel HEX image ({total} bytes).", "Firmware");
        OnPropertyChanged(nameof(FlashUsagePercentage));
        OnPropertyChanged(nameof(FlashUsageFormatted));
    }

    partial void OnSourceCodeChanged(string value)
    {
        // Runs on every edit, including the template and snippet insertions made by this class.
        UpdateGutterAndBraces();
    }

    /// <summary>
    /// A language switch discards the current text: the default template replaces it after the
    /// snippets are refreshed.
    /// </summary>
    partial void OnSelectedLanguageChanged(string value)
    {
        // Both flags are computed from SelectedLanguage, so they are raised here by hand.
        OnPropertyChanged(nameof(IsMicroPython));
        OnPropertyChanged(nameof(IsRiscVAssembly));
        UpdateSnippets();
        LoadDefaultTemplate();
    }

    /// <summary>
    /// The checks run in order, HiFive first. Any name matching none of them, the Uno included,
    /// gets 32 KiB. The usage value is a fixed starting figure per target, not a measurement.
    /// </summary>
    partial void OnSelectedTargetMcuChanged(string value)
    {
        // Dynamically update flash capacity when target MCU changes
        if (value.Contains("HiFive"))
        {
            FlashTotalBytes = 4194304; // 4 MiB
            FlashUsageBytes = 4096;
        }
        else if (value.Contains("ESP32"))
        {
            FlashTotalBytes = 4194304; // 4 MiB
            FlashUsageBytes = 131072;
        }
        else if (value.Contains("ATtiny85"))
        {
            FlashTotalBytes = 8192; // 8 KiB
            FlashUsageBytes = 1024;
        }
        else // Arduino Uno
        {
            FlashTotalBytes = 32768; // 32 KiB
            FlashUsageBytes = 2048;
        }
        
        OnPropertyChanged(nameof(FlashUsagePercentage));
        OnPropertyChanged(nameof(FlashUsageFormatted));
    }

    /// <summary>
    /// Every status change clears the failure flag, so a failing path must set CompilationStatus
    /// first and CompilationFailed after it. Each later status also clears an earlier failure; a
    /// flash result without the leading ✔ of success raises it again.
    /// </summary>
    partial void OnCompilationStatusChanged(string value)
    {
        // The toolkit's setter raises no change event when the flag is already false.
        CompilationFailed = false;
    }
}
