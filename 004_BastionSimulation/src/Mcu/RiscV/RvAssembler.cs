/*
 * Assembles hand-written RISC-V source into an RvImage in two passes. Assemble builds an Assembly,
 * whose constructor splits the text into Statement records: labels, a lowercased op and
 * comma-separated arguments. The first pass checks mnemonics and reserves placeholder bytes. It
 * records symbols, numeric local labels and each instruction's size. The sections are then cleared
 * and the second pass walks the same statements again, encoding words through Encode and RvEncode
 * at the addresses the first pass fixed. Symbols, local labels and the per-statement sizes carry
 * from the first pass to the second, and every fault is collected as a "line N: message" string
 * instead of stopping the run.
 */
namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>Options for <see cref="RvAssembler.Assemble"/>: where to place code and data.</summary>
public sealed class RvAsmOptions {
    /// <summary>
    /// Section 0 (.text, plus any .section named .text*, .rodata* or .init*) is laid out from this
    /// address.
    /// </summary>
    public uint TextBase { get; set; } = 0x2040_0000u;
    /// <summary>
    /// Section 1 (.data, .bss and every other .section name) is laid out from this address.
    /// </summary>
    public uint DataBase { get; set; } = 0x80000000u;
}

/// <summary>The outcome of assembling a source: the image (when it succeeded) and any errors.</summary>
public sealed class RvAsmResult {
    /// <summary>
    /// Segments are added only when assembly produced no errors; otherwise the image stays empty.
    /// </summary>
    public RvImage Image { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Filled only in the second pass, one entry per statement that emitted bytes into the section
    /// it started in; Source is the whole trimmed line, so statements joined by ';' share it.
    /// </summary>
    public List<(uint Address, string Source, string Hex)> Listing { get; } = new();
    public bool Ok => Errors.Count == 0;
}

/// <summary>
/// A two-pass RV32IMAC_Zicsr text assembler for hand-written firmware: labels and numeric local
/// labels (<c>1:</c> with <c>1b</c>/<c>1f</c>), ABI register names, the common pseudo-instructions,
/// C-style constant expressions with <c>%hi</c>/<c>%lo</c>, and the data and section directives.
/// The first pass lays out addresses, the second encodes; every error names its line.
/// </summary>
public static partial class RvAssembler
{
    /// <summary>
    /// Every call uses a fresh Assembly, so no state survives between runs.
    /// </summary>
    public static RvAsmResult Assemble(string source, RvAsmOptions options) => new Assembly(source, options).Run();

    /// <summary>
    /// Thrown for any fault in one statement; Pass catches it, prefixes the line and moves on to
    /// the next statement.
    /// </summary>
    private sealed class AsmError(string message) : Exception(message);

    /// <summary>
    /// Line is 1-based, Op is null for a label-only statement, and Args are the operands split at
    /// top-level commas.
    /// </summary>
    private sealed record Statement(int Line, string Source, List<string> Labels, string? Op, List<string> Args);

    /// <summary>
    /// Case-insensitive, so "A0", "a0" and "x10" all resolve to register 10.
    /// </summary>
    private static readonly Dictionary<string, uint> Regs = BuildRegs();

    private static Dictionary<string, uint> BuildRegs()
    {
        var r = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        string[] abi = ["zero", "ra", "sp", "gp", "tp", "t0", "t1", "t2", "s0", "s1", "a0", "a1", "a2", "a3", "a4", "a5",
            "a6", "a7", "s2", "s3", "s4", "s5", "s6", "s7", "s8", "s9", "s10", "s11", "t3", "t4", "t5", "t6"];
        // The ABI array is ordered by register number, so abi[i] and "x"+i name the same register.
        for (uint i = 0; i < 32; i++) { r["x" + i] = i; r[abi[i]] = i; }
        // fp is the second name for s0, register 8.
        r["fp"] = 8;
        return r;
    }

    /// <summary>
    /// Named CSRs map to their 12-bit numbers; Csr() also accepts a plain expression in 0..0xFFF,
    /// and the rd* pseudo-instructions look up their counter here by name.
    /// </summary>
    private static readonly Dictionary<string, uint> Csrs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mstatus"] = 0x300, ["misa"] = 0x301, ["mie"] = 0x304, ["mtvec"] = 0x305, ["mcounteren"] = 0x306,
        ["mcountinhibit"] = 0x320, ["mscratch"] = 0x340, ["mepc"] = 0x341, ["mcause"] = 0x342, ["mtval"] = 0x343,
        ["mip"] = 0x344, ["mcycle"] = 0xB00, ["minstret"] = 0xB02, ["mcycleh"] = 0xB80, ["minstreth"] = 0xB82,
        ["cycle"] = 0xC00, ["time"] = 0xC01, ["instret"] = 0xC02, ["cycleh"] = 0xC80, ["timeh"] = 0xC81,
        ["instreth"] = 0xC82, ["mvendorid"] = 0xF11, ["marchid"] = 0xF12, ["mimpid"] = 0xF13, ["mhartid"] = 0xF14,
    };

