/*
 * Translates virtual addresses through Sv39 page tables and carries out the hart's loads, stores,
 * instruction fetches and F/D floating-point instructions. Translate first looks in a 256-slot
 * direct-mapped TLB and falls back to Walk, which checks permissions, sets the A and D bits and
 * refills the slot. Load and Store skip translation entirely when the slot already holds a RAM
 * array with the right permission bit. FetchHalf keeps its own one-page cache keyed by virtual
 * page and privilege, which FlushTlb, trap entry and MRET/SRET invalidate. Faults go through
 * Exception, which sets _trapped so callers can return without raising a second trap. ExecuteFp
 * computes each result with .NET arithmetic and then derives the fflags bits separately, using
 * error-free transforms or exact BigInteger arithmetic to detect inexact results.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Bastion.Simulation.Mcu.RiscV64;

// Sv39 address translation, memory access, and floating-point arithmetic with
// exception-flag derivation.
public sealed partial class Rv64Cpu
{
    /// <summary>
    /// One direct-mapped TLB slot. Translate, Load and Store pick the slot from the low eight bits
    /// of the virtual page number, so va 0x12345678 (VPN 0x12345) lands in slot 0x45.
    /// </summary>
    struct TlbEntry
    {
        /// <summary>
        /// The full virtual page number is compared on every hit, because 256 different pages with
        /// the same low eight bits share one slot.
        /// </summary>
        public ulong Vpn;
        /// <summary>
        /// Physical address of the 4 KiB page, with the low 12 bits zero; for a superpage this is
        /// the one 4 KiB page inside it that this VPN maps to.
        /// </summary>
        public ulong PaPage;
        /// <summary>
        /// D is present when the PTE already had it or when Walk set it on a store; a store that
        /// hits an entry without D fails PermissionOk and is sent back through Walk.
        /// </summary>
        public byte Flags;   // 1 R, 2 W, 4 X, 8 U, 16 D
        public bool Valid;
        /// <summary>
        /// Computed at walk time from Flags and the current SUM and MXR bits; WriteMstatus flushes
        /// the TLB when those bits change, so entries are not kept across such a change.
        /// </summary>
        public byte Perm;    // bits 0..2 S fetch/load/store, bits 3..5 the same for U
        /// <summary>
        /// RAM array backing the page and the page's start inside it, both from Bus.RamPage; a null
        /// Chunk keeps Load and Store off their direct-array paths.
        /// </summary>
        public byte[] Chunk;
        public int ChunkOffset;
    }

    /// <summary>
    /// Packs, for each access kind (fetch 0, load 1, store 2), whether Supervisor may perform it
    /// into bit access and whether User may into bit access + 3. For a page with R, W, X, U and D
    /// set and SUM clear, User gets bits 3..5 and Supervisor none, giving 0x38.
    /// </summary>
    byte ComputePerm(byte flags)
    {
        int perm = 0;
        for (int access = 0; access < 3; access++)
        {
            if (PermissionOk(flags, access, Rv64Privilege.Supervisor)) perm |= 1 << access;
            if (PermissionOk(flags, access, Rv64Privilege.User)) perm |= 8 << access;
        }
        return (byte)perm;
    }

    public void FlushTlb()
    {
        DebugLog?.Invoke("flush pc=" + Pc.ToString("X"));
        // Clearing the array resets Valid in every slot and drops the cached Chunk references.
        Array.Clear(_tlb);
        _fetchValid = false;
    }

    /// <summary>
    /// Sv39 translation applies only when satp's mode field (bits 63..60) is 8 and the given
    /// privilege is below Machine. Callers pass the effective privilege, which lets MPRV turn
    /// translation on for M-mode loads and stores.
    /// </summary>
    bool PagingActive(int priv) => priv < Rv64Privilege.Machine && Satp >> 60 == 8;

    /// <summary>
    /// With MPRV set in M mode, loads and stores (not fetches) are checked and translated at the
    /// privilege held in MPP, mstatus bits 12..11; otherwise the current privilege applies.
    /// </summary>
    int EffectivePriv(int access)
    {
        if (access != AccessFetch && Priv == Rv64Privilege.Machine && (Mstatus & MstatusMprv) != 0)
            return (int)((Mstatus >> 11) & 3);
        return Priv;
    }

    /// <summary>
    /// Decides one access against leaf flags in the TlbEntry layout. User mode may touch only U
    /// pages; Supervisor may never execute from a U page and may read or write one only with SUM
    /// set. Loads need R, or X when MXR is set. Stores need both W and D, so Walk passes D in
    /// artificially for a store it is about to mark dirty.
    /// </summary>
    bool PermissionOk(byte flags, int access, int priv)
    {
        bool userPage = (flags & 8) != 0;
        if (priv == Rv64Privilege.User)
        {
            if (!userPage) return false;
        }
        else if (userPage)
        {
            if (access == AccessFetch) return false;
            if ((Mstatus & MstatusSum) == 0) return false;
        }
        return access switch
        {
            AccessFetch => (flags & 4) != 0,
            AccessLoad => (flags & 1) != 0 || ((flags & 4) != 0 && (Mstatus & MstatusMxr) != 0),
            _ => (flags & 2) != 0 && (flags & 16) != 0,
        };
    }

    /// <summary>
    /// Raises the page-fault cause for the access kind (12 fetch, 13 load, 15 store), with the
    /// faulting virtual address as tval.
    /// </summary>
    void PageFault(int access, ulong va)
    {
        ulong cause = access switch { AccessLoad => 13UL, AccessFetch => 12UL, _ => 15UL };
        Exception(cause, va);
    }

    /// <summary>
    /// Same mapping for access faults: 1 fetch, 5 load, 7 store.
    /// </summary>
    void AccessFault(int access, ulong va)
    {
        ulong cause = access switch { AccessLoad => 5UL, AccessFetch => 1UL, _ => 7UL };
        Exception(cause, va);
    }

    /// <summary>
    /// Returns the physical address for va, or false after a trap has been raised. A TLB hit that
    /// passes the permission check costs no memory access; every other case, including a hit that
    /// fails the check, goes through Walk.
    /// </summary>
    bool Translate(ulong va, int access, out ulong pa)
    {
        int priv = EffectivePriv(access);
        // Bare mode, or M mode without MPRV: the physical address equals the virtual one.
        if (!PagingActive(priv)) { pa = va; return true; }
        ulong vpn = va >> 12;
        // Direct-mapped, so this is the only slot that can hold this VPN.
        ref TlbEntry entry = ref _tlb[vpn & 255];
        if (entry.Valid && entry.Vpn == vpn)
        {
            // Debug cross-check only: the cached result is still used even when the fresh walk
            // disagrees with it.
            if (TlbCheck)
            {
                bool ok = DebugWalk(va, out _, out ulong walked);
                if (!ok || (walked & ~0xFFFUL) != entry.PaPage)
                    TlbMismatch?.Invoke(va, entry.PaPage, ok ? walked & ~0xFFFUL : 0);
            }
            // Permissions are rechecked on every hit, because they depend on the access kind and
            // the effective privilege, and neither is part of the key.
            if (PermissionOk(entry.Flags, access, priv))
            {
                pa = entry.PaPage | (va & 0xFFF);
                return true;
            }
            // A failing hit is dropped instead of faulting here. Walk then either raises the
            // proper page fault from the current PTE or, for a store to a clean page, sets D and
            // refills the slot.
            entry.Valid = false;
        }
        return Walk(va, access, priv, out pa);
    }

    /// <summary>
    /// Walks the three Sv39 levels from the satp root, starting at level 2. Each PTE either points
    /// to the next table (R and X both clear) or is a leaf. A leaf's permissions are checked, A
    /// (and D on stores) written back to the PTE, and the result cached in the TLB slot for this
    /// VPN.
    /// </summary>
    bool Walk(ulong va, int access, int priv, out ulong pa)
    {
        // pa is cleared first so every failing return leaves it 0. A non-canonical address such as
        // 0x0000004000000000 has bit 38 set but bits 63..39 clear, so shifting left and then
        // arithmetically right by 25 changes it and the access page-faults.
        pa = 0;
        // Sv39: bits 63..39 must all equal bit 38.
        if ((long)(va << 25) >> 25 != (long)va) { PageFault(access, va); return false; }
        // Root table address is satp's 44-bit PPN times 4096.
        ulong table = (Satp & ((1UL << 44) - 1)) << 12;
        for (int level = 2; ; level--)
        {
            // Each level uses nine VA bits (level 2 bits 38..30, level 1 bits 29..21, level 0 bits
            // 20..12), and entries are 8 bytes wide.
            ulong pteAddr = table + ((va >> (12 + 9 * level)) & 0x1FF) * 8;
            // The PTE must lie in readable RAM. A table pointer into anything else gives an access
            // fault for the original access, not a page fault.
            if (!Bus.IsRam(pteAddr, 8) || !Bus.Read(pteAddr, 8, out ulong pte)) { AccessFault(access, va); return false; }
            // Invalid PTEs and the reserved combination of W without R page-fault.
            if ((pte & 1) == 0 || ((pte & 2) == 0 && (pte & 4) != 0)) { PageFault(access, va); return false; }
            // R and X both clear means a pointer to the next level; at level 0 there is no next
            // level, so such an entry faults.
            if ((pte & 0xA) == 0)
            {
                if (level == 0) { PageFault(access, va); return false; }
                // The next table's address comes from the PTE's PPN field (bits 53..10) times
                // 4096.
                table = ((pte >> 10) & ((1UL << 44) - 1)) << 12;
                continue;
            }
            // Repacks PTE bits R, W, X, U and D (bit positions 1, 2, 3, 4, 7) into the TlbEntry
            // flag layout (values 1, 2, 4, 8, 16); V, G and A are not kept.
            byte flags = (byte)(((pte & 2) != 0 ? 1 : 0) | ((pte & 4) != 0 ? 2 : 0) | ((pte & 8) != 0 ? 4 : 0)
                                | ((pte & 0x10) != 0 ? 8 : 0) | ((pte & 0x80) != 0 ? 16 : 0));
            // A store is checked as if D were already set, because the walk is about to set it; a
            // clean writable page therefore does not fault.
            if (!PermissionOk((byte)(flags | (access == AccessStore ? 16 : 0)), access, priv)) { PageFault(access, va); return false; }
            ulong ppn = (pte >> 10) & ((1UL << 44) - 1);
            // low masks the VPN bits a leaf at this level covers: 0 at level 0, 0x1FF (2 MiB) at
            // level 1, 0x3FFFF (1 GiB) at level 2. The leaf's PPN must be zero in those bits.
            ulong low = (1UL << (9 * level)) - 1;
            if ((ppn & low) != 0) { PageFault(access, va); return false; }  // misaligned superpage
            // Set A, and D on stores.
            ulong updated = pte | 0x40 | (access == AccessStore ? 0x80UL : 0);
            // The PTE is rewritten only when A or D actually changes, so repeated accesses to an
            // already accessed page do not write memory.
            if (updated != pte)
            {
                if (!Bus.Write(pteAddr, 8, updated)) { AccessFault(access, va); return false; }
                // Records the D just written, so later stores hit this TLB entry directly.
                flags |= (byte)(access == AccessStore ? 16 : 0);
            }
            // A superpage leaf keeps its PPN's upper bits and takes the rest from the VA. A
            // level-1 leaf with PPN 0x80200 and va 0x80345678 gives page 0x80345 and pa
            // 0x80345678.
            ulong page = (ppn & ~low) | ((va >> 12) & low);
            // The slot is overwritten unconditionally, evicting whatever VPN shared these low
            // eight bits.
            ref TlbEntry entry = ref _tlb[(va >> 12) & 255];
            entry.Vpn = va >> 12;
            entry.PaPage = page << 12;
            entry.Flags = flags;
            entry.Valid = true;
            entry.Perm = ComputePerm(flags);
            // Caching the RAM array here is what enables Load and Store's direct-array path on
            // later hits.
            entry.Chunk = Bus.RamPage(page << 12, out int chunkOffset);
            entry.ChunkOffset = chunkOffset;
            pa = (page << 12) | (va & 0xFFF);
            return true;
        }
    }

    /// <summary>
    /// Reads size bytes (1, 2, 4 or 8) at va, little-endian, and returns false after any trap. It
    /// tries four paths in order: untranslated access, a direct read from the TLB entry's RAM
    /// array, a byte-by-byte path for accesses that cross a page, and a single Translate plus
    /// Bus.Read.
    /// </summary>
    bool Load(ulong va, int size, out ulong value)
    {
        value = 0;
        // No translation here: M mode without MPRV, or satp in Bare mode.
        if ((Priv == Rv64Privilege.Machine && (Mstatus & MstatusMprv) == 0) || Satp >> 60 == 0)
        {
            if (Bus.Read(va, size, out value)) return true;
            AccessFault(AccessLoad, va);
            return false;
        }
        // The direct path is only for S and U mode. M mode with MPRV always goes through Translate
        // so that the MPP privilege is applied.
        if (Priv != Rv64Privilege.Machine)
        {
            // Straight from the RAM page cached in the TLB entry.
            ulong offset = va & 0xFFF;
            ref TlbEntry entry = ref _tlb[(va >> 12) & 255];
            // Requires a live entry for this exact page, a RAM array, TlbCheck off, an access that
            // stays inside the page, and the cached load permission for the current mode (Perm bit
            // 1 for Supervisor, bit 4 for User).
            if (entry.Valid && entry.Vpn == va >> 12 && entry.Chunk != null && !TlbCheck && offset + (ulong)size <= 4096
                && (entry.Perm & (Priv == Rv64Privilege.User ? 16 : 2)) != 0)
            {
                byte[] chunk = entry.Chunk;
                int index = entry.ChunkOffset + (int)offset;
                switch (size)
                {
                    case 1: value = chunk[index]; return true;
                    // Unsafe.ReadUnaligned reads in host byte order, which matches the guest's
                    // little-endian layout on a little-endian host.
                    case 2: value = (ulong)(chunk[index] | chunk[index + 1] << 8); return true;
                    case 4: value = Unsafe.ReadUnaligned<uint>(ref chunk[index]); return true;
                    default: value = Unsafe.ReadUnaligned<ulong>(ref chunk[index]); return true;
                }
            }
        }
        // An access that runs past the page end, such as 8 bytes at offset 0xFFC, may span two
        // pages with different translations. Each byte is therefore translated and read on its own
        // and shifted into place.
        if ((va & 0xFFF) + (ulong)size > 4096 && PagingActive(EffectivePriv(AccessLoad)))
        {
            // Crosses a page boundary: translate byte by byte.
            for (int i = 0; i < size; i++)
            {
                if (!Translate(va + (ulong)i, AccessLoad, out ulong bytePa) || !Bus.Read(bytePa, 1, out ulong part))
                {
                    // Translate has already trapped if it failed; only a bus read failure still
                    // needs an access fault here, and it is reported at the original va.
                    if (!_trapped) AccessFault(AccessLoad, va);
                    return false;
                }
                value |= part << (8 * i);
            }
            return true;
        }
        // Translate raises its own fault, so only a bus failure is reported below.
        if (!Translate(va, AccessLoad, out ulong pa)) return false;
        if (!Bus.Read(pa, size, out value))
        {
            AccessFault(AccessLoad, va);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Mirror of Load for writes, with the same four paths in the same order.
    /// </summary>
    bool Store(ulong va, int size, ulong value)
    {
        if ((Priv == Rv64Privilege.Machine && (Mstatus & MstatusMprv) == 0) || Satp >> 60 == 0)
        {
            if (Bus.Write(va, size, value)) return true;
            AccessFault(AccessStore, va);
            return false;
        }
        if (Priv != Rv64Privilege.Machine)
        {
            ulong offset = va & 0xFFF;
            ref TlbEntry entry = ref _tlb[(va >> 12) & 255];
            // Besides Load's conditions, the direct write is skipped while Bus.Watch is set, so
            // those writes go through Bus.Write. The permission tested is Perm bit 2 for
            // Supervisor and bit 5 for User.
            if (entry.Valid && entry.Vpn == va >> 12 && entry.Chunk != null && Bus.Watch == null && !TlbCheck
                && offset + (ulong)size <= 4096 && (entry.Perm & (Priv == Rv64Privilege.User ? 32 : 4)) != 0)
            {
                byte[] chunk = entry.Chunk;
                int index = entry.ChunkOffset + (int)offset;
                switch (size)
                {
                    case 1: chunk[index] = (byte)value; return true;
                    case 2:
                        chunk[index] = (byte)value;
                        chunk[index + 1] = (byte)(value >> 8);
                        return true;
                    case 4: Unsafe.WriteUnaligned(ref chunk[index], (uint)value); return true;
                    default: Unsafe.WriteUnaligned(ref chunk[index], value); return true;
                }
            }
        }
        // A page-crossing store is written one byte at a time; bytes before a byte that faults
        // have already been stored.
        if ((va & 0xFFF) + (ulong)size > 4096 && PagingActive(EffectivePriv(AccessStore)))
        {
            for (int i = 0; i < size; i++)
            {
                if (!Translate(va + (ulong)i, AccessStore, out ulong bytePa) || !Bus.Write(bytePa, 1, (value >> (8 * i)) & 0xFF))
                {
                    if (!_trapped) AccessFault(AccessStore, va);
                    return false;
                }
            }
            return true;
        }
        if (!Translate(va, AccessStore, out ulong pa)) return false;
        if (!Bus.Write(pa, size, value))
        {
            AccessFault(AccessStore, va);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the 16-bit parcel at va for instruction fetch. The first fetch on a page translates it
    /// and caches the RAM array, so later parcels on the same page and privilege need no
    /// translation. Instruction memory must be RAM; otherwise an instruction access fault is
    /// raised.
    /// </summary>
    bool FetchHalf(ulong va, out uint half)
    {
        ulong vaPage = va >> 12;
        // The cache is keyed by privilege as well as page, because the same VA may translate
        // differently, or not at all, after a privilege change.
        if (!_fetchValid || _fetchVaPage != vaPage || _fetchPriv != Priv)
        {
            if (!Translate(va, AccessFetch, out ulong pa)) { half = 0; return false; }
            // Bus.RamPage returns the array holding the page and the page's offset within it; pa
            // is masked to the page start first.
            byte[] chunk = Bus.RamPage(pa & ~0xFFFUL, out int offset);
            if (chunk == null)
            {
                AccessFault(AccessFetch, va);
                half = 0;
                return false;
            }
            _fetchChunk = chunk;
            _fetchOffset = offset;
            _fetchVaPage = vaPage;
            _fetchPriv = Priv;
            _fetchValid = true;
        }
        // Debug comparison of the cached page against a fresh walk. A mismatch is reported with
        // bit 0 of va set and 0 as the cached address.
        if (TlbCheck && PagingActive(Priv) && DebugWalk(va, out _, out ulong walked))
        {
            if (Bus.RamPage(walked & ~0xFFFUL, out int walkedOffset) != _fetchChunk || walkedOffset != _fetchOffset)
                TlbMismatch?.Invoke(va | 1, 0, walked & ~0xFFFUL);
        }
        // With Pc 2-byte aligned, index + 1 stays inside the page: offset 4094 reads bytes 4094
        // and 4095.
        int index = _fetchOffset + (int)(va & 0xFFF);
        half = _fetchChunk[index] | (uint)_fetchChunk[index + 1] << 8;
        return true;
    }

    /// <summary>fflags (bits 0..4) and frm (bits 5..7) share this one register.</summary>
    public uint Fcsr;

    /// <summary>fflags / frm / fcsr bits.</summary>
    const uint FlagNX = 1 << 0, FlagUF = 1 << 1, FlagOF = 1 << 2, FlagDZ = 1 << 3, FlagNV = 1 << 4;

    /// <summary>32-bit NaN carried in a 64-bit register must replace an improperly boxed source.</summary>
    const uint CanonicalNanS = 0x7FC00000;

    /// <summary>Canonical NaN for double-precision floating-point results.</summary>
    const ulong CanonicalNanD = 0x7FF8000000000000;

    /// <summary>The smallest normal magnitudes; a rounded result below them underflows.</summary>
    static readonly double MinNormalD = 2.2250738585072014E-308;
    /// <summary>
    /// Single-precision threshold, used by ArithmeticFlagsS and by FmaFlags when dbl is false.
    /// </summary>
    static readonly float MinNormalS = 1.17549435E-38f;

    /// <summary>
    /// Flag only ORs bits in. They stay set until software writes fflags or fcsr, or Reset clears
    /// Fcsr.
    /// </summary>
    void Flag(uint f) => Fcsr |= f;

    /// <summary>The dynamic rounding mode, for instructions that encode 111; the rest carry their own.</summary>
    int RoundingMode(int funct3) => funct3 == 0b111 ? (int)(Fcsr >> 5) & 7 : funct3;

    /// <summary>Rounds to an integral value in the given mode, ties resolved per mode.</summary>
    static double RoundToInteger(double x, int rm) => rm switch
    {
        0 => Math.Round(x, MidpointRounding.ToEven),
        1 => Math.Truncate(x),
        2 => Math.Floor(x),
        3 => Math.Ceiling(x),
        4 => Math.Round(x, MidpointRounding.AwayFromZero),
        _ => double.NaN,  // caller has already rejected this
    };

    /// <summary>
    /// Executes one F or D instruction. It returns false for an encoding it does not implement,
    /// which Step turns into an illegal-instruction trap. It returns true once the instruction is
    /// done, or after a load or store has already trapped. Each path that writes an F register
    /// marks mstatus.FS dirty.
    /// </summary>
    bool ExecuteFp(uint inst, int opcode, int rd, int rs1, int rs2, ulong a, int funct3)
    {
        if (!FpEnabled) return false;  // mstatus.FS = Off makes every F/D instruction illegal

        switch (opcode)
        {
            case Rv64Isa.OpLoadFp:
                {
                    // I-type immediate: the arithmetic shift of the signed word sign-extends bits
                    // 31..20.
                    ulong address = a + (ulong)((int)inst >> 20);
                    if (funct3 == 2)
                    {
                        // A faulting load returns true with the trap already taken and rd
                        // unchanged.
                        if (!Load(address, 4, out ulong word)) return true;
                        // FLW NaN-boxes the raw 32 bits without canonicalizing them, so any bit
                        // pattern loads unchanged.
                        WriteSRaw(rd, (uint)word);
                    }
                    else if (funct3 == 3)
                    {
                        if (!Load(address, 8, out ulong value)) return true;
                        F[rd] = value;
                    }
                    else return false;
                    MarkFpDirty();
                    return true;
                }
            case Rv64Isa.OpStoreFp:
                {
                    // S-type immediate: bits 31..25 form imm[11:5] and bits 11..7 form imm[4:0].
                    // Shifting the 12-bit value to the top of an int and back sign-extends it, so
                    // a field of 0xFF8 gives -8.
                    ulong address = a + (ulong)(((int)((inst >> 25) << 5 | ((inst >> 7) & 31)) << 20) >> 20);
                    if (funct3 == 2)
                    {
                        // Only the low 32 bits are stored; the high word of a NaN-boxed register is ignored.
                        Store(address, 4, F[rs2] & 0xFFFFFFFFUL);
                    }
                    else if (funct3 == 3) Store(address, 8, F[rs2]);
                    else return false;
                    return true;
                }
            case Rv64Isa.OpMadd:
            case Rv64Isa.OpMsub:
            case Rv64Isa.OpNmsub:
            case Rv64Isa.OpNmadd:
                {
                    // fmt (bits 26..25) is 0 for single and 1 for double; other formats are
                    // rejected below.
                    int fmt = (int)(inst >> 25) & 3;
                    // rs3 is bits 31..27; inst is unsigned, so the shift leaves exactly five bits.
                    int rs3 = (int)(inst >> 27);
                    // The four opcodes are one fused operation with two sign switches: MADD x*y+z,
                    // MSUB x*y-z, NMSUB -(x*y)+z, NMADD -(x*y)-z.
                    bool negateProduct = opcode == Rv64Isa.OpNmsub || opcode == Rv64Isa.OpNmadd;
                    bool subtractC = opcode == Rv64Isa.OpMsub || opcode == Rv64Isa.OpNmadd;
                    if (fmt == 0)
                    {
                        float x = ReadS(rs1), y = ReadS(rs2), z = ReadS(rs3);
                        // inf * 0 is invalid whatever the addend is.
                        if (IsSignalingNaN(x) || IsSignalingNaN(y) || IsSignalingNaN(z)
                            || (float.IsInfinity(x) && y == 0f) || (float.IsInfinity(y) && x == 0f))
                            Flag(FlagNV);
                        // MathF.FusedMultiplyAdd rounds once, to single precision, as the
                        // instruction does.
                        float r = MathF.FusedMultiplyAdd(negateProduct ? -x : x, y, subtractC ? -z : z);
                        // The operands are widened exactly to double, so FmaFlags compares the
                        // exact sum with the rounded single result; false selects the
                        // single-precision underflow threshold.
                        FmaFlags(negateProduct ? -(double)x : x, y, subtractC ? -(double)z : z, r, false);
                        WriteS(rd, r);
                    }
                    else if (fmt == 1)
                    {
                        double x = ReadD(rs1), y = ReadD(rs2), z = ReadD(rs3);
                        if (IsSignalingNaN(x) || IsSignalingNaN(y) || IsSignalingNaN(z)
                            || (double.IsInfinity(x) && y == 0d) || (double.IsInfinity(y) && x == 0d))
                            Flag(FlagNV);
                        double r = Math.FusedMultiplyAdd(negateProduct ? -x : x, y, subtractC ? -z : z);
                        FmaFlags(negateProduct ? -x : x, y, subtractC ? -z : z, r, true);
                        WriteD(rd, r);
                    }
                    else return false;
                    MarkFpDirty();
                    return true;
                }
            case Rv64Isa.OpFp:
                {
                    uint funct7 = inst >> 25;
                    int funct5 = (int)funct7 >> 2;
                    int fmt = (int)funct7 & 3;
                    if (fmt > 1) return false;  // H and Q are not implemented
                    bool dbl = fmt == 1;

                    switch (funct5)
                    {
                        case Rv64Isa.FpAdd:
                        case Rv64Isa.FpSub:
                        case Rv64Isa.FpMul:
                        case Rv64Isa.FpDiv:
                            if (!dbl)
                            {
                                float x = ReadS(rs1), y = ReadS(rs2);
                                // A signaling NaN input raises NV even though the result is simply
                                // NaN; WriteS later replaces any NaN result with the canonical
                                // one.
                                if (IsSignalingNaN(x) || IsSignalingNaN(y)) Flag(FlagNV);
                                float r = funct5 switch
                                {
                                    Rv64Isa.FpAdd => x + y,
                                    Rv64Isa.FpSub => x - y,
                                    Rv64Isa.FpMul => x * y,
                                    _ => x / y,
                                };
                                // NV is for invalid operations only: an overflow to
                                // infinity from finite operands sets OF and NX, and
                                // NV stays clear.
                                if (float.IsNaN(r) && !float.IsNaN(x) && !float.IsNaN(y)) Flag(FlagNV);
                                else if (float.IsInfinity(r) && !float.IsInfinity(x) && !float.IsInfinity(y)
                                         && !(funct5 == Rv64Isa.FpDiv && y == 0)) Flag(FlagOF | FlagNX);
                                else if (float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(r))
                                    ArithmeticFlagsS(funct5, x, y, r);
                                // DZ is raised only for a finite nonzero dividend over zero. 0/0
                                // is flagged NV above, and inf/0 raises no flag.
                                if (funct5 == Rv64Isa.FpDiv && y == 0f && !float.IsNaN(x) && x != 0f && !float.IsInfinity(x)) Flag(FlagDZ);
                                WriteS(rd, r);
                            }
                            else
                            {
                                double x = ReadD(rs1), y = ReadD(rs2);
                                if (IsSignalingNaN(x) || IsSignalingNaN(y)) Flag(FlagNV);
                                double r = funct5 switch
                                {
                                    Rv64Isa.FpAdd => x + y,
                                    Rv64Isa.FpSub => x - y,
                                    Rv64Isa.FpMul => x * y,
                                    _ => x / y,
                                };
                                if (double.IsNaN(r) && !double.IsNaN(x) && !double.IsNaN(y)) Flag(FlagNV);
                                else if (double.IsInfinity(r) && !double.IsInfinity(x) && !double.IsInfinity(y)
                                         && !(funct5 == Rv64Isa.FpDiv && y == 0)) Flag(FlagOF | FlagNX);
                                else if (double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(r))
                                    ArithmeticFlagsD(funct5, x, y, r);
                                if (funct5 == Rv64Isa.FpDiv && y == 0d && !double.IsNaN(x) && x != 0d && !double.IsInfinity(x)) Flag(FlagDZ);
                                WriteD(rd, r);
                            }
                            MarkFpDirty();
                            return true;

                        case Rv64Isa.FpSqrt:
                            if (rs2 != 0) return false;
                            if (!dbl)
                            {
                                // For single sqrt, r*r of a binary32 r is exact in binary64, so
                                // the FMA residual x - r*r is nonzero exactly when r was rounded.
                                // A negative input raises NV, but -0.0 does not, since -0.0 < 0 is
                                // false.
                                float x = ReadS(rs1), r = MathF.Sqrt(x);
                                if (x < 0f || IsSignalingNaN(x)) Flag(FlagNV);
                                else if (float.IsFinite(x) && Math.FusedMultiplyAdd(-(double)r, r, x) != 0d) Flag(FlagNX);
                                WriteS(rd, r);
                            }
                            else
                            {
                                double x = ReadD(rs1), r = Math.Sqrt(x);
                                // For double sqrt, the FMA residual of a tiny value could fall
                                // below the subnormal range and round to zero, so NearSubnormal
                                // switches to the exact BigInteger product check.
                                if (x < 0 || IsSignalingNaN(x)) Flag(FlagNV);
                                else if (double.IsFinite(x) &&
                                         (NearSubnormal(x, r, r) ? !ExactProduct(r, r, x) : Math.FusedMultiplyAdd(-r, r, x) != 0)) Flag(FlagNX);
                                WriteD(rd, r);
                            }
                            MarkFpDirty();
                            return true;

                        case Rv64Isa.FpSgnj:
                            // Only the three sign-injection variants exist: the F3FsgnjInvert arm
                            // negates rs2's sign, F3Fsgnj copies it, and the default XORs both
                            // signs.
                            if (funct3 > 2) return false;
                            if (!dbl)
                            {
                                // Works on raw bits so NaN payloads pass through. An operand that
                                // is not NaN-boxed is replaced by the canonical NaN, as ReadS
                                // would do.
                                uint x = (uint)F[rs1], sign = (uint)F[rs2];
                                if ((F[rs1] >> 32) != 0xFFFFFFFF) x = CanonicalNanS;  // unboxing failure
                                if ((F[rs2] >> 32) != 0xFFFFFFFF) sign = CanonicalNanS;
                                uint r = funct3 switch
                                {
                                    Rv64Isa.F3FsgnjInvert => ~sign & 0x80000000,
                                    Rv64Isa.F3Fsgnj => sign & 0x80000000,
                                    _ => (x ^ sign) & 0x80000000,
                                };
                                // Magnitude comes from rs1 and the sign bit from the rule above,
                                // boxed without canonicalization. For example, FSGNJN with rs1 =
                                // rs2 = 1.0 yields -1.0.
                                WriteSRaw(rd, (x & 0x7FFFFFFF) | r);
                            }
                            else
                            {
                                // The double form needs no unboxing and likewise keeps NaN
                                // payloads.
                                ulong x = F[rs1], sign = F[rs2];
                                ulong r = funct3 switch
                                {
                                    Rv64Isa.F3FsgnjInvert => ~sign & 0x8000000000000000,
                                    Rv64Isa.F3Fsgnj => sign & 0x8000000000000000,
                                    _ => (x ^ sign) & 0x8000000000000000,
                                };
                                F[rd] = (x & 0x7FFFFFFFFFFFFFFF) | r;
                            }
                            MarkFpDirty();
                            return true;

                        case Rv64Isa.FpMinMax:
                            // funct3 0 is FMIN and 1 is FMAX. Both return the non-NaN operand when
                            // exactly one input is NaN, and the canonical NaN when both are.
                            if (funct3 > 1) return false;
                            if (!dbl)
                            {
                                float x = ReadS(rs1), y = ReadS(rs2);
                                if (IsSignalingNaN(x) || IsSignalingNaN(y)) Flag(FlagNV);
                                float r = float.IsNaN(x) && float.IsNaN(y) ? float.NaN
                                    : float.IsNaN(x) ? y : float.IsNaN(y) ? x
                                    : FloatMinMax(x, y, funct3 == Rv64Isa.F3Max);
                                WriteS(rd, r);
                            }
                            else
                            {
                                double x = ReadD(rs1), y = ReadD(rs2);
                                if (IsSignalingNaN(x) || IsSignalingNaN(y)) Flag(FlagNV);
                                double r = double.IsNaN(x) && double.IsNaN(y) ? double.NaN
                                    : double.IsNaN(x) ? y : double.IsNaN(y) ? x
                                    : DoubleMinMax(x, y, funct3 == Rv64Isa.F3Max);
                                WriteD(rd, r);
                            }
                            MarkFpDirty();
                            return true;

                        case Rv64Isa.FpCvtFp:
                            // FCVT.S.D is fmt 0 with rs2 = 1, and FCVT.D.S is fmt 1 with rs2 = 0;
                            // any other pairing is illegal.
                            if (!dbl && rs2 == 1)
                            {
                                double d = ReadD(rs1);
                                if (IsSignalingNaN(d)) Flag(FlagNV);
                                float r = (float)d;
                                // A finite double too large for single becomes infinity and raises
                                // OF and NX. Otherwise NX is set whenever widening the result back
                                // does not reproduce d.
                                if (float.IsInfinity(r) && !double.IsInfinity(d) && !double.IsNaN(d)) Flag(FlagOF | FlagNX);
                                else if (!double.IsNaN(d) && (double)r != d) Flag(FlagNX);
                                WriteS(rd, r);
                            }
                            else if (dbl && rs2 == 0)
                            {
                                float x = ReadS(rs1);
                                if (IsSignalingNaN(x)) Flag(FlagNV);
                                // Widening is exact, so only a signaling NaN raises a flag; WriteD
                                // canonicalizes any NaN.
                                WriteD(rd, x);
                            }
                            else return false;
                            MarkFpDirty();
                            return true;

                        case Rv64Isa.FpCompare:
                            {
                                bool result;
                                if (!dbl)
                                {
                                    float x = ReadS(rs1), y = ReadS(rs2);
                                    // FLT and FLE raise NV for any NaN operand. All three
                                    // comparisons write 0 when a NaN is involved, because C#
                                    // comparisons with NaN are false.
                                    if (funct3 == Rv64Isa.F3Feq)
                                    {
                                        // FEQ is the quiet comparison: only sNaN is invalid.
                                        if (IsSignalingNaN(x) || IsSignalingNaN(y)) Flag(FlagNV);
                                        result = x == y;
                                    }
                                    else if (funct3 == Rv64Isa.F3Flt) { if (float.IsNaN(x) || float.IsNaN(y)) Flag(FlagNV); result = x < y; }
                                    else if (funct3 == Rv64Isa.F3Fle) { if (float.IsNaN(x) || float.IsNaN(y)) Flag(FlagNV); result = x <= y; }
                                    else return false;
                                }
                                else
                                {
                                    double x = ReadD(rs1), y = ReadD(rs2);
                                    if (funct3 == Rv64Isa.F3Feq)
                                    {
                                        if (IsSignalingNaN(x) || IsSignalingNaN(y)) Flag(FlagNV);
                                        result = x == y;
                                    }
                                    else if (funct3 == Rv64Isa.F3Flt) { if (double.IsNaN(x) || double.IsNaN(y)) Flag(FlagNV); result = x < y; }
                                    else if (funct3 == Rv64Isa.F3Fle) { if (double.IsNaN(x) || double.IsNaN(y)) Flag(FlagNV); result = x <= y; }
                                    else return false;
                                }
                                // The 0/1 result goes to the integer file; a write to x0 is undone
                                // when Step clears X[0].
                                X[rd] = result ? 1UL : 0;
                                return true;
                            }

                        case Rv64Isa.FpCvtToInt:
                            {
                                // rs2 selects the destination type: 0 W (s/d -> i32), 1 WU,
                                // 2 L (signed 64, RV64 only), 3 LU.
                                if (rs2 > 3) return false;
                                // A single input is widened exactly to double, so one path handles
                                // both formats.
                                double x = dbl ? ReadD(rs1) : ReadS(rs1);
                                bool nan = double.IsNaN(x);
                                if (nan && (dbl ? IsSignalingNaN(ReadD(rs1)) : IsSignalingNaN(ReadS(rs1)))) Flag(FlagNV);
                                // funct3 is the static rounding mode, or 111 to use frm. Values 5
                                // and 6, or a dynamic frm above 4, are illegal.
                                int rm = RoundingMode(funct3);
                                if (rm > 4) return false;
                                // Rounds first and then range-checks the rounded value.
                                // 2147483647.4 under RNE rounds to 2147483647 and fits in W
                                // without NV, but with NX.
                                double t = nan ? double.NaN : RoundToInteger(x, rm);
                                // rs2 bit 1 selects a 64-bit result and bit 0 an unsigned one.
                                bool wide = rs2 >= 2;
                                bool unsignedDest = (rs2 & 1) != 0;
                                ulong result;

                                // NaN and +infinity saturate to the largest value of the
                                // destination type. 32-bit results are sign-extended, so WU's
                                // all-ones 32-bit maximum becomes all ones in 64 bits.
                                if (nan || (double.IsInfinity(t) && t > 0))
                                {
                                    result = unsignedDest
                                        ? (wide ? ulong.MaxValue : SignExtend32(uint.MaxValue))
                                        : (ulong)(wide ? long.MaxValue : int.MaxValue);
                                    Flag(FlagNV);
                                }
                                else if (double.IsInfinity(t))
                                {
                                    // -infinity gives the minimum: 0 for unsigned,
                                    // 0x8000000000000000 for L, and 0xFFFFFFFF80000000 for W.
                                    result = unsignedDest ? 0 : (wide ? 0x8000000000000000UL : SignExtend32(0x80000000));
                                    Flag(FlagNV);
                                }
                                else if (unsignedDest)
                                {
                                    // The unsigned range is [0, 2^32) or [0, 2^64); both limits
                                    // are exact powers of two in double.
                                    double limit = wide ? ulong.MaxValue + 1.0 : (double)uint.MaxValue + 1;
                                    // A negative rounded value is invalid, but one that rounds to
                                    // -0.0 is not: -0.4 with RTZ gives 0 with only NX set.
                                    if (t < 0) { result = 0; Flag(FlagNV); }
                                    else if (t >= limit) { result = wide ? ulong.MaxValue : SignExtend32(uint.MaxValue); Flag(FlagNV); }
                                    else
                                    {
                                        // WU results are sign-extended like every 32-bit result,
                                        // so 3e9 becomes 0xFFFFFFFFB2D05E00.
                                        result = wide ? (ulong)t : SignExtend32((uint)t);
                                        if (t != x) Flag(FlagNX);
                                    }
                                }
                                else
                                {
                                    // The signed range is [-2^31, 2^31) or [-2^63, 2^63). Both
                                    // bounds are exact doubles, so 2^63, the first double above
                                    // long.MaxValue, saturates.
                                    double lo = wide ? long.MinValue : int.MinValue;
                                    double hi = wide ? (double)long.MaxValue + 1 : (double)int.MaxValue + 1;
                                    if (t < lo) { result = wide ? 0x8000000000000000UL : SignExtend32(0x80000000); Flag(FlagNV); }
                                    else if (t >= hi) { result = (ulong)(wide ? long.MaxValue : int.MaxValue); Flag(FlagNV); }
                                    else
                                    {
                                        // The (int) cast sign-extends a W result into the 64-bit
                                        // register.
                                        result = wide ? (ulong)(long)t : (ulong)(int)t;
                                        if (t != x) Flag(FlagNX);
                                    }
                                }
                                X[rd] = result;
                                return true;
                            }

                        case Rv64Isa.FpCvtFromInt:
                            {
                                // rs2 selects the integer source type as in FpCvtToInt: 0 W, 1 WU,
                                // 2 L, 3 LU.
                                if (rs2 > 3) return false;
                                ulong input = X[rs1];
                                double exact;
                                float nearest = 0f;
                                // Each case converts the integer straight to double and,
                                // separately, straight to float, so the single result is rounded
                                // only once instead of passing through double first.
                                switch (rs2)
                                {
                                    case 0: exact = (int)input; nearest = (int)input; break;
                                    case 1: exact = (uint)input; nearest = (uint)input; break;
                                    case 2: exact = (long)input; nearest = (long)input; break;
                                    default: exact = input; nearest = input; break;
                                }
                                if (dbl)
                                {
                                    WriteD(rd, exact);
                                    // 32-bit sources are always exact in double. For L, a value
                                    // that rounds up to 2^63 cannot be cast back and counts as
                                    // inexact. Otherwise it is inexact when the cast back differs,
                                    // e.g. 2^53 + 1 becomes 2^53.
                                    if (rs2 >= 2 && (rs2 == 2
                                            ? exact >= 9223372036854775808.0 || (long)exact != (long)input
                                            : (ulong)exact != input && !(exact >= 18446744073709551616.0))) Flag(FlagNX);
                                }
                                else
                                {
                                    WriteS(rd, nearest);
                                    // Inexact iff converting back does not reproduce the integer.
                                    double back = nearest;
                                    // Widening the float back is exact, and the source is
                                    // converted to double for the comparison. For example,
                                    // 16777217 becomes 16777216f and raises NX.
                                    double source = rs2 switch { 0 => (int)input, 1 => (uint)input, 2 => (long)input, _ => input };
                                    if (back != source) Flag(FlagNX);
                                }
                                MarkFpDirty();
                                return true;
                            }

                        case Rv64Isa.FpMvToInt:
                            if (rs2 != 0) return false;
                            // FMV.X.W takes the low 32 bits of the register as they are, with no
                            // NaN-box check, and sign-extends them to 64 bits; FMV.X.D copies all
                            // 64 bits.
                            if (funct3 == 0) { X[rd] = dbl ? F[rs1] : SignExtend32((uint)F[rs1]); return true; }
                            // FCLASS (funct3 1) returns the one-hot class mask. A single that is
                            // not NaN-boxed classifies as a quiet NaN, because ReadS substitutes
                            // the canonical NaN.
                            if (funct3 == 1) { X[rd] = dbl ? ClassifyD(ReadD(rs1)) : ClassifyS(ReadS(rs1)); return true; }
                            return false;

                        case Rv64Isa.FpMvFromInt:
                            if (rs2 != 0 || funct3 != 0) return false;
                            // FMV.D.X and FMV.W.X move raw bits; the single form NaN-boxes the low
                            // 32 bits of the integer.
                            if (dbl) F[rd] = X[rs1];
                            else WriteSRaw(rd, (uint)X[rs1]);
                            MarkFpDirty();
                            return true;
                    }
                    return false;
                }
        }
        return false;
    }

    /// <summary>
    /// NX (and UF) for the four arithmetic operations, computed with an error-free transform.
    /// Near the subnormal range the check falls back to exact rational arithmetic.
    /// </summary>
    void ArithmeticFlagsD(int funct5, double x, double y, double r)
    {
        bool inexact;
        switch (funct5)
        {
            case Rv64Isa.FpAdd:
                {
                    // TwoSum: u = r - x recovers the part of r contributed by y, and (x - (r - u))
                    // + (y - u) is the exact rounding error of x + y. For 1 + 2^-60, r is 1, u is
                    // 0 and the error is 2^-60, so NX is set.
                    double u = r - x;
                    inexact = x - (r - u) + (y - u) != 0d;
                    break;
                }
            case Rv64Isa.FpSub:
                {
                    // Subtraction runs the same transform with y negated.
                    double yn = -y, u = r - x;
                    inexact = x - (r - u) + (yn - u) != 0d;
                    break;
                }
            case Rv64Isa.FpMul:
                // The FMA residual x*y - r is exact unless it falls below the subnormal range;
                // there the BigInteger check takes over.
                inexact = NearSubnormal(x, y, r) ? !ExactProduct(x, y, r) : Math.FusedMultiplyAdd(x, y, -r) != 0d;
                break;
            default:  // FpDiv
                // y == 0 is divide-by-zero (a flag of its own); the multiplication below
                // would wrongly call it inexact.
                inexact = y != 0d && (NearSubnormal(x, y, r) ? !ExactProduct(r, y, x) : Math.FusedMultiplyAdd(-r, y, x) != 0d);
                break;
        }
        // UF is raised only together with NX, for a rounded result whose magnitude is below the
        // smallest normal (zero included); an exact subnormal result sets neither flag.
        if (inexact)
        {
            Flag(FlagNX);
            if (Math.Abs(r) < MinNormalD) Flag(FlagUF);
        }
    }

    void ArithmeticFlagsS(int funct5, float x, float y, float r)
    {
        // Single-precision operands and result are widened exactly, and all checks run in double.
        double dx = x, dy = y, dr = r;
        bool inexact;
        switch (funct5)
        {
            case Rv64Isa.FpAdd:
                {
                    // The double sum of two singles can itself round when their exponents are far
                    // apart. The sum is exact only if TwoSum finds no error and the double sum
                    // also equals the single result r.
                    double u = dx + dy;
                    double up = u - dx;
                    inexact = dx - (u - up) + (dy - up) != 0d || u != dr;
                    break;
                }
            case Rv64Isa.FpSub:
                {
                    double u = dx - dy;
                    double up = u - dx;
                    inexact = dx - (u - up) + (-dy - up) != 0d || u != dr;
                    break;
                }
            case Rv64Isa.FpMul:
                // Exact: two binary32 significands multiply within a binary64 one,
                // so the product of the casts is the true product.
                inexact = dx * dy != dr;
                break;
            // dr * dy of two singles is exact in double, so the FMA residual dx - dr*dy is zero
            // only for an exact quotient.
            default:
                // y == 0 is divide-by-zero, not inexact.
                inexact = dy != 0d && Math.FusedMultiplyAdd(-dr, dy, dx) != 0d;
                break;
        }
        if (inexact)
        {
            Flag(FlagNX);
            if (Math.Abs(r) < MinNormalS) Flag(FlagUF);
        }
    }

    // Operands or results this small take the exact (slow) path.
    static bool NearSubnormal(double a, double b, double r) =>
        a != 0d && Math.Abs(a) < 1e-270 || b != 0d && Math.Abs(b) < 1e-270 || Math.Abs(r) < 1e-270;

    /// <summary>a * b == c as exact rational arithmetic, with all operands finite.</summary>
    static bool ExactProduct(double a, double b, double c)
    {
        (BigInteger ma, int ea) = Decompose(a);
        (BigInteger mb, int eb) = Decompose(b);
        (BigInteger mc, int ec) = Decompose(c);
        // Align to the finest exponent so sign and mantissa compare directly.
        int e = ea + eb, f = Math.Min(e, ec);
        // Multiplying the mantissas adds the exponents into e. Shifting each side up to the common
        // exponent f turns both into exact integers, and the signs travel in the mantissas.
        return (ma * mb << e - f) == (mc << ec - f);
    }

    /// <summary>
    /// Splits a finite double into an integer mantissa and a power-of-two exponent with v = m × 2^e
    /// exactly; 1.0 gives (2^52, -52) and 0.0 gives (0, -1074).
    /// </summary>
    static (BigInteger mantissa, int exponent) Decompose(double v)
    {
        long bits = BitConverter.DoubleToInt64Bits(v);
        bool negative = bits < 0;
        int raw = (int)((bits >> 52) & 0x7FF);
        long frac = bits & 0xFFFFFFFFFFFFF;
        // Subnormals have no hidden bit and share the smallest normal's exponent, which is -1074
        // after scaling by 2^52.
        long m = raw == 0 ? frac : frac | (1L << 52);
        int e = raw == 0 ? -1074 : raw - 1075;
        return (negative ? -m : m, e);
    }

    /// <summary>
    /// Flags for a fused multiply-add: OF and NX on overflow to infinity, otherwise NX (and UF
    /// for a tiny result) when the exact a * b + c differs from the rounded result.
    /// </summary>
    void FmaFlags(double a, double b, double c, double r, bool dbl)
    {
        // Non-finite inputs give a NaN or an exact infinity, so there is no rounding to report.
        if (!double.IsFinite(a) || !double.IsFinite(b) || !double.IsFinite(c)) return;
        if (double.IsNaN(r) || double.IsInfinity(r))
        {
            // An infinite result from finite operands means overflow.
            if (double.IsInfinity(r)) Flag(FlagOF | FlagNX);
            return;
        }
        (BigInteger ma, int ea) = Decompose(a);
        (BigInteger mb, int eb) = Decompose(b);
        (BigInteger mc, int ec) = Decompose(c);
        (BigInteger mr, int er) = Decompose(r);
        // f is the smallest exponent among the product, c and r, so every term becomes an exact
        // integer multiple of 2^f. With a = b = 1 and c = 2^-60, the exact sum 1 + 2^-60 differs
        // from r = 1, so NX is set.
        int p = ea + eb, f = Math.Min(Math.Min(p, ec), er);
        if ((ma * mb << p - f) + (mc << ec - f) != mr << er - f)
        {
            Flag(FlagNX);
            if (Math.Abs(r) < (dbl ? MinNormalD : MinNormalS)) Flag(FlagUF);
        }
    }

    /// <summary>
    /// fmin/fmax on non-NaN operands; -0.0 is smaller than +0.0.
    /// </summary>
    static float FloatMinMax(float x, float y, bool max)
    {
        // Zeros of either sign compare equal under ==, so their signs decide: max(-0, +0) returns
        // +0 and min(+0, -0) returns -0.
        if (x == 0f && y == 0f)
        {
            bool xNegative = float.IsNegative(x);
            return max ? (xNegative ? y : x) : (xNegative ? x : y);
        }
        // Otherwise ordinary ordering applies; the caller has already handled NaNs.
        return max ? (x > y ? x : y) : (x < y ? x : y);
    }

    /// <summary>
    /// Double counterpart of FloatMinMax, with the same signed-zero rule.
    /// </summary>
    static double DoubleMinMax(double x, double y, bool max)
    {
        if (x == 0d && y == 0d)
        {
            bool xNegative = double.IsNegative(x);
            return max ? (xNegative ? y : x) : (xNegative ? x : y);
        }
        return max ? (x > y ? x : y) : (x < y ? x : y);
    }

    /// <summary>
    /// Reinterprets the raw 64 bits, so a NaN-boxed single reads as a NaN double.
    /// </summary>
    double ReadD(int r) => BitConverter.Int64BitsToDouble((long)F[r]);
    /// <summary>A single that is not NaN-boxed reads as the canonical NaN, as the F extension requires.</summary>
    float ReadS(int r) => BitConverter.Int32BitsToSingle((int)((F[r] >> 32) == 0xFFFFFFFF ? (uint)F[r] : CanonicalNanS));
    /// <summary>
    /// Boxes a single result by setting the upper 32 bits to ones, and stores every NaN result as
    /// the canonical quiet NaN.
    /// </summary>
    void WriteS(int r, float v)
    {
        uint bits = float.IsNaN(v) ? CanonicalNanS : (uint)BitConverter.SingleToInt32Bits(v);
        F[r] = 0xFFFFFFFF00000000UL | bits;
    }
    /// <summary>
    /// Boxes the exact bits with no canonicalization; used by loads, moves and sign injection.
    /// </summary>
    void WriteSRaw(int r, uint bits) => F[r] = 0xFFFFFFFF00000000UL | bits;
    /// <summary>
    /// Double writes also canonicalize NaN results.
    /// </summary>
    void WriteD(int r, double v) => F[r] = double.IsNaN(v) ? CanonicalNanD : (ulong)BitConverter.DoubleToInt64Bits(v);

    /// <summary>
    /// A NaN is signaling when the top fraction bit (the quiet bit) is clear; IsNaN excludes
    /// infinities.
    /// </summary>
    static bool IsSignalingNaN(float v) => float.IsNaN(v) && (BitConverter.SingleToInt32Bits(v) & 0x00400000) == 0;
    static bool IsSignalingNaN(double v) => double.IsNaN(v) && (BitConverter.DoubleToInt64Bits(v) & 0x0008000000000000L) == 0;

    /// <summary>
    /// Returns FCLASS's one-hot mask: bit 0 -inf, 1 negative normal, 2 negative subnormal, 3 -0, 4
    /// +0, 5 positive subnormal, 6 positive normal, 7 +inf, 8 signaling NaN, 9 quiet NaN.
    /// </summary>
    static ulong ClassifyS(float v)
    {
        int bits = BitConverter.SingleToInt32Bits(v);
        bool neg = bits < 0;
        uint exp = (uint)((bits >>> 23) & 0xFF), frac = (uint)(bits & 0x7FFFFF);
        // Exponent all ones means a NaN if the fraction is nonzero (told apart by the quiet bit),
        // otherwise an infinity.
        if (exp == 0xFF) return frac != 0 ? ((frac & 0x400000) == 0 ? 1UL << 8 : 1UL << 9) : (neg ? 1UL : 1UL << 7);
        // Exponent zero means a subnormal if the fraction is nonzero, otherwise a signed zero.
        if (exp == 0) return frac != 0 ? (neg ? 1UL << 2 : 1UL << 5) : (neg ? 1UL << 3 : 1UL << 4);
        return neg ? 1UL << 1 : 1UL << 6;
    }

    /// <summary>
    /// Same classification over the double's 11-bit exponent and 52-bit fraction.
    /// </summary>
    static ulong ClassifyD(double v)
    {
        long bits = BitConverter.DoubleToInt64Bits(v);
        bool neg = bits < 0;
        ulong exp = (ulong)((bits >>> 52) & 0x7FF), frac = (ulong)(bits & 0xFFFFFFFFFFFFF);
        if (exp == 0x7FF) return frac != 0 ? ((frac & 0x8000000000000) == 0 ? 1UL << 8 : 1UL << 9) : (neg ? 1UL : 1UL << 7);
        if (exp == 0) return frac != 0 ? (neg ? 1UL << 2 : 1UL << 5) : (neg ? 1UL << 3 : 1UL << 4);
        return neg ? 1UL << 1 : 1UL << 6;
    }
}
