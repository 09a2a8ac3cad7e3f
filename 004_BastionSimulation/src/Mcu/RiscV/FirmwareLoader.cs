using System.Text.RegularExpressions;

namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// Recognises what a firmware source is and turns it into memory segments:
/// Intel HEX and base64 ELF/binary are passed straight through, and, for a chip
/// with a built-in RISC-V system on chip, a RISC-V assembly source is assembled
/// into one. Sketches are not built here; the caller compiles them.
/// </summary>
public static class FirmwareLoader {
    static readonly Regex SketchRx = new Regex(@"\bvoid\s+(setup|loop)\s*\(", RegexOptions.Compiled);

    public static FirmwareKind Detect(string source, McuProfile profile) {
        string s = source.TrimStart();
        // A leading colon alone is not enough: some line must start with a colon and at least ten
        // hex digits to count as a HEX record.
        if (s.StartsWith(':') && Regex.IsMatch(s, @"^:[0-9A-Fa-f]{10,}", RegexOptions.Multiline)) return FirmwareKind.IntelHex;
        if (s.StartsWith("base64:", StringComparison.OrdinalIgnoreCase)) return FirmwareKind.Binary;
        // Without a RISC-V system on chip, anything that is neither HEX nor base64 is treated as a
        // sketch.
        if (profile.RiscVSoc == null) return FirmwareKind.Sketch;
        // RISC-V chip: void setup/loop → sketch, otherwise raw assembly.
        return SketchRx.IsMatch(source) ? FirmwareKind.Sketch : FirmwareKind.RiscVAssembly;
    }

    /// <summary>Build the image for a source. On failure sets <paramref name="error"/> and returns null.</summary>
    public static RvImage? BuildImage(string source, FirmwareKind kind, uint flashBase, uint ramBase, uint textBase,
        out string? error, out RvAsmResult? assembly, ushort elfMachine = 243) {
        error = null; assembly = null;
        try {
            switch (kind) {
                case FirmwareKind.IntelHex:
                    return RvImage.FromIntelHex(source);
                case FirmwareKind.Binary: {
                    // The prefix check in Detect ignores case, so the slice goes by length rather
                    // than matching the prefix text.
                    string b64 = source.Trim()["base64:".Length..].Trim();
                    // Whitespace and line breaks inside the base64 text are dropped so wrapped
                    // input still decodes.
                    byte[] bytes = Convert.FromBase64String(new string(b64.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                    // A header starting 7F 'E' is taken as an ELF image; anything else is a raw binary mapped at the flash base.
                    return bytes.Length >= 4 && bytes[0] == 0x7F && bytes[1] == (byte)'E' ? RvImage.FromElf(bytes, elfMachine) : RvImage.FromBinary(bytes, flashBase);
                }
                case FirmwareKind.RiscVAssembly: {
                    var r = RvAssembler.Assemble(source, new RvAsmOptions { TextBase = textBase, DataBase = ramBase });
                    assembly = r;
                    // Only the first three assembler errors go into the message; the full list
                    // stays on the returned result.
                    if (!r.Ok) { error = "assembler: " + string.Join("; ", r.Errors.Take(3)); return null; }
                    return r.Image;
                }
                default:
                    return null; // sketches are compiled by the caller, not here
            }
        } catch (FormatException ex) { error = "firmware image: " + ex.Message; return null; }
    }

    /// <summary>How much flash a chip needs to hold this image (rounded to a 64 KiB boundary, at least 1 MiB).</summary>
    public static int FlashBytesFor(RvImage image, uint flashStart) {
        long end = 0;
        foreach (var s in image.Segments)
            if (s.Address >= flashStart && s.Address < flashStart + 0x1000_0000u) end = Math.Max(end, s.Address + s.Data.Length - flashStart);
        // Rounds the end up to 64 KiB, with a 1 MiB floor: an end of 0x12345 bytes becomes
        // 0x20000, then 0x100000.
        long size = Math.Max((end + 0xFFFF) / 0x10000 * 0x10000, 0x100000);
        // The 64 MiB cap keeps the cast to int in range.
        return (int)Math.Clamp(size, 0x100000, 64 * 1024 * 1024);
    }
}
