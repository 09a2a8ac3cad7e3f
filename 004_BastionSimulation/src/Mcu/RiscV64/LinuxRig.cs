/*
 * Turns a board's parameter dictionary into a booted RISC-V Linux machine. Each parameter is read
 * as trimmed, culture-invariant text. The text becomes peripheral settings, file paths and sizes,
 * and then a machine built with those peripherals is handed the kernel, RAM disk and optional
 * firmware bytes to boot. Bad values surface as format, argument or file-not-found exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// Turns a Linux board's component parameters (os = linux: machine, ramBytes, harts, kernel,
/// initrd, bootargs, opensbi, disk, lan, rng, hvc, ...) into a booted <see cref="Rv64Machine"/>.
/// It is the factory an <see cref="Rv64Program"/> is given. Failures are thrown as the argument,
/// format and file errors the program reports on the board.
/// </summary>
public static class LinuxRig
{
    /// <summary>The command line when the bootargs parameter is empty.</summary>
    public const string DefaultBootargs = "console=ttyS0 earlycon=sbi";

    public static Rv64Machine Build(IReadOnlyDictionary<string, object> parameters, bool duoS = false)
    {
        // A missing key and a null value both read as "", so every helper below treats absent and
        // empty alike.
        string Text(string key) =>
            parameters.TryGetValue(key, out object? v) ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
        // Only "true" (in any case) or "1" count as set; any other text is false.
        bool Flag(string key) => Text(key).Equals("true", StringComparison.OrdinalIgnoreCase) || Text(key) == "1";
        long Number(string key, long fallback)
        {
            string t = Text(key);
            if (t.Length == 0) return fallback;
            // Empty text takes the fallback, while anything that is not a whole number throws,
            // naming the key.
            return long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n
                : throw new FormatException($"the parameter {key} must be a whole number, not \"{t}\"");
        }

        bool vendor = Text("machine").Equals("vendor", StringComparison.OrdinalIgnoreCase);
        // The vendor machine looks in firmware/linux/duos or duo; the virt machine uses
        // firmware/linux itself.
        string? variant = vendor ? (duoS ? "duos" : "duo") : null;
        int harts = (int)Number("harts", 1);
        // Both "true" and "host" turn NAT on; "host" alone also sets NatHostOnly.
        string nat = Text("nat").ToLowerInvariant();
        var peripherals = new LinuxPeripherals(Text("disk"), Flag("diskReadOnly"), Flag("diskPersist"), Text("lan"),
            harts, nat is "true" or "host", vendor)
        {
            NatHostOnly = nat == "host",
            Rng = Flag("rng"),
            Share = Text("share"),
            ShareTag = Text("shareTag") is { Length: > 0 } tag ? tag : "share",
            ShareReadOnly = Flag("shareReadOnly"),
            Gpu = Text("gpu"),
            Sd = Text("sd"),
            SdReadOnly = Flag("sdReadOnly"),
            SdPersist = Flag("sdPersist"),
            Hvc = Flag("hvc"),
            HvcRx = (int)Number("hvcRx", -1),
            HvcTx = (int)Number("hvcTx", -1),
        };

        // A kernel that is named but not found throws from Find; with none named, a failed default
        // search throws with the fetch hint.
        string kernel = Text("kernel").Length > 0
            ? Find("kernel")!
            : LinuxAssets.DefaultKernel(variant)
              ?? throw new FileNotFoundException("No kernel yet. Download it with: python firmware/fetch-linux.py, or set the kernel parameter.");
        // Unlike the kernel, a missing default RAM disk just leaves initrd null, and the boot goes
        // ahead without one.
        string? initrd = Text("initrd").Length > 0 ? Find("initrd") : LinuxAssets.DefaultInitrd(variant);
        string? firmware = Text("opensbi").Length > 0 ? Find("opensbi") : null;
        string bootargs = Text("bootargs") is { Length: > 0 } args ? args : DefaultBootargs;

        // Default memory is 512 MiB for the Duo S, otherwise 64 MiB (64L << 20 = 67,108,864
        // bytes).
        var machine = new Rv64Machine(vendor ? Rv64Platform.Cv180x : Rv64Platform.Virt,
            (ulong)Number("ramBytes", duoS ? 512L << 20 : 64L << 20), harts, peripherals);
        machine.Boot(File.ReadAllBytes(kernel), initrd is null ? null : File.ReadAllBytes(initrd), bootargs,
            firmware is null ? null : File.ReadAllBytes(firmware));
        return machine;

        string Find(string key) => LinuxAssets.Resolve(Text(key)) ?? throw new FileNotFoundException($"the {key} file was not found: {Text(key)}");
    }
}
