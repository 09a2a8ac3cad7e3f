namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>Options for <see cref="RvAssembler.Assemble"/>: where to place code and data.</summary>
public sealed class RvAsmOptions {
    /// <summary>
    /// These defaults match the non-esp32c3 layout in RvSocFactory.MemoryMap.
    /// </summary>
    public uint TextBase { get; set; } = 0x2040_0000u;
    public uint DataBase { get; set; } = 0x80000000u;
}

/// <summary>The outcome of assembling a source: the image (when it succeeded) and any errors.</summary>
public sealed class RvAsmResult {
    /// <summary>
    /// The image is created up front, so it is never null even when assembly fails.
    /// </summary>
    public RvImage Image { get; } = new();
    public List<string> Errors { get; } = new();
    public List<(uint Address, string Source, string Hex)> Listing { get; } = new();
    /// <summary>
    /// Success means only that no errors were recorded; warnings are not tracked.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}