    /// <summary>
    /// Each entry is (funct3, funct7): the M-extension operations use funct7 1, and sub/sra use
    /// 0x20 to tell them apart from add/srl.
    /// </summary>
    private static readonly Dictionary<string, (uint F3, uint F7)> ROps = new()
    {
        ["add"] = (0, 0), ["sub"] = (0, 0x20), ["sll"] = (1, 0), ["slt"] = (2, 0), ["sltu"] = (3, 0), ["xor"] = (4, 0),
        ["srl"] = (5, 0), ["sra"] = (5, 0x20), ["or"] = (6, 0), ["and"] = (7, 0), ["mul"] = (0, 1), ["mulh"] = (1, 1),
        ["mulhsu"] = (2, 1), ["mulhu"] = (3, 1), ["div"] = (4, 1), ["divu"] = (5, 1), ["rem"] = (6, 1), ["remu"] = (7, 1),
    };
    private static readonly Dictionary<string, uint> IOps = new() { ["addi"] = 0, ["slti"] = 2, ["sltiu"] = 3, ["xori"] = 4, ["ori"] = 6, ["andi"] = 7 };
    /// <summary>
    /// F7 is shifted left by 5 into the immediate, so srai sets immediate bit 10 (0x20 &lt;&lt; 5 =
    /// 0x400) on top of the 0..31 shift amount.
    /// </summary>
    private static readonly Dictionary<string, (uint F3, uint F7)> Shifts = new() { ["slli"] = (1, 0), ["srli"] = (5, 0), ["srai"] = (5, 0x20) };
    /// <summary>
    /// Values are funct3; 4 and 5 are the zero-extending byte and halfword loads.
    /// </summary>
    private static readonly Dictionary<string, uint> Loads = new() { ["lb"] = 0, ["lh"] = 1, ["lw"] = 2, ["lbu"] = 4, ["lhu"] = 5 };
    private static readonly Dictionary<string, uint> Stores = new() { ["sb"] = 0, ["sh"] = 1, ["sw"] = 2 };
    private static readonly Dictionary<string, uint> Branches = new() { ["beq"] = 0, ["bne"] = 1, ["blt"] = 4, ["bge"] = 5, ["bltu"] = 6, ["bgeu"] = 7 };
    // bgt a, b = blt b, a and so on: the operands swap.
    private static readonly Dictionary<string, uint> SwappedBranches = new() { ["bgt"] = 4, ["ble"] = 5, ["bgtu"] = 6, ["bleu"] = 7 };
    /// <summary>
    /// funct3 values of 5 and above are the immediate forms, whose 5-bit unsigned value goes in the
    /// rs1 field.
    /// </summary>
    private static readonly Dictionary<string, uint> CsrOps = new() { ["csrrw"] = 1, ["csrrs"] = 2, ["csrrc"] = 3, ["csrrwi"] = 5, ["csrrsi"] = 6, ["csrrci"] = 7 };
    /// <summary>
    /// Values are funct5; Encode places them in funct7 as f5 &lt;&lt; 2 with the aq/rl bits below.
    /// lr.w (2) is the one entry that takes no rs2 operand.
    /// </summary>
    private static readonly Dictionary<string, uint> Amos = new()
    {
        ["lr.w"] = 2, ["sc.w"] = 3, ["amoswap.w"] = 1, ["amoadd.w"] = 0, ["amoxor.w"] = 4, ["amoand.w"] = 12, ["amoor.w"] = 8,
        ["amomin.w"] = 16, ["amomax.w"] = 20, ["amominu.w"] = 24, ["amomaxu.w"] = 28,
    };
    /// <summary>
    /// Mnemonics encoded by the switch in Encode; the set only lets the first pass accept them and
    /// size them at one word.
    /// </summary>
    private static readonly HashSet<string> Other =
    [
        "lui", "auipc", "jal", "jalr", "ecall", "ebreak", "mret", "wfi", "fence", "fence.i", "nop", "mv", "not", "neg",
        "seqz", "snez", "sltz", "sgtz", "beqz", "bnez", "blez", "bgez", "bltz", "bgtz", "j", "jr", "ret", "csrr", "csrw",
        "csrs", "csrc", "csrwi", "csrsi", "csrci", "rdcycle", "rdcycleh", "rdtime", "rdtimeh", "rdinstret", "rdinstreth",
    ];

    /// <summary>
    /// Only the first pass calls this; it accepts the name but checks no operands, so operand
    /// faults surface in the second pass.
    /// </summary>
    private static bool IsInstruction(string op) =>
        ROps.ContainsKey(op) || IOps.ContainsKey(op) || Shifts.ContainsKey(op) || Loads.ContainsKey(op) || Stores.ContainsKey(op)
        || Branches.ContainsKey(op) || SwappedBranches.ContainsKey(op) || CsrOps.ContainsKey(op) || Other.Contains(op)
        || Amos.ContainsKey(AmoBase(op)) || op is "li" or "la" or "lla" or "call" or "tail";

    /// <summary>
    /// Strips an ordering suffix, for example "amoadd.w.aqrl" gives "amoadd.w" and "lr.w.aq" gives
    /// "lr.w"; names without a suffix pass through unchanged.
    /// </summary>
    private static string AmoBase(string op) =>
        op.EndsWith(".aqrl") ? op[..^5] : op.EndsWith(".aq") || op.EndsWith(".rl") ? op[..^3] : op;

    private sealed class Assembly
    {
        private readonly RvAsmOptions _options;
        private readonly RvAsmResult _result = new();
        private readonly List<Statement> _statements = new();
        /// <summary>
        /// Labels and .set names, holding absolute addresses or values; first-pass entries are
        /// overwritten with second-pass addresses.
        /// </summary>
        private readonly Dictionary<string, long> _symbols = new();
        /// <summary>
        /// Each numeric label keeps every definition as (statement index, address) in source order,
        /// so the same number can be reused; filled only in the first pass.
        /// </summary>
        private readonly Dictionary<string, List<(int Ordinal, long Address)>> _locals = new();
        /// <summary>
        /// Index 0 is text, index 1 is data; a byte's address is its section base plus its index in
        /// the list.
        /// </summary>
        private readonly List<byte>[] _sections = [new(), new()];
        /// <summary>
        /// Byte size the first pass chose for each statement; li reads it in the second pass so
        /// both passes lay out the same addresses.
        /// </summary>
        private int[] _sizes = [];
        private int _section, _ordinal;
        /// <summary>
        /// _unknown is set by the last Value call when it met a symbol or local label not yet
        /// defined in the first pass.
        /// </summary>
        private bool _final, _unknown;
        /// <summary>
        /// Address of the current statement's first byte, taken before it emits; "." and every
        /// PC-relative offset are measured from here.
        /// </summary>
        private long _here;

        /// <summary>
        /// The source is parsed at once, so Run only has to make the two passes over the stored
        /// statements.
        /// </summary>
        public Assembly(string source, RvAsmOptions options)
        {
            _options = options;
            Parse(source);
        }

        private uint Base(int section) => section == 0 ? _options.TextBase : _options.DataBase;
        /// <summary>
        /// Address the next emitted byte will get in the current section.
        /// </summary>
        private long Location => Base(_section) + _sections[_section].Count;

