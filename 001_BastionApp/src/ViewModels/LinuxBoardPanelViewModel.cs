/*
 * Edits the parameters of a component whose "os" parameter is "linux", for the Properties panel.
 * Load builds a fixed set of LinuxParamRow objects, and each one reads and writes one key of the
 * component's Parameters dictionary directly; any other component hides the panel and clears its
 * text. Refresh derives a kernel status line, resolving an explicit path or the default kernel
 * from LinuxAssets, and a one-line summary from the same dictionary. Row edits raise only the
 * rows' own notifications, so KernelStatus and Summary change only when Refresh runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Bastion.Core.Models;
using Bastion.Simulation.Mcu.RiscV64;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bastion.App.ViewModels;

/// <summary>
/// One parameter the Properties panel shows for a Linux board: a label, the parameter key it
/// writes, its kind and an optional choice list.
/// </summary>
public sealed class LinuxParamRow : ObservableObject
{
    /// <summary>
    /// Holds no copy of the value: every read and write goes to this component's dictionary.
    /// </summary>
    readonly ComponentInstance _component;

    public LinuxParamRow(ComponentInstance component, string label, string key, string hint,
        LinuxParamKind kind = LinuxParamKind.Text, params string[] choices)
    {
        _component = component;
        Label = label;
        Key = key;
        Hint = hint;
        Kind = kind;
        Choices = choices;
    }

    public string Label { get; }
    public string Key { get; }
    public string Hint { get; }
    public LinuxParamKind Kind { get; }

    /// <summary>Allowed values for a Choice row; empty strings denote "not set".</summary>
    public string[] Choices { get; }
    public bool IsText => Kind == LinuxParamKind.Text;
    public bool IsFlag => Kind == LinuxParamKind.Flag;
    public bool IsChoice => Kind == LinuxParamKind.Choice;

    /// <summary>The parameter's value as text.</summary>
    public string Value
    {
        // A missing key reads as "". Non-string values are converted with the invariant culture,
        // so a stored number 134217728 reads "134217728".
        get => _component.Parameters.TryGetValue(Key, out var v)
            ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""
            : "";
        set
        {
            // Writes that would not change the text neither touch the dictionary nor raise events.
            // A write always stores a string, even over a key that held a number, and null is
            // stored as "".
            if (Value == value) return;
            _component.Parameters[Key] = value ?? "";
            OnPropertyChanged();
            // FlagValue is derived from the same entry and must be renotified too.
            OnPropertyChanged(nameof(FlagValue));
        }
    }

    /// <summary>Checkbox value mirrored on the same dictionary entry ("true"/"false").</summary>
    public bool FlagValue
    {
        // Only "true" in any case or "1" counts as checked, so a missing key is unchecked. Setting
        // it writes "true"/"false", which replaces a stored "1".
        get => Value.Equals("true", StringComparison.OrdinalIgnoreCase) || Value == "1";
        set => Value = value ? "true" : "false";
    }
}

/// <summary>
/// Parameter editor for a Linux board. It binds straight to
/// <c>ComponentInstance.Parameters</c>. Booleans keep the component's "true"/"false"
/// convention (<see cref="LinuxParamRow.FlagValue"/>).
/// </summary>
public sealed class LinuxBoardPanelViewModel : ObservableObject
{
    bool _isVisible;
    public bool IsVisible { get => _isVisible; private set => SetProperty(ref _isVisible, value); }

    public ObservableCollection<LinuxParamRow> Rows { get; } = new();

    string _kernelStatus = "";
    public string KernelStatus { get => _kernelStatus; private set => SetProperty(ref _kernelStatus, value); }

    string _summary = "";
    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

    public string FetchCommand => "python firmware/fetch-linux.py";

    /// <summary>True when the component's "os" parameter is "linux".</summary>
    public static bool IsLinuxBoard(ComponentInstance? c) =>
        c != null && c.Parameters.TryGetValue("os", out var v) &&
        string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), "linux", StringComparison.OrdinalIgnoreCase);

    public void Load(ComponentInstance? component)
    {
        // Clearing first means switching components never leaves rows bound to the previous
        // component.
        Rows.Clear();
        if (!IsLinuxBoard(component))
        {
            IsVisible = false;
            KernelStatus = "";
            Summary = "";
            return;
        }

        // Rows read and write the live Parameters dictionary on each access.
        var c = component!;
        // Choice rows list "" first as the "not set" option.
        Rows.Add(new LinuxParamRow(c, "Machine", "machine",
            "virt: QEMU-style computer (Debian kernel). vendor: Sophgo CV180x model that runs the kernel Milk-V ships.",
            LinuxParamKind.Choice, "", "virt", "vendor"));
        Rows.Add(new LinuxParamRow(c, "Memory (bytes)", "ramBytes",
            "134217728 = 128 MB; 268435456 = 256 MB."));
        Rows.Add(new LinuxParamRow(c, "Processors (harts)", "harts",
            "1 to 8; the vendor kernel uses one.", LinuxParamKind.Choice, "1", "2", "4", "8"));
        Rows.Add(new LinuxParamRow(c, "Kernel image", "kernel",
            "Empty = the one fetched into firmware/linux."));
        Rows.Add(new LinuxParamRow(c, "Initial RAM disk", "initrd",
            "Empty = the default BusyBox file system."));
        Rows.Add(new LinuxParamRow(c, "Boot arguments", "bootargs",
            "Kernel command line; empty = the default."));
        Rows.Add(new LinuxParamRow(c, "Disk", "disk",
            "An image file or blank:16M (virtio disk)."));
        Rows.Add(new LinuxParamRow(c, "Disk read only", "diskReadOnly", "", LinuxParamKind.Flag));
        Rows.Add(new LinuxParamRow(c, "Disk persists", "diskPersist",
            "Write changes back to the image file.", LinuxParamKind.Flag));
        Rows.Add(new LinuxParamRow(c, "SD card (vendor)", "sd", "An image file or blank:64M."));
        Rows.Add(new LinuxParamRow(c, "SD read only", "sdReadOnly", "", LinuxParamKind.Flag));
        Rows.Add(new LinuxParamRow(c, "Network segment", "lan",
            "Name of the virtual Ethernet segment; boards with the same name share it. Empty = no network card."));
        Rows.Add(new LinuxParamRow(c, "Real network (NAT)", "nat",
            "host: only the computer itself. true: the real network through the host. Empty: isolated.",
            LinuxParamKind.Choice, "", "host", "true"));
        Rows.Add(new LinuxParamRow(c, "Shared folder", "share",
            "A host folder shown to the guest (mount9p files /mnt/files)."));
        Rows.Add(new LinuxParamRow(c, "Shared folder read only", "shareReadOnly", "", LinuxParamKind.Flag));
        Rows.Add(new LinuxParamRow(c, "Display", "gpu",
            "Width x height of a virtio GPU, e.g. 640x480; shown in the Display Monitor."));
        Rows.Add(new LinuxParamRow(c, "Entropy source", "rng",
            "virtio random number generator.", LinuxParamKind.Flag));
        Rows.Add(new LinuxParamRow(c, "Second serial line (hvc0)", "hvc",
            "A virtio console wired to UART 1.", LinuxParamKind.Flag));

        IsVisible = true;
        // Fills the status lines once when the panel opens.
        Refresh(c);
    }

    /// <summary>Re-reads the kernel status and summary line.</summary>
    public void Refresh(ComponentInstance? c = null)
    {
        // Without a component, both lines keep their previous text, so a call with no argument
        // changes nothing.
        if (c == null) return;
        var vendor = Text(c, "machine").Equals("vendor", StringComparison.OrdinalIgnoreCase);
        var k = Text(c, "kernel");
        // A non-blank kernel path resolves to its full path only if the file exists. When the path
        // is blank, vendor machines ask for the "duos" default if the definition id contains
        // "duos" and "duo" otherwise, while virt machines pass null. A null result from
        // LinuxAssets counts as not found.
        var resolved = !string.IsNullOrWhiteSpace(k)
            ? (File.Exists(k) ? Path.GetFullPath(k) : null)
            : LinuxAssets.DefaultKernel(vendor
                ? (c.DefinitionId.Contains("duos", StringComparison.OrdinalIgnoreCase) ? "duos" : "duo")
                : null);
        // There are three outcomes: found, nothing set and no default kernel, or a set path that
        // does not exist.
        KernelStatus = resolved != null ? "Kernel found: " + resolved
            : string.IsNullOrWhiteSpace(k) ? "No kernel yet. Download it with: " + FetchCommand
            : "The kernel file does not exist: " + k;
        string ram;
        // For example, 134217728 / 1048576 gives "128 MB", and 200000000 gives "190.7 MB".
        // Unparsable, zero or negative values give "default memory".
        if (long.TryParse(Text(c, "ramBytes"), out var bytes) && bytes > 0) ram = $"{bytes / 1048576.0:0.#} MB";
        else ram = "default memory";
        // A blank harts value shows as 1. The network and display parts are appended only when
        // those parameters are set.
        Summary = $"{(vendor ? "Sophgo CV180x (vendor kernel)" : "RV64GC virt machine")}, {(Text(c, "harts") is var h && h != "" ? h : "1")} hart(s), {ram}"
            + (Text(c, "lan").Length > 0 ? ", network '" + Text(c, "lan") + "'" : "")
            + (Text(c, "gpu").Length > 0 ? ", display " + Text(c, "gpu") : "");
    }

    /// <summary>
    /// Trims the value and returns "" for a missing key or a null conversion, so callers can
    /// compare and test Length without null checks.
    /// </summary>
    static string Text(ComponentInstance c, string key) =>
        c.Parameters.TryGetValue(key, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
}
