namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The 8-bit AVR core of the megaAVR parts (the AVRe+ instruction set with MUL, MOVW, LPM/ELPM and
/// SPM), timed in clock cycles as the instruction set manual gives them. Registers r0–r31 sit at
/// data addresses 0–31 of <see cref="Data"/>; the I/O space above them goes to the chip, except
/// SREG, SP, RAMPZ and EIND, which the core holds. With a 3-byte program counter
/// (<see cref="Extended"/>, the 2560) calls push three bytes and EIND/RAMPZ extend the indirect
/// jumps and the flash reads. An opcode the part does not have, or a program counter outside the
/// flash, halts the core with <see cref="Fault"/> set.
/// </summary>
public sealed class AvrCpu
{
    private const int C = 0x01, Zf = 0x02, N = 0x04, V = 0x08, S = 0x10, H = 0x20, T = 0x40, I = 0x80;

    private readonly IAvrChip _chip;
    private readonly int _ioEnd, _ramEnd;
    private bool _holdInterrupt;

    public AvrCpu(IAvrChip chip, int flashBytes, int ioEnd, int ramEnd, bool extended)
    {
        _chip = chip;
        Flash = new ushort[flashBytes / 2];
        Array.Fill(Flash, (ushort)0xFFFF);
        _ioEnd = ioEnd;
        _ramEnd = ramEnd;
        Extended = extended;
    }

    /// <summary>Program memory in 16-bit words.</summary>
    public ushort[] Flash { get; }

    /// <summary>The data space: registers, I/O (as stored by the chip) and SRAM.</summary>
    public byte[] Data { get; } = new byte[0x10000];

    /// <summary>A 3-byte program counter with EIND and RAMPZ (more than 128 KiB of flash).</summary>
    public bool Extended { get; }

    public ulong Cycles { get; set; }

    /// <summary>The program counter, a word address.</summary>
    public int Pc { get; set; }

    public int Sp { get; set; }
    public byte Sreg { get; set; }
    public byte Rampz { get; set; }
    public byte Eind { get; set; }

    public int Z => Data[30] | Data[31] << 8;

    /// <summary>The vector the chip asks for (0 for none), taken when the I flag is set.</summary>
    public int Pending { get; set; }

    /// <summary>The cycle at which the chip's timed blocks next need to catch up (<see cref="IAvrChip.Sync"/>).</summary>
    public ulong NextEvent { get; set; } = ulong.MaxValue;

    /// <summary>Word address of the interrupt vector table (moved to the boot section by MCUCR.IVSEL).</summary>
    public int VectorBase { get; set; }

    public bool Sleeping { get; private set; }
    public ulong Instructions { get; private set; }

    /// <summary>Why the core halted, or null while it runs.</summary>
    public string? Fault { get; private set; }

    public bool Halted => Fault != null;

    /// <summary>Power-on or watchdog reset: the registers as the datasheet gives them, execution from word 0.</summary>
    public void Reset(int startWord = 0)
    {
        Array.Clear(Data, 0, 32);
        Pc = startWord;
        Sp = _ramEnd;
        Sreg = 0;
        Rampz = Eind = 0;
        Pending = 0;
        VectorBase = 0;
        Sleeping = false;
        _holdInterrupt = false;
        Fault = null;
        Instructions = 0;
    }

    /// <summary>Runs until the cycle count reaches <paramref name="until"/>, sleeping through idle time.</summary>
    public void Run(ulong until)
    {
        while (Cycles < until && Fault == null)
        {
            if (Cycles >= NextEvent) _chip.Sync();
            if (Pending != 0 && (Sreg & I) != 0 && !_holdInterrupt)
            {
                Interrupt(Pending);
                continue;
            }
            _holdInterrupt = false;
            if (Sleeping)
            {
                // Nothing runs until the next event could raise an interrupt.
                ulong to = Math.Min(until, NextEvent);
                Cycles = to > Cycles ? to : until;
                continue;
            }
            Step();
        }
    }

    private void Interrupt(int vector)
    {
        if (Sleeping) { Sleeping = false; Cycles += 4; }
        PushPc(Pc);
        Sreg &= unchecked((byte)~I);
        Pc = VectorBase + vector * 2;
        Cycles += Extended ? 5u : 4u;
        _chip.Acknowledge(vector);
    }

    // ---- Data space --------------------------------------------------------------------------

    private byte Read(int a)
    {
        a &= 0xFFFF;
        if (a < 0x20 || a > _ioEnd) return Data[a];
        return a switch
        {
            0x5F => Sreg,
            0x5D => (byte)Sp,
            0x5E => (byte)(Sp >> 8),
            0x5B when Extended => Rampz,
            0x5C when Extended => Eind,
            _ => _chip.ReadIo(a),
        };
    }

    private void Write(int a, byte v)
    {
        a &= 0xFFFF;
        if (a < 0x20 || a > _ioEnd) { Data[a] = v; return; }
        switch (a)
        {
            case 0x5F: Sreg = v; break;
            case 0x5D: Sp = (Sp & 0xFF00) | v; break;
            case 0x5E: Sp = (Sp & 0xFF) | v << 8; break;
            case 0x5B when Extended: Rampz = v; break;
            case 0x5C when Extended: Eind = v; break;
            default: _chip.WriteIo(a, v); break;
        }
    }

    private void Push(int v) { Data[Sp & 0xFFFF] = (byte)v; Sp = (Sp - 1) & 0xFFFF; }

    private int Pop() { Sp = (Sp + 1) & 0xFFFF; return Data[Sp]; }

    /// <summary>Return addresses go on the stack low byte first, so they read big-endian upwards.</summary>
    private void PushPc(int pc)
    {
        Push(pc);
        Push(pc >> 8);
        if (Extended) Push(pc >> 16);
    }

    private int PopPc()
    {
        int pc = Extended ? Pop() << 16 : 0;
        pc |= Pop() << 8;
        return pc | Pop();
    }

    /// <summary>A byte of flash at a byte address (the address wraps at the end of flash).</summary>
    private byte FlashByte(int address)
    {
        ushort w = Flash[(address >> 1) & (Flash.Length - 1)];
        return (byte)((address & 1) != 0 ? w >> 8 : w);
    }

    // ---- Flags -------------------------------------------------------------------------------

    private void SetFlags(int carries, int overflow, int r, bool keepZ = false)
    {
        int s = Sreg & (I | T);
        if ((carries & 0x08) != 0) s |= H;
        if ((carries & 0x80) != 0) s |= C;
        bool n = (r & 0x80) != 0, v = (overflow & 0x80) != 0;
        if (v) s |= V;
        if (n) s |= N;
        if (n ^ v) s |= S;
        if ((r & 0xFF) == 0 && (!keepZ || (Sreg & Zf) != 0)) s |= Zf;
        Sreg = (byte)s;
    }

    private int Add(int rd, int rr, int carry)
    {
        int r = (rd + rr + carry) & 0xFF;
        SetFlags((rd & rr) | (rr & ~r) | (~r & rd), (rd & rr & ~r) | (~rd & ~rr & r), r);
        return r;
    }

    private int Sub(int rd, int rr, int carry, bool keepZ)
    {
        int r = (rd - rr - carry) & 0xFF;
        SetFlags((~rd & rr) | (rr & r) | (r & ~rd), (rd & ~rr & ~r) | (~rd & rr & r), r, keepZ);
        return r;
    }

    /// <summary>AND, OR, EOR, COM and the shifts: V as given, N, Z, S; C and H kept unless set here.</summary>
    private int Logic(int r, bool v = false, int carry = -1)
    {
        int s = Sreg & (I | T | H | (carry < 0 ? C : 0));
        if (carry > 0) s |= C;
        bool n = (r & 0x80) != 0;
        if (v) s |= V;
        if (n) s |= N;
        if (n ^ v) s |= S;
        if ((r & 0xFF) == 0) s |= Zf;
        Sreg = (byte)s;
        return r & 0xFF;
    }

    /// <summary>MUL and its signed forms: r1:r0 = product, C = bit 15, Z = zero; FMUL shifts left once.</summary>
    private void Multiply(int product, bool fractional)
    {
        product &= 0xFFFF;
        int carry = product >> 15;
        if (fractional) product = (product << 1) & 0xFFFF;
        Data[0] = (byte)product;
        Data[1] = (byte)(product >> 8);
        int s = Sreg & ~(C | Zf);
        if (carry != 0) s |= C;
        if (product == 0) s |= Zf;
        Sreg = (byte)s;
        Cycles += 2;
    }

    private static bool TwoWords(int op) => (op & 0xFC0F) == 0x9000 || (op & 0xFE0C) == 0x940C;

    /// <summary>CPSE, SBRC/SBRS, SBIC/SBIS: skip the next instruction (one or two words).</summary>
    private void Skip(bool skip)
    {
        Cycles++;
        if (!skip) return;
        int next = Flash[Pc & (Flash.Length - 1)];
        int words = TwoWords(next) ? 2 : 1;
        Pc += words;
        Cycles += (ulong)words;
    }

    private void Illegal(int op, int pc) =>
        Fault = $"illegal opcode 0x{op:X4} at 0x{pc * 2:X4}";

    // ---- Execution -------------------------------------------------------------------------------

    private void Step()
    {
        int pc = Pc;
        if ((uint)pc >= (uint)Flash.Length)
        {
            Fault = $"the program jumped outside the flash, to 0x{(long)pc * 2:X}";
            return;
        }
        int op = Flash[pc];
        Pc = pc + 1;
        Instructions++;
        var d = Data;
        int rd = (op >> 4) & 0x1F, rr = (op & 0x0F) | ((op >> 5) & 0x10);
        int hd = 16 + ((op >> 4) & 0x0F), k8 = (op & 0x0F) | ((op >> 4) & 0xF0);
        switch (op >> 12)
        {
            case 0x0:
                switch ((op >> 8) & 0x0F)
                {
                    case 0x0:
                        if (op != 0) { Illegal(op, pc); return; }
                        Cycles++;
                        return;
                    case 0x1: // MOVW
                        d[(op >> 3) & 0x1E] = d[(op << 1) & 0x1E];
                        d[((op >> 3) & 0x1E) + 1] = d[((op << 1) & 0x1E) + 1];
                        Cycles++;
                        return;
                    case 0x2: // MULS
                        Multiply((sbyte)d[hd] * (sbyte)d[16 + (op & 0x0F)], false);
                        return;
                    case 0x3:
                    {
                        int a = d[16 + ((op >> 4) & 7)], b = d[16 + (op & 7)];
                        switch (op & 0x88)
                        {
                            case 0x00: Multiply((sbyte)a * b, false); break;            // MULSU
                            case 0x08: Multiply(a * b, true); break;                    // FMUL
                            case 0x80: Multiply((sbyte)a * (sbyte)b, true); break;      // FMULS
                            default: Multiply((sbyte)a * b, true); break;               // FMULSU
                        }
                        return;
                    }
                    case 0x4 or 0x5 or 0x6 or 0x7: // CPC
                        Sub(d[rd], d[rr], Sreg & C, true);
                        Cycles++;
                        return;
                    case 0x8 or 0x9 or 0xA or 0xB: // SBC
                        d[rd] = (byte)Sub(d[rd], d[rr], Sreg & C, true);
                        Cycles++;
                        return;
                    default: // ADD (LSL)
                        d[rd] = (byte)Add(d[rd], d[rr], 0);
                        Cycles++;
                        return;
                }
            case 0x1:
                switch ((op >> 10) & 3)
                {
                    case 0: Skip(d[rd] == d[rr]); return;                                      // CPSE
                    case 1: Sub(d[rd], d[rr], 0, false); break;                                 // CP
                    case 2: d[rd] = (byte)Sub(d[rd], d[rr], 0, false); break;                   // SUB
                    default: d[rd] = (byte)Add(d[rd], d[rr], Sreg & C); break;                  // ADC (ROL)
                }
                Cycles++;
                return;
            case 0x2:
                switch ((op >> 10) & 3)
                {
                    case 0: d[rd] = (byte)Logic(d[rd] & d[rr]); break;                          // AND (TST)
                    case 1: d[rd] = (byte)Logic(d[rd] ^ d[rr]); break;                          // EOR (CLR)
                    case 2: d[rd] = (byte)Logic(d[rd] | d[rr]); break;                          // OR
                    default: d[rd] = d[rr]; break;                                              // MOV
                }
                Cycles++;
                return;
            case 0x3: Sub(d[hd], k8, 0, false); Cycles++; return;                               // CPI
            case 0x4: d[hd] = (byte)Sub(d[hd], k8, Sreg & C, true); Cycles++; return;           // SBCI
            case 0x5: d[hd] = (byte)Sub(d[hd], k8, 0, false); Cycles++; return;                 // SUBI
            case 0x6: d[hd] = (byte)Logic(d[hd] | k8); Cycles++; return;                        // ORI (SBR)
            case 0x7: d[hd] = (byte)Logic(d[hd] & k8); Cycles++; return;                        // ANDI (CBR)
            case 0x8: case 0xA:
            {
                // LDD/STD Y+q and Z+q (LD/ST Y and Z with q = 0).
                int q = (op & 7) | ((op >> 7) & 0x18) | ((op >> 8) & 0x20);
                int pointer = (op & 0x08) != 0 ? d[28] | d[29] << 8 : d[30] | d[31] << 8;
                if ((op & 0x0200) != 0) Write(pointer + q, d[rd]);
                else d[rd] = Read(pointer + q);
                Cycles += 2;
                return;
            }
            case 0x9:
                Group9(op, pc, rd, rr);
                return;
            case 0xB:
            {
                int a = 0x20 + ((op & 0x0F) | ((op >> 5) & 0x30));
                if ((op & 0x0800) != 0) Write(a, d[rd]);                                        // OUT
                else d[rd] = Read(a);                                                           // IN
                Cycles++;
                return;
            }
            case 0xC: // RJMP
                Pc = pc + 1 + ((op << 20) >> 20);
                Cycles += 2;
                return;
            case 0xD: // RCALL
                PushPc(pc + 1);
                Pc = pc + 1 + ((op << 20) >> 20);
                Cycles += Extended ? 4u : 3u;
                return;
            case 0xE: // LDI (SER)
                d[hd] = (byte)k8;
                Cycles++;
                return;
            default:
            {
                int bit = op & 7;
                switch ((op >> 9) & 7)
                {
                    case 0: case 1: case 2: case 3: // BRBS / BRBC
                    {
                        bool set = (Sreg >> bit & 1) != 0;
                        if (set == ((op & 0x0400) == 0))
                        {
                            Pc = pc + 1 + ((op << 22) >> 25);
                            Cycles += 2;
                        }
                        else Cycles++;
                        return;
                    }
                }
                if ((op & 0x08) != 0) { Illegal(op, pc); return; }
                switch ((op >> 9) & 7)
                {
                    case 4: d[rd] = (byte)((Sreg & T) != 0 ? d[rd] | 1 << bit : d[rd] & ~(1 << bit)); Cycles++; return; // BLD
                    case 5: Sreg = (byte)((d[rd] >> bit & 1) != 0 ? Sreg | T : Sreg & ~T); Cycles++; return;           // BST
                    case 6: Skip((d[rd] >> bit & 1) == 0); return;                                                     // SBRC
                    default: Skip((d[rd] >> bit & 1) != 0); return;                                                    // SBRS
                }
            }
        }
    }

    private void Group9(int op, int pc, int rd, int rr)
    {
        var d = Data;
        switch ((op >> 8) & 0x0F)
        {
            case 0x0: case 0x1:
                Load(op, pc, rd);
                return;
            case 0x2: case 0x3:
                Store(op, pc, rd);
                return;
            case 0x4: case 0x5:
                OneOperand(op, pc, rd);
                return;
            case 0x6: case 0x7:
            {
                // ADIW / SBIW on the pairs r24, r26, r28, r30.
                int p = 24 + ((op >> 3) & 6), k = (op & 0x0F) | ((op >> 2) & 0x30);
                int word = d[p] | d[p + 1] << 8;
                bool sub = (op & 0x0100) != 0;
                int r = (sub ? word - k : word + k) & 0xFFFF;
                d[p] = (byte)r;
                d[p + 1] = (byte)(r >> 8);
                int s = Sreg & (I | T | H);
                bool n = (r & 0x8000) != 0, high = (word & 0x8000) != 0;
                bool v = sub ? high && !n : !high && n;
                bool c = sub ? n && !high : !n && high;
                if (c) s |= C;
                if (v) s |= V;
                if (n) s |= N;
                if (n ^ v) s |= S;
                if (r == 0) s |= Zf;
                Sreg = (byte)s;
                Cycles += 2;
                return;
            }
            case 0x8: case 0x9: case 0xA: case 0xB:
            {
                int a = 0x20 + ((op >> 3) & 0x1F), bit = op & 7;
                switch ((op >> 8) & 3)
                {
                    case 0: _chip.WriteIoBit(a, bit, false); Cycles += 2; return;     // CBI
                    case 2: _chip.WriteIoBit(a, bit, true); Cycles += 2; return;      // SBI
                    case 1: Skip((Read(a) >> bit & 1) == 0); return;                  // SBIC
                    default: Skip((Read(a) >> bit & 1) != 0); return;                 // SBIS
                }
            }
            default: // MUL
                Multiply(d[rd] * d[rr], false);
                return;
        }
    }

    /// <summary>The 22-bit byte address RAMPZ:Z, for ELPM.</summary>
    private int FarZ => Z | (Extended ? Rampz << 16 : 0);

    private void SetFarZ(int value)
    {
        Data[30] = (byte)value;
        Data[31] = (byte)(value >> 8);
        if (Extended) Rampz = (byte)(value >> 16);
    }

    private void Load(int op, int pc, int rd)
    {
        var d = Data;
        int x = d[26] | d[27] << 8, y = d[28] | d[29] << 8, z = d[30] | d[31] << 8;
        switch (op & 0x0F)
        {
            case 0x0: d[rd] = Read(Flash[Pc++ & (Flash.Length - 1)]); break;                     // LDS
            case 0x1: d[rd] = Read(z); z++; d[30] = (byte)z; d[31] = (byte)(z >> 8); break;         // LD Z+
            case 0x2: z--; d[30] = (byte)z; d[31] = (byte)(z >> 8); d[rd] = Read(z); break;         // LD -Z
            case 0x4: case 0x5: case 0x6: case 0x7:                                                 // LPM / ELPM Rd, Z(+)
            {
                bool far = (op & 2) != 0;
                int address = far ? FarZ : z;
                if (!_chip.TryLpm(z, out byte value)) value = FlashByte(address);
                d[rd] = value;
                if ((op & 1) != 0)
                {
                    if (far) SetFarZ(address + 1);
                    else { z++; d[30] = (byte)z; d[31] = (byte)(z >> 8); }
                }
                Cycles += 3;
                return;
            }
            case 0x9: d[rd] = Read(y); y++; d[28] = (byte)y; d[29] = (byte)(y >> 8); break;         // LD Y+
            case 0xA: y--; d[28] = (byte)y; d[29] = (byte)(y >> 8); d[rd] = Read(y); break;         // LD -Y
            case 0xC: d[rd] = Read(x); break;                                                       // LD X
            case 0xD: d[rd] = Read(x); x++; d[26] = (byte)x; d[27] = (byte)(x >> 8); break;         // LD X+
            case 0xE: x--; d[26] = (byte)x; d[27] = (byte)(x >> 8); d[rd] = Read(x); break;         // LD -X
            case 0xF: d[rd] = (byte)Pop(); break;                                                   // POP
            default: Illegal(op, pc); return;
        }
        Cycles += 2;
    }

    private void Store(int op, int pc, int rd)
    {
        var d = Data;
        byte v = d[rd];
        int x = d[26] | d[27] << 8, y = d[28] | d[29] << 8, z = d[30] | d[31] << 8;
        switch (op & 0x0F)
        {
            case 0x0: Write(Flash[Pc++ & (Flash.Length - 1)], v); break;                            // STS
            case 0x1: Write(z, v); z++; d[30] = (byte)z; d[31] = (byte)(z >> 8); break;             // ST Z+
            case 0x2: z--; d[30] = (byte)z; d[31] = (byte)(z >> 8); Write(z, v); break;             // ST -Z
            case 0x9: Write(y, v); y++; d[28] = (byte)y; d[29] = (byte)(y >> 8); break;             // ST Y+
            case 0xA: y--; d[28] = (byte)y; d[29] = (byte)(y >> 8); Write(y, v); break;             // ST -Y
            case 0xC: Write(x, v); break;                                                           // ST X
            case 0xD: Write(x, v); x++; d[26] = (byte)x; d[27] = (byte)(x >> 8); break;             // ST X+
            case 0xE: x--; d[26] = (byte)x; d[27] = (byte)(x >> 8); Write(x, v); break;             // ST -X
            case 0xF: Push(v); break;                                                               // PUSH
            default: Illegal(op, pc); return;
        }
        Cycles += 2;
    }

    private void OneOperand(int op, int pc, int rd)
    {
        var d = Data;
        int v = d[rd];
        switch (op & 0x0F)
        {
            case 0x0: d[rd] = (byte)Logic(~v, false, 1); break;                                    // COM
            case 0x1:                                                                               // NEG
            {
                int r = (-v) & 0xFF;
                int s = Sreg & (I | T);
                if (((r | v) & 0x08) != 0) s |= H;
                if (r != 0) s |= C;
                bool n = (r & 0x80) != 0, ov = r == 0x80;
                if (ov) s |= V;
                if (n) s |= N;
                if (n ^ ov) s |= S;
                if (r == 0) s |= Zf;
                Sreg = (byte)s;
                d[rd] = (byte)r;
                break;
            }
            case 0x2: d[rd] = (byte)(v << 4 | v >> 4); break;                                      // SWAP
            case 0x3: d[rd] = (byte)Logic(v + 1, v == 0x7F); break;                                // INC
            case 0x5: { int c = v & 1; d[rd] = (byte)Logic((v >> 1) | (v & 0x80), ((v & 0x80) != 0) ^ (c != 0), c); break; } // ASR
            case 0x6: { int c = v & 1; d[rd] = (byte)Logic(v >> 1, c != 0, c); break; }           // LSR
            case 0x7:                                                                               // ROR
            {
                int c = v & 1, r = (v >> 1) | ((Sreg & C) << 7);
                d[rd] = (byte)Logic(r, ((r & 0x80) != 0) ^ (c != 0), c);
                break;
            }
            case 0xA: d[rd] = (byte)Logic(v - 1, v == 0x80); break;                                // DEC
            case 0x8:
                Misc(op, pc);
                return;
            case 0x9:
                Indirect(op, pc);
                return;
            case 0xC: case 0xD: // JMP
                Pc = ((op >> 3) & 0x3E | (op & 1)) << 16 | Flash[Pc & (Flash.Length - 1)];
                Cycles += 3;
                return;
            case 0xE: case 0xF: // CALL
                PushPc(pc + 2);
                Pc = ((op >> 3) & 0x3E | (op & 1)) << 16 | Flash[Pc & (Flash.Length - 1)];
                Cycles += Extended ? 5u : 4u;
                return;
            default:
                Illegal(op, pc);
                return;
        }
        Cycles++;
    }

    private void Misc(int op, int pc)
    {
        if ((op & 0x0100) == 0)
        {
            // BSET / BCLR (SEI, CLI, SEC, ...). SEI lets one more instruction run before an interrupt.
            int mask = 1 << ((op >> 4) & 7);
            if ((op & 0x80) != 0) Sreg = (byte)(Sreg & ~mask);
            else
            {
                if (mask == I && (Sreg & I) == 0) _holdInterrupt = true;
                Sreg = (byte)(Sreg | mask);
            }
            Cycles++;
            return;
        }
        switch ((op >> 4) & 0x0F)
        {
            case 0x0: // RET
                Pc = PopPc();
                Cycles += Extended ? 5u : 4u;
                return;
            case 0x1: // RETI: one instruction of the interrupted code runs before the next interrupt
                Pc = PopPc();
                Sreg |= I;
                _holdInterrupt = true;
                Cycles += Extended ? 5u : 4u;
                return;
            case 0x8: // SLEEP
                Sleeping = _chip.Sleep();
                Cycles++;
                return;
            case 0x9: // BREAK: with no debugger attached it does nothing
            case 0xA: // WDR
                if ((op & 0x00F0) == 0xA0) _chip.WatchdogReset();
                Cycles++;
                return;
            case 0xC: case 0xD: // LPM / ELPM into r0
            {
                bool far = (op & 0x10) != 0;
                if (!_chip.TryLpm(Z, out byte value)) value = FlashByte(far ? FarZ : Z);
                Data[0] = value;
                Cycles += 3;
                return;
            }
            case 0xE: // SPM
                Cycles++;
                _chip.Spm(this);
                return;
            default:
                Illegal(op, pc);
                return;
        }
    }

    private void Indirect(int op, int pc)
    {
        int target = op switch
        {
            0x9409 or 0x9509 => Z,                      // IJMP, ICALL
            0x9419 or 0x9519 when Extended => Eind << 16 | Z, // EIJMP, EICALL
            _ => -1,
        };
        if (target < 0) { Illegal(op, pc); return; }
        if ((op & 0x0100) != 0)
        {
            PushPc(pc + 1);
            Cycles += Extended ? 4u : 3u;
        }
        else Cycles += 2;
        Pc = target;
    }
}