        public RvAsmResult Run()
        {
            // One slot per statement, written in the first pass and read by li in the second.
            _sizes = new int[_statements.Count];
            // The second pass runs even after first-pass errors so one run reports them all.
            Pass(false);
            // Symbols and local labels are kept, but the bytes are dropped so the second pass
            // re-lays the sections from their bases.
            _sections[0].Clear(); _sections[1].Clear();
            Pass(true);
            if (_result.Errors.Count > 0)
            {
                var byLine = _result.Errors.OrderBy(e => int.Parse(e[5..e.IndexOf(':')])).ToList();
                _result.Errors.Clear();
                _result.Errors.AddRange(byLine);
                return _result;
            }
            var image = _result.Image;
            // Empty sections add no segment, so a data-only program still yields an image.
            if (_sections[0].Count > 0) image.Add(_options.TextBase, _sections[0].ToArray());
            if (_sections[1].Count > 0) image.Add(_options.DataBase, _sections[1].ToArray());
            // Without _start the program begins at the first instruction of .text.
            image.Entry = _symbols.TryGetValue("_start", out long start) ? (uint)start : _options.TextBase;
            // Assembled images always carry an entry, so the loader starts at _start or TextBase
            // rather than at the flash base.
            image.HasEntry = true;
            return _result;
        }

        // ---- parsing ------------------------------------------------------------------------

        private void Parse(string source)
        {
            // Removing carriage returns lets CRLF sources split into the same lines as LF ones.
            var lines = source.Replace("\r", "").Split('\n');
            // Comments go first, then ';' outside quotes and parentheses splits a line into
            // several statements that share its line number.
            for (int n = 0; n < lines.Length; n++)
                foreach (var part in SplitOutside(StripComment(lines[n]), ';'))
                {
                    string text = part.Trim();
                    var labels = new List<string>();
                    while (true)
                    {
                        // Takes one label, an identifier or a plain number, per loop; the (?!=)
                        // keeps a ":=" from being read as a label, and several labels can precede
                        // one op.
                        var m = System.Text.RegularExpressions.Regex.Match(text, @"^([A-Za-z_.$][\w.$]*|\d+)\s*:(?!=)");
                        if (!m.Success) break;
                        labels.Add(m.Groups[1].Value);
                        text = text[m.Length..].TrimStart();
                    }
                    // Blank parts and comment-only lines produce no statement.
                    if (text.Length == 0 && labels.Count == 0) continue;
                    string? op = null;
                    var args = new List<string>();
                    if (text.Length > 0)
                    {
                        // "name = expr" is turned into a .set so both forms go through Directive.
                        var assign = System.Text.RegularExpressions.Regex.Match(text, @"^([A-Za-z_.$][\w.$]*)\s*=\s*(.+)$");
                        if (assign.Success) { op = ".set"; args = [assign.Groups[1].Value, assign.Groups[2].Value]; }
                        else
                        {
                            // The op is the first whitespace-delimited word; the rest is split at
                            // top-level commas, so "0(sp)" or a quoted "a,b" stays one argument.
                            int sp = text.IndexOfAny([' ', '\t']);
                            op = (sp < 0 ? text : text[..sp]).ToLowerInvariant();
                            if (sp >= 0) args = SplitOutside(text[sp..], ',').Select(a => a.Trim()).ToList();
                            // A lone empty argument means the op had no operands.
                            if (args.Count == 1 && args[0].Length == 0) args.Clear();
                        }
                    }
                    _statements.Add(new Statement(n + 1, lines[n].Trim(), labels, op, args));
                }
        }

        /// <summary>
        /// '#' or '//' starts a comment only outside quotes; inside quotes a backslash skips the
        /// next character, so an escaped quote does not end the string.
        /// </summary>
        private static string StripComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quote != '\0') { if (c == '\\') i++; else if (c == quote) quote = '\0'; }
                else if (c is '"' or '\'') quote = c;
                else if (c == '#' || (c == '/' && i + 1 < line.Length && line[i + 1] == '/')) return line[..i];
            }
            return line;
        }

        /// <summary>
        /// Separators inside quotes or parentheses are ignored; the final part is always added, so
        /// text with no separator gives one element, and empty text gives a single empty string.
        /// </summary>
        private static List<string> SplitOutside(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0') { if (c == '\\') i++; else if (c == quote) quote = '\0'; }
                else if (c is '"' or '\'') quote = c;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == separator && depth == 0) { parts.Add(text[start..i]); start = i + 1; }
            }
            parts.Add(text[start..]);
            return parts;
        }

        // ---- passes -------------------------------------------------------------------------

        private void Pass(bool final)
        {
            // Both passes restart in .text, and _ordinal doubles as the key local label lookups
            // compare against.
            _final = final;
            _section = 0;
            for (_ordinal = 0; _ordinal < _statements.Count; _ordinal++)
            {
                var st = _statements[_ordinal];
                try
                {
                    // Labels take the address before the op runs, so a label in front of .align
                    // marks the unaligned address.
                    foreach (var label in st.Labels) DefineLabel(label);
                    if (st.Op == null) continue;
                    _here = Location;
                    // The start count and section are remembered so the listing covers only this
                    // statement's bytes; a statement that switched sections gets no listing entry.
                    int before = _sections[_section].Count;
                    int section = _section;
                    if (st.Op[0] == '.') Directive(st.Op, st.Args);
                    else Instruction(st);
                    var bytes = _sections[section];
                    int emitted = bytes.Count - before;
                    if (final && emitted > 0 && section == _section)
                        _result.Listing.Add(((uint)(Base(section) + before), st.Source, Hex(bytes, before, emitted, st.Op[0] != '.')));
                }
                catch (AsmError e)
                {
                    // Both passes meet the same faults in directives; each is reported once.
                    string message = $"line {st.Line}: {e.Message}";
                    if (!_result.Errors.Contains(message)) _result.Errors.Add(message);
                }
            }
        }

        /// <summary>
        /// Instruction bytes are shown as little-endian words, so 13 00 00 00 prints "00000013";
        /// data, and any run whose length is not a multiple of four, prints as plain bytes.
        /// </summary>
        private static string Hex(List<byte> bytes, int start, int count, bool words)
        {
            var sb = new System.Text.StringBuilder();
            if (words && count % 4 == 0)
                for (int i = start; i < start + count; i += 4)
                    sb.Append(sb.Length > 0 ? " " : "").Append($"{bytes[i] | bytes[i + 1] << 8 | bytes[i + 2] << 16 | bytes[i + 3] << 24:x8}");
            else
                for (int i = start; i < start + count; i++) sb.Append($"{bytes[i]:x2}");
            return sb.ToString();
        }

        private void DefineLabel(string label)
        {
            // Numeric labels are only collected in the first pass; their addresses do not move in
            // the second, so re-recording them would only duplicate entries.
            if (char.IsDigit(label[0]))
            {
                if (_final) return;
                if (!_locals.TryGetValue(label, out var list)) _locals[label] = list = new();
                list.Add((_ordinal, Location));
                return;
            }
            // The second pass overwrites quietly; a duplicate was already reported in the first
            // pass.
            if (_final) { _symbols[label] = Location; return; }
            if (!_symbols.TryAdd(label, Location)) throw new AsmError($"'{label}' is defined twice");
        }

        /// <summary>
        /// Emits the low bytes little-endian: Emit(0x12345678, 2) appends 78 56.
        /// </summary>
        private void Emit(uint word, int bytes = 4)
        {
            for (int i = 0; i < bytes; i++) _sections[_section].Add((byte)(word >> (8 * i)));
        }

        private void Directive(string op, List<string> args)
        {
            switch (op)
            {
                case ".text": _section = 0; break;
                case ".data": case ".bss": _section = 1; break;
                case ".section":
                    if (args.Count == 0) throw new AsmError(".section needs a name");
                    // Only names starting .text, .rodata or .init go to the text section; .sdata,
                    // .bss.x and every other name land in data.
                    _section = args[0].StartsWith(".text") || args[0].StartsWith(".rodata") || args[0].StartsWith(".init") ? 0 : 1;
                    break;
                case ".word": case ".long": case ".4byte": Data(args, 4); break;
                case ".half": case ".short": case ".2byte": Data(args, 2); break;
                case ".byte": Data(args, 1); break;
                // .ascii writes the bytes alone, while .asciz and .string append a zero after each
                // quoted argument.
                case ".ascii": case ".asciz": case ".string":
                    foreach (var a in args)
                    {
                        foreach (var b in StringBytes(a)) _sections[_section].Add(b);
                        if (op != ".ascii") _sections[_section].Add(0);
                    }
                    break;
                // .align and .p2align take a power of two clamped to 0..16, so ".align 2" means 4
                // bytes; .balign takes the byte count itself. The value must be known in the first
                // pass because it changes the layout.
                case ".align": case ".p2align": case ".balign":
                {
                    if (args.Count == 0) throw new AsmError($"{op} needs an alignment");
                    long n = Known(args[0]);
                    long align = op == ".balign" ? n : 1L << (int)Math.Clamp(n, 0, 16);
                    if (align <= 0 || (align & (align - 1)) != 0) throw new AsmError($"alignment {align} is not a power of two");
                    // At 0x20400006 with alignment 16, two zero bytes reach ...08, then two nops
                    // fill ...08 and ...0C, ending at ...10.
                    while (Location % align != 0)
                    {
                        // Code is padded with nops so falling through the gap still runs.
                        if (_section == 0 && Location % 4 == 0 && align - Location % align >= 4) Emit(0x00000013);
                        else Emit(0, 1);
                    }
                    break;
                }
                // The size must be known in the first pass and lie in 0..2^24; only the low byte
                // of the optional fill value is written.
                case ".space": case ".zero": case ".skip":
                {
                    if (args.Count == 0) throw new AsmError($"{op} needs a size");
                    long n = Known(args[0]);
                    if (n < 0 || n > 1 << 24) throw new AsmError($"{op} size {n} is out of range");
                    long fill = args.Count > 1 ? Known(args[1]) : 0;
                    for (long i = 0; i < n; i++) Emit((uint)fill, 1);
                    break;
                }
                // A value that still depends on an undefined symbol in the first pass is not
                // stored; the second pass stores it. Redefinition is allowed and the last one
                // wins.
                case ".equ": case ".set": case ".equiv":
                {
                    if (args.Count != 2) throw new AsmError($"{op} needs a name and a value");
                    long v = Value(args[1]);
                    if (!_unknown) _symbols[args[0]] = v;
                    break;
                }
                // Accepted for compatibility and ignored; they emit nothing and change no state.
                case ".globl": case ".global": case ".local": case ".type": case ".size": case ".file": case ".ident":
                case ".option": case ".attribute": case ".weak": case ".end": case ".cfi_startproc": case ".cfi_endproc":
                    break;
                default: throw new AsmError($"unknown directive '{op}'");
            }
        }

        /// <summary>
        /// Range is checked only in the second pass, and both signed and unsigned forms pass: size
        /// 1 accepts -128..255. The first pass still emits the same number of bytes.
        /// </summary>
        private void Data(List<string> args, int size)
        {
            foreach (var a in args)
            {
                long v = Value(a);
                if (_final && (v < -(1L << (8 * size - 1)) || v >= 1L << (8 * size)))
                    throw new AsmError($"{Shown(a, v)} does not fit in {size} byte(s)");
                Emit((uint)v, size);
            }
        }

        /// <summary>
        /// Plain characters are UTF-8 encoded, so a non-ASCII character may take several bytes. \n,
        /// \t and \r are translated, \x takes up to two hex digits, a backslash and digit takes up
        /// to three octal digits, and any other escaped character is written as itself.
        /// </summary>
        private static IEnumerable<byte> StringBytes(string literal)
        {
            if (literal.Length < 2 || literal[0] != '"' || literal[^1] != '"') throw new AsmError($"expected a string in quotes, got {literal}");
            var bytes = new List<byte>();
            for (int i = 1; i < literal.Length - 1; i++)
            {
                char c = literal[i];
                if (c != '\\') { bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(c.ToString())); continue; }
                // Skips the backslash and reads the character after it.
                char e = literal[++i];
                switch (e)
                {
                    case 'n': bytes.Add(10); break;
                    case 't': bytes.Add(9); break;
                    case 'r': bytes.Add(13); break;
                    case 'x':
                    {
                        int j = i + 1;
                        while (j < literal.Length - 1 && Uri.IsHexDigit(literal[j]) && j < i + 3) j++;
                        // i is set to the last digit consumed, so the outer loop's increment
                        // resumes after the escape.
                        bytes.Add(Convert.ToByte(literal[(i + 1)..j], 16)); i = j - 1;
                        break;
                    }
                    case >= '0' and <= '7':
                    {
                        int j = i;
                        while (j < literal.Length - 1 && literal[j] is >= '0' and <= '7' && j < i + 3) j++;
                        bytes.Add((byte)Convert.ToInt32(literal[i..j], 8)); i = j - 1;
                        break;
                    }
                    default: bytes.Add((byte)e); break;
                }
            }
            return bytes;
        }

        // ---- instructions -------------------------------------------------------------------

        private void Instruction(Statement st)
        {
            string op = st.Op!;
            if (!_final)
            {
                // The first pass only lays out: every instruction takes four bytes except the
                // pairs below, and li takes two words unless its value is known to fit one.
                if (!IsInstruction(op)) throw new AsmError($"unknown instruction '{op}'");
                // la, lla, call and tail always take two words; li asks LiSize; everything else
                // takes one.
                int size = op is "la" or "lla" or "call" or "tail" ? 8 : op == "li" ? LiSize(st.Args) : 4;
                _sizes[_ordinal] = size;
                // Placeholder zeros keep Location correct for the labels after this instruction.
                for (int i = 0; i < size; i++) _sections[_section].Add(0);
                return;
            }
            foreach (var w in Encode(op, st.Args)) Emit(w);
        }

        /// <summary>
        /// A wrong operand count sizes at one word and lets Encode report the real error; a value
        /// not yet known reserves two words.
        /// </summary>
        private int LiSize(List<string> args)
        {
            if (args.Count != 2) return 4;
            long v = Value(args[1]);
            if (_unknown) return 8;
            v = (int)(uint)v; // 0xFFFFF800 and -2048 are the same register value
            // lo is the low 12 bits sign-extended. li a0, -5 gives lo -5 == v, one addi;
            // 0x12345000 has lo 0, one lui; 0x12345678 needs lui and addi.
            int lo = (int)(v << 52 >> 52);
            return lo == v || lo == 0 ? 4 : 8;
        }

        private void Need(List<string> args, int count, string form)
        {
            if (args.Count != count) throw new AsmError($"expected '{form}'");
        }

        private static uint Reg(string text) =>
            Regs.TryGetValue(text.Trim(), out uint r) ? r : throw new AsmError($"'{text}' is not a register");

        /// <summary>
        /// Any expression is allowed; the error shows it with its value through Shown.
        /// </summary>
        private int Imm(string text, int min, int max)
        {
            long v = Value(text);
            if (v < min || v > max) throw new AsmError($"{Shown(text, v)} is out of range {min}..{max}");
            return (int)v;
        }

        /// <summary>
        /// Gives "SIZE = 5000" when the text is not just the number itself, otherwise the text
        /// alone.
        /// </summary>
        private static string Shown(string text, long v) => text.Trim() == v.ToString() ? text.Trim() : $"{text.Trim()} = {v}";

        private int Imm12(string text) => Imm(text, -2048, 2047);

        /// <summary>Splits "offset(reg)" into the offset and the register.</summary>
        private (int Offset, uint Reg) Mem(string text)
        {
            // Scans from the end to the '(' that matches the last ')', so "(4+4)(sp)" splits into
            // "(4+4)" and "sp"; an empty offset, as in "(a0)", means 0.
            text = text.Trim();
            if (!text.EndsWith(')')) throw new AsmError($"expected offset(register), got '{text}'");
            int depth = 0, open = -1;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                if (text[i] == ')') depth++;
                else if (text[i] == '(' && --depth == 0) { open = i; break; }
            }
            if (open < 0) throw new AsmError($"unbalanced parentheses in '{text}'");
            string off = text[..open].Trim();
            return (off.Length == 0 ? 0 : Imm12(off), Reg(text[(open + 1)..^1]));
        }

        /// <summary>
        /// PC-relative from the statement's own address; the target must be even and within
        /// -range..range-2, so branches reach -4096..4094.
        /// </summary>
        private int Offset(string target, int range)
        {
            long v = Value(target) - _here;
            if ((v & 1) != 0) throw new AsmError($"{target} is not at an even address");
            if (v < -range || v >= range) throw new AsmError($"{target} is out of reach ({v} bytes away)");
            return (int)v;
        }

        private uint Csr(string text) =>
            Csrs.TryGetValue(text.Trim(), out uint c) ? c : (uint)Imm(text, 0, 0xFFF);

        /// <summary>
        /// lo is the sign-extended low 12 bits and hi the rest, so hi + lo == v: 0x12345FFF splits
        /// into hi 0x12346000 and lo -1.
        /// </summary>
        private static (int Hi, int Lo) Split(long v)
        {
            int lo = (int)(v << 52 >> 52);
            return ((int)((v - lo) & 0xFFFFF000), lo);
        }

        /// <summary>
        /// Table-driven formats are tried first, then the pseudo-instructions and fixed encodings
        /// in the switch; the result is one word, or two for the auipc/lui pairs.
        /// </summary>
        private IEnumerable<uint> Encode(string op, List<string> a)
        {
            const uint OpImm = 0x13, Op = 0x33, Load = 0x03, Store = 0x23, Branch = 0x63, Jal = 0x6F, Jalr = 0x67,
                Lui = 0x37, Auipc = 0x17, System = 0x73, Amo = 0x2F;
            if (ROps.TryGetValue(op, out var r)) { Need(a, 3, $"{op} rd, rs1, rs2"); return [RvEncode.R(Op, Reg(a[0]), r.F3, Reg(a[1]), Reg(a[2]), r.F7)]; }
            if (IOps.TryGetValue(op, out uint f3)) { Need(a, 3, $"{op} rd, rs1, imm"); return [RvEncode.I(OpImm, Reg(a[0]), f3, Reg(a[1]), Imm12(a[2]))]; }
            if (Shifts.TryGetValue(op, out var sh)) { Need(a, 3, $"{op} rd, rs1, shamt"); return [RvEncode.I(OpImm, Reg(a[0]), sh.F3, Reg(a[1]), Imm(a[2], 0, 31) | (int)(sh.F7 << 5))]; }
            if (Loads.TryGetValue(op, out f3)) { Need(a, 2, $"{op} rd, offset(rs1)"); var m = Mem(a[1]); return [RvEncode.I(Load, Reg(a[0]), f3, m.Reg, m.Offset)]; }
            // For stores the first operand is the data register rs2, and the base comes from the
            // memory operand.
            if (Stores.TryGetValue(op, out f3)) { Need(a, 2, $"{op} rs2, offset(rs1)"); var m = Mem(a[1]); return [RvEncode.S(Store, f3, m.Reg, Reg(a[0]), m.Offset)]; }
            if (Branches.TryGetValue(op, out f3)) { Need(a, 3, $"{op} rs1, rs2, label"); return [RvEncode.B(Branch, f3, Reg(a[0]), Reg(a[1]), Offset(a[2], 4096))]; }
            // Operands swap into the underlying compare: bgt a0, a1 encodes as blt a1, a0.
            if (SwappedBranches.TryGetValue(op, out f3)) { Need(a, 3, $"{op} rs1, rs2, label"); return [RvEncode.B(Branch, f3, Reg(a[1]), Reg(a[0]), Offset(a[2], 4096))]; }
            if (CsrOps.TryGetValue(op, out f3))
            {
                Need(a, 3, $"{op} rd, csr, {(f3 >= 5 ? "uimm" : "rs1")}");
                uint src = f3 >= 5 ? (uint)Imm(a[2], 0, 31) : Reg(a[2]);
                return [RvEncode.I(System, Reg(a[0]), f3, src, (int)Csr(a[1]))];
            }
            if (Amos.TryGetValue(AmoBase(op), out uint f5))
            {
                // .aq sets bit 1 and .rl bit 0 of the ordering field; .aqrl sets both.
                uint ordering = (op.EndsWith(".aq") || op.EndsWith(".aqrl") ? 2u : 0) | (op.EndsWith(".rl") || op.EndsWith(".aqrl") ? 1u : 0);
                uint rs2 = 0;
                string addr;
                // lr.w has no source register, so rs2 stays 0 and only "rd, (rs1)" is accepted.
                if (f5 == 2) { Need(a, 2, $"{op} rd, (rs1)"); addr = a[1]; }
                else { Need(a, 3, $"{op} rd, rs2, (rs1)"); rs2 = Reg(a[1]); addr = a[2]; }
                var m = Mem(addr);
                // "(a0)" and "0(a0)" are both accepted, since only the offset's value is checked.
                if (m.Offset != 0) throw new AsmError("atomics take no offset");
                return [RvEncode.R(Amo, Reg(a[0]), 2, m.Reg, rs2, f5 << 2 | ordering)];
            }
            switch (op)
            {
                case "lui": case "auipc":
                {
                    Need(a, 2, $"{op} rd, imm20");
                    long v = Value(a[1]);
                    // Accepts the signed and the unsigned reading of 20 bits; the value is shifted
                    // into bits 31..12 for the U encoder.
                    if (v < -0x80000 || v > 0xFFFFF) throw new AsmError($"{Shown(a[1], v)} is out of range for a 20-bit immediate");
                    return [RvEncode.U(op == "lui" ? Lui : Auipc, Reg(a[0]), (int)(v << 12))];
                }
                case "jal":
                    // With one operand, jal links to ra (register 1).
                    if (a.Count == 1) return [RvEncode.J(Jal, 1, Offset(a[0], 1 << 20))];
                    Need(a, 2, "jal rd, label"); return [RvEncode.J(Jal, Reg(a[0]), Offset(a[1], 1 << 20))];
                case "j": Need(a, 1, "j label"); return [RvEncode.J(Jal, 0, Offset(a[0], 1 << 20))];
                case "jalr":
                    // The forms are "jalr rs" (link in ra), "jalr rd, off(rs)", "jalr rd, rs" and
                    // "jalr rd, rs, imm".
                    if (a.Count == 1) return [RvEncode.I(Jalr, 1, 0, Reg(a[0]), 0)];
                    if (a.Count == 2 && a[1].EndsWith(')')) { var m = Mem(a[1]); return [RvEncode.I(Jalr, Reg(a[0]), 0, m.Reg, m.Offset)]; }
                    if (a.Count == 2) return [RvEncode.I(Jalr, Reg(a[0]), 0, Reg(a[1]), 0)];
                    Need(a, 3, "jalr rd, rs1, imm"); return [RvEncode.I(Jalr, Reg(a[0]), 0, Reg(a[1]), Imm12(a[2]))];
                case "jr": Need(a, 1, "jr rs"); return [RvEncode.I(Jalr, 0, 0, Reg(a[0]), 0)];
                // ret is jalr x0, 0(ra).
                case "ret": Need(a, 0, "ret"); return [RvEncode.I(Jalr, 0, 0, 1, 0)];
                case "call": case "tail":
                {
                    Need(a, 1, $"{op} label");
                    uint link = op == "call" ? 1u : 6u; // tail goes through t1
                    // The offset is taken from the auipc's own address: a target 0xFFC bytes ahead
                    // splits into hi 0x1000 and lo -4, so auipc adds 0x1000 and jalr adds -4.
                    var (hi, lo) = Split(Value(a[0]) - _here);
                    return [RvEncode.U(Auipc, link, hi), RvEncode.I(Jalr, op == "call" ? 1u : 0u, 0, link, lo)];
                }
                case "la": case "lla":
                {
                    Need(a, 2, $"{op} rd, symbol");
                    uint rd = Reg(a[0]);
                    // The address is built PC-relative with auipc plus addi, using the same split
                    // as call.
                    var (hi, lo) = Split(Value(a[1]) - _here);
                    return [RvEncode.U(Auipc, rd, hi), RvEncode.I(OpImm, rd, 0, rd, lo)];
                }
                case "li":
                {
                    Need(a, 2, "li rd, value");
                    uint rd = Reg(a[0]);
                    long v = Value(a[1]);
                    // Both signed and unsigned 32-bit readings are accepted, so -1 and 0xFFFFFFFF
                    // give the same register value.
                    if (v < int.MinValue || v > uint.MaxValue) throw new AsmError($"{Shown(a[1], v)} does not fit in 32 bits");
                    // Casting through uint to int sign-extends, so 0xFFFFFFFF becomes -1 and
                    // splits into hi 0, lo -1.
                    var (hi, lo) = Split((int)(uint)v);
                    // When the first pass reserved two words, two are emitted even if one would
                    // now do, so later addresses do not move.
                    if (_sizes[_ordinal] == 8) return [RvEncode.U(Lui, rd, hi), RvEncode.I(OpImm, rd, 0, rd, lo)];
                    if (hi == 0) return [RvEncode.I(OpImm, rd, 0, 0, lo)];
                    if (lo == 0) return [RvEncode.U(Lui, rd, hi)];
                    // Reached only when the first pass sized one word but the final value needs
                    // two.
                    throw new AsmError($"the value of {a[1]} changed between passes; define it before use");
                }
                // nop is addi x0, x0, 0.
                case "nop": Need(a, 0, "nop"); return [0x00000013];
                case "mv": Need(a, 2, "mv rd, rs"); return [RvEncode.I(OpImm, Reg(a[0]), 0, Reg(a[1]), 0)];
                // not is xori rd, rs, -1 and neg is sub rd, x0, rs.
                case "not": Need(a, 2, "not rd, rs"); return [RvEncode.I(OpImm, Reg(a[0]), 4, Reg(a[1]), -1)];
                case "neg": Need(a, 2, "neg rd, rs"); return [RvEncode.R(Op, Reg(a[0]), 0, 0, Reg(a[1]), 0x20)];
                // seqz is sltiu rd, rs, 1, true only for zero; snez is sltu rd, x0, rs.
                case "seqz": Need(a, 2, "seqz rd, rs"); return [RvEncode.I(OpImm, Reg(a[0]), 3, Reg(a[1]), 1)];
                case "snez": Need(a, 2, "snez rd, rs"); return [RvEncode.R(Op, Reg(a[0]), 3, 0, Reg(a[1]), 0)];
                // sltz compares rs < x0, while sgtz compares x0 < rs, which swaps the operands.
                case "sltz": Need(a, 2, "sltz rd, rs"); return [RvEncode.R(Op, Reg(a[0]), 2, Reg(a[1]), 0, 0)];
                case "sgtz": Need(a, 2, "sgtz rd, rs"); return [RvEncode.R(Op, Reg(a[0]), 2, 0, Reg(a[1]), 0)];
                case "beqz": Need(a, 2, "beqz rs, label"); return [RvEncode.B(Branch, 0, Reg(a[0]), 0, Offset(a[1], 4096))];
                case "bnez": Need(a, 2, "bnez rs, label"); return [RvEncode.B(Branch, 1, Reg(a[0]), 0, Offset(a[1], 4096))];
                // Compares against x0, with the register on the side each form needs: blez rs is
                // bge x0, rs and bgez rs is bge rs, x0.
                case "blez": Need(a, 2, "blez rs, label"); return [RvEncode.B(Branch, 5, 0, Reg(a[0]), Offset(a[1], 4096))];
                case "bgez": Need(a, 2, "bgez rs, label"); return [RvEncode.B(Branch, 5, Reg(a[0]), 0, Offset(a[1], 4096))];
                case "bltz": Need(a, 2, "bltz rs, label"); return [RvEncode.B(Branch, 4, Reg(a[0]), 0, Offset(a[1], 4096))];
                case "bgtz": Need(a, 2, "bgtz rs, label"); return [RvEncode.B(Branch, 4, 0, Reg(a[0]), Offset(a[1], 4096))];
                // csrr is csrrs rd, csr, x0, a read with no bits set.
                case "csrr": Need(a, 2, "csrr rd, csr"); return [RvEncode.I(System, Reg(a[0]), 2, 0, (int)Csr(a[1]))];
                case "csrw": case "csrs": case "csrc":
                    Need(a, 2, $"{op} csr, rs");
                    // The write forms discard the old value into x0; csrw uses funct3 1, csrs 2
                    // and csrc 3.
                    return [RvEncode.I(System, 0, op == "csrw" ? 1u : op == "csrs" ? 2u : 3u, Reg(a[1]), (int)Csr(a[0]))];
                case "csrwi": case "csrsi": case "csrci":
                    Need(a, 2, $"{op} csr, uimm");
                    return [RvEncode.I(System, 0, op == "csrwi" ? 5u : op == "csrsi" ? 6u : 7u, (uint)Imm(a[1], 0, 31), (int)Csr(a[0]))];
                case "rdcycle": case "rdcycleh": case "rdtime": case "rdtimeh": case "rdinstret": case "rdinstreth":
                    Need(a, 1, $"{op} rd");
                    // Stripping "rd" gives the CSR name: "rdcycleh"[2..] is "cycleh".
                    return [RvEncode.I(System, Reg(a[0]), 2, 0, (int)Csrs[op[2..]])];
                case "ecall": return [0x00000073];
                case "ebreak": return [0x00100073];
                case "mret": return [0x30200073];
                case "wfi": return [0x10500073];
                case "fence.i": return [0x0000100F];
                case "fence":
                    // A bare fence orders all of i, o, r and w before and after.
                    if (a.Count == 0) return [0x0FF0000F];
                    Need(a, 2, "fence pred, succ");
                    // The predecessor set goes in bits 27..24 and the successor set in bits
                    // 23..20.
                    return [FenceSet(a[0]) << 24 | FenceSet(a[1]) << 20 | 0x0F];
            }
            throw new AsmError($"unknown instruction '{op}'");
        }

        /// <summary>
        /// Letters map to bits i=8, o=4, r=2, w=1, so "rw" is 3; any other letter is an error.
        /// </summary>
        private static uint FenceSet(string text)
        {
            uint bits = 0;
            foreach (char c in text.Trim().ToLowerInvariant())
                bits |= c switch { 'i' => 8u, 'o' => 4u, 'r' => 2u, 'w' => 1u, _ => throw new AsmError($"'{text}' is not a fence set") };
            return bits;
        }

        // ---- expressions --------------------------------------------------------------------

        /// <summary>A value that must be known in the first pass (sizes, alignment).</summary>
        private long Known(string text)
        {
            long v = Value(text);
            if (_unknown) throw new AsmError($"'{text}' must be known where it is used (define it earlier)");
            return v;
        }

        /// <summary>Evaluates an expression; in the first pass a symbol not yet defined sets _unknown.</summary>
        private long Value(string text)
        {
            _unknown = false;
            if (text.Trim().Length == 0) throw new AsmError("missing operand");
            var p = new ExprParser(this, text);
            long v = p.Parse(0);
            p.SkipSpace();
            if (!p.AtEnd) throw new AsmError($"unexpected '{p.Rest}' in '{text}'");
            return v;
        }

        private long Symbol(string name)
        {
            // "." is the address of the current statement's first byte, not the running location.
            if (name == ".") return _here;
            if (_symbols.TryGetValue(name, out long v)) return v;
            // An undefined name reads as 0 in the first pass; callers that must size on it check
            // _unknown.
            if (!_final) { _unknown = true; return 0; }
            throw new AsmError($"undefined symbol '{name}'");
        }

        /// <summary>
        /// Backward takes the last definition at or before the current statement, so "1: j 1b"
        /// jumps to itself; forward takes the first definition strictly after it. A (-1, 0) result
        /// means no match.
        /// </summary>
        private long LocalLabel(string number, bool backward)
        {
            if (_locals.TryGetValue(number, out var list))
            {
                var hit = backward ? list.LastOrDefault(d => d.Ordinal <= _ordinal, (-1, 0)) : list.FirstOrDefault(d => d.Ordinal > _ordinal, (-1, 0));
                if (hit.Ordinal >= 0) return hit.Address;
            }
            if (!_final) { _unknown = true; return 0; }
            throw new AsmError($"no local label {number}{(backward ? " before" : " after")} this line");
        }

        /// <summary>
        /// Precedence climbing from | (lowest) through ^, &amp;, shifts, + and - up to * / %
        /// (highest). The right side is parsed only above the operator's own level, so equal
        /// operators associate left: 1 - 2 - 3 gives -4.
        /// </summary>
        private sealed class ExprParser(Assembly asm, string text)
        {
            private int _pos;
            public bool AtEnd => _pos >= text.Length;
            public string Rest => text[_pos..];

            public void SkipSpace() { while (_pos < text.Length && char.IsWhiteSpace(text[_pos])) _pos++; }

            private static int Precedence(string op) => op switch
            {
                "|" => 1, "^" => 2, "&" => 3, "<<" or ">>" => 4, "+" or "-" => 5, "*" or "/" or "%" => 6, _ => 0,
            };

            private string? PeekOperator()
            {
                SkipSpace();
                if (AtEnd) return null;
                // Two-character shifts are checked first; a lone '<' is not an operator, so
                // parsing stops and Value reports the leftover text.
                if (_pos + 1 < text.Length && (text.Substring(_pos, 2) is "<<" or ">>")) return text.Substring(_pos, 2);
                return "|^&+-*/%".Contains(text[_pos]) ? text[_pos].ToString() : null;
            }

            public long Parse(int minPrecedence)
            {
                long left = Unary();
                while (PeekOperator() is string op && Precedence(op) > minPrecedence)
                {
                    _pos += op.Length;
                    long right = Parse(Precedence(op));
                    // Dividing by zero is tolerated while _unknown is set, because unknown symbols
                    // read as 0 in the first pass. Long shift counts use only their low six bits.
                    left = op switch
                    {
                        "|" => left | right, "^" => left ^ right, "&" => left & right,
                        "<<" => left << (int)right, ">>" => left >> (int)right,
                        "+" => left + right, "-" => left - right, "*" => left * right,
                        "/" => right == 0 ? (asm._unknown ? 0 : throw new AsmError("division by zero")) : left / right,
                        _ => right == 0 ? (asm._unknown ? 0 : throw new AsmError("division by zero")) : left % right,
                    };
                }
                return left;
            }

            private long Unary()
            {
                SkipSpace();
                if (AtEnd) throw new AsmError($"missing value in '{text}'");
                char c = text[_pos];
                // Unary operators recurse, so "--1" and "-~0" work, and they bind tighter than any
                // binary operator.
                if (c == '-') { _pos++; return -Unary(); }
                if (c == '+') { _pos++; return Unary(); }
                if (c == '~') { _pos++; return ~Unary(); }
                if (c == '(')
                {
                    _pos++;
                    long v = Parse(0);
                    SkipSpace();
                    if (AtEnd || text[_pos] != ')') throw new AsmError($"missing ')' in '{text}'");
                    _pos++;
                    return v;
                }
                // The match stops before '(' so Unary parses the parenthesised argument. %hi gives
                // the upper 20 bits rounded for the sign of %lo: for 0x12345FFF, %hi is 0x12346
                // and %lo is -1, so lui then addi rebuild the value.
                if (c == '%')
                {
                    var m = System.Text.RegularExpressions.Regex.Match(text[_pos..], @"^%(hi|lo)\s*\(");
                    if (!m.Success) throw new AsmError($"unknown operator in '{text}'");
                    _pos += m.Length - 1;
                    long v = Unary();
                    var (hi, lo) = Split(v);
                    return m.Groups[1].Value == "hi" ? (uint)hi >> 12 : lo;
                }
                // The character is decoded with the same escapes as strings and must yield one
                // byte, so a character that takes several bytes in UTF-8 is rejected.
                if (c == '\'')
                {
                    int end = text.IndexOf('\'', _pos + 2);
                    if (end < 0) throw new AsmError($"unterminated character in '{text}'");
                    var bytes = StringBytes("\"" + text[(_pos + 1)..end] + "\"").ToArray();
                    _pos = end + 1;
                    return bytes.Length == 1 ? bytes[0] : throw new AsmError($"'{text}' is not one character");
                }
                if (char.IsDigit(c))
                {
                    // Alternatives are hex, binary, a numeric local label reference such as "1b"
                    // or "2f", then decimal; "0b" alone reads as a backward reference to label 0,
                    // while "0b10" is binary 2. Underscores are dropped from hex and binary.
                    var m = System.Text.RegularExpressions.Regex.Match(text[_pos..], @"^(0[xX][0-9A-Fa-f_]+|0[bB][01_]+(?![\w$])|(\d+)([bf])(?![\w$.])|\d+)");
                    _pos += m.Length;
                    string t = m.Value.Replace("_", "");
                    if (m.Groups[2].Success) return asm.LocalLabel(m.Groups[2].Value, m.Groups[3].Value == "b");
                    try
                    {
                        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.ToInt64(t[2..], 16);
                        if (t.StartsWith("0b", StringComparison.OrdinalIgnoreCase)) return Convert.ToInt64(t[2..], 2);
                        return long.Parse(t);
                    }
                    catch (Exception e) when (e is OverflowException or FormatException) { throw new AsmError($"bad number '{m.Value}'"); }
                }
                // Any remaining identifier is looked up as a symbol, and "." is the current
                // address.
                var id = System.Text.RegularExpressions.Regex.Match(text[_pos..], @"^[A-Za-z_.$][\w.$]*");
                if (!id.Success) throw new AsmError($"unexpected '{text[_pos..]}' in '{text}'");
                _pos += id.Length;
                return asm.Symbol(id.Value);
            }
        }
    }
}
