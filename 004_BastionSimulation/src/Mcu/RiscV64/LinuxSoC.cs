/*
 * Holds the peripheral settings of a LinuxRig and loads its disk images, either as zero-filled
 * storage from a blank:<size> spec or as a whole file found by LinuxAssets. Rv64Bus is the
 * physical address space: RAM is kept in 1 MiB chunks that are allocated only when first touched,
 * and devices are registered as address ranges. Read and Write try RAM first and then scan the
 * devices in the order they were added. The bulk copies split their work at chunk boundaries. Load
 * and Dump are used to place and inspect memory from outside the guest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Bastion.Core;

namespace Bastion.Simulation.Mcu.RiscV64
{
    // The peripherals of a LinuxRig: disks, LAN ports, the harts, NAT, a random-byte source, a shared
    // folder, a GPU and a console. Empty strings mean that the peripheral isn't there.
    public sealed record LinuxPeripherals(
        string Disk, bool DiskReadOnly, bool DiskPersist,
        string Lan, int Harts = 1, bool Nat = false,
        bool Vendor = false)
    {
        public bool NatHostOnly { get; init; }
        public bool Rng { get; init; }
        public string Share { get; init; } = "";
        public string ShareTag { get; init; } = "share";
        public bool ShareReadOnly { get; init; }
        public string Gpu { get; init; } = "";
        public string Sd { get; init; } = "";
        public bool SdReadOnly { get; init; }
        public bool SdPersist { get; init; }
        public bool Hvc { get; init; }
        public int HvcRx { get; init; } = -1;
        public int HvcTx { get; init; } = -1;

        /// <summary>
        /// Has no disk and no LAN, with the other settings at their defaults: one hart, no NAT, and
        /// an HvcRx and HvcTx of -1.
        /// </summary>
        public static readonly LinuxPeripherals None = new LinuxPeripherals("", false, false, "");

        // The disk images. A blank:<size> is zeroed storage that the guest can fill with a
        // partition table and a filesystem. Anything else is resolved by LinuxAssets and must
        // hold at least one 512-byte sector.
        // persistPath is set when the file must follow the guest's writes.
        public byte[] LoadDisk(out string persistPath) => LoadImage(Disk, DiskReadOnly, DiskPersist, out persistPath);
        public static byte[] LoadImage(string diskSpec, bool readOnly, bool persist, out string persistPath)
        {
            // Stays null for blank disks, for read-only disks, and whenever persistence isn't
            // asked for.
            persistPath = null;

            string spec = diskSpec.Trim();
            if (spec.StartsWith("blank:", StringComparison.OrdinalIgnoreCase))
            {
                // A quantity followed by K (1024), M (1024²) or G (1024³); the result must not exceed 1 GiB.
                string amount = spec.Substring(6).Trim().ToUpperInvariant();
                // The scale comes from the last character. For example, blank:16M leaves the
                // quantity "16" with a scale of 1 << 20, which gives 16 MiB.
                long scale = amount.EndsWith("G") ? 1L << 30 : amount.EndsWith("M") ? 1L << 20 : amount.EndsWith("K") ? 1L << 10 : 1L;
                if (scale > 1L) amount = amount.Substring(0, amount.Length - 1);
                // NumberStyles.None rejects signs, spaces and decimal points. Zero, or anything
                // above 1 << 30 bytes such as 2G, is refused, while 1G is accepted.
                if (!long.TryParse(amount, NumberStyles.None, CultureInfo.InvariantCulture, out long mib) || mib <= 0 || mib * scale > 1L << 30)
                    throw new FileNotFoundException("the disk size must look like blank:16M (up to 1G): " + spec);

                // Rounds up to whole 512-byte sectors. For example, blank:1000 gives (1000 + 511)
                // / 512 * 512 = 1024 bytes.
                return new byte[((mib * scale) + 511) / 512 * 512];
            }

            string path = LinuxAssets.Resolve(spec);
            if (path == null) throw new FileNotFoundException("disk image not found: " + spec);

            byte[] image = File.ReadAllBytes(path);
            // Only the minimum size is checked, so a file whose length isn't a multiple of 512 is
            // returned as it is.
            if (image.Length < 512) throw new FileNotFoundException("the disk image is smaller than one sector: " + spec);
            if (persist && !readOnly) persistPath = path;
            return image;
        }
    }

    public sealed class Rv64Bus
    {
        /// <summary>
        /// The chunk size must be a power of two, because offsets are split with a shift and a
        /// mask.
        /// </summary>
        private const int ChunkBits = 20; // 1 MiB chunks; most of RAM is never touched
        private const int ChunkSize = 1 << ChunkBits;
        /// <summary>
        /// Slots start null and are filled by Chunk, so untouched RAM costs nothing.
        /// </summary>
        private readonly byte[][] _chunks;

        public ulong RamBase { get; }
        public ulong RamSize { get; }

        /// <summary>
        /// The order matters, because the first range that contains an address handles it.
        /// </summary>
        private readonly List<(ulong Base, ulong Size, IRv64Device Device, string Name)> _devices = new();

        // An optional watch on the physical addresses written.
        public Action<ulong, int, ulong> Watch;
        /// <summary>
        /// The watch window is half-open: [WatchStart, WatchEnd).
        /// </summary>
        public ulong WatchStart;
        public ulong WatchEnd;

        public Rv64Bus(ulong ramBase, ulong ramSize)
        {
            RamBase = ramBase;
            RamSize = ramSize;
            // The chunk count is rounded up, so a RamSize of 1.5 MiB gives two slots. The last
            // chunk is still allocated at full size, but IsRam keeps accesses below RamSize.
            _chunks = new byte[(ramSize + ChunkSize - 1) >> ChunkBits][];
        }

        public void AddDevice(string name, ulong baseAddress, ulong size, IRv64Device device) => _devices.Add((baseAddress, size, device, name));
        public IReadOnlyList<(ulong Base, ulong Size, IRv64Device Device, string Name)> Devices => _devices;

        /// <summary>
        /// Unsigned subtraction wraps addresses below RamBase to huge values, so one comparison
        /// rejects both sides. The second test checks that the end of the access also fits.
        /// </summary>
        public bool IsRam(ulong address, int size) => address - RamBase < RamSize && address - RamBase + (ulong)size <= RamSize;

        /// <summary>
        /// The offset must be below RamSize. A new chunk is zero-filled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public byte[] Chunk(ulong ramOffset) => _chunks[ramOffset >> ChunkBits] ?? (_chunks[ramOffset >> ChunkBits] = new byte[ChunkSize]);

        // The RAM chunk that holds an address, allocated on demand, and the offset inside it;
        // null and offset 0 when the address isn't RAM.
        public byte[] RamPage(ulong address, out int offset)
        {
            ulong ramOffset = address - RamBase;
            if (ramOffset >= RamSize) { offset = 0; return null; }

            // The mask keeps the position inside the chunk, and the shift inside Chunk picks the
            // slot.
            offset = (int)(ramOffset & (ChunkSize - 1));
            return Chunk(ramOffset);
        }

        public bool Read(ulong address, int size, out ulong value)
        {
            ulong ramOffset = address - RamBase;
            // An access that runs past the end of RAM isn't treated as RAM and falls through to
            // the device search.
            if (ramOffset < RamSize && ramOffset + (uint)size <= RamSize)
            {
                int off = (int)(ramOffset & (ChunkSize - 1));
                // Fast path for the common case: the access stays inside one chunk.
                if (off + size <= ChunkSize)
                {
                    var c = Chunk(ramOffset);
                    switch (size)
                    {
                        case 1: value = c[off]; break;
                        case 2: value = (ushort)(c[off] | (c[off + 1] << 8)); break;
                        case 4: value = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<uint>(ref c[off]); break;
                        // Any size other than 1, 2 or 4 is read as 8 bytes.
                        default: value = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<ulong>(ref c[off]); break;
                    }
                    return true;
                }
                ulong v = 0;
                // Builds the value from the highest byte down, so byte i lands at bits 8*i
                // (little-endian), even across two chunks.
                for (int i = size - 1; i >= 0; i--) { ulong o = ramOffset + (uint)i; v = (v << 8) | Chunk(o)[o & (ChunkSize - 1)]; }
                value = v;
                return true;
            }
            foreach (var d in _devices)
                if (address - d.Base < d.Size) { value = d.Device.Read(address - d.Base, size); return true; }
            value = 0;
            // For an address no one maps, the value is 0 and the result is false.
            return false;
        }

        public bool Write(ulong address, int size, ulong value)
        {
            // Fires before the store, for any overlap, whether the target is RAM, a device or
            // nothing. For example, an 8-byte write at 0xFC hits a window that starts at 0x100.
            if (Watch != null && address < WatchEnd && address + (uint)size > WatchStart) Watch(address, size, value);
            ulong ramOffset = address - RamBase;
            if (ramOffset < RamSize && ramOffset + (uint)size <= RamSize)
            {
                int off = (int)(ramOffset & (ChunkSize - 1));
                if (off + size <= ChunkSize)
                {
                    var c = Chunk(ramOffset);
                    switch (size)
                    {
                        case 1: c[off] = (byte)value; break;
                        case 2: c[off] = (byte)value; c[off + 1] = (byte)(value >> 8); break;
                        case 4: System.Runtime.CompilerServices.Unsafe.WriteUnaligned(ref c[off], (uint)value); break;
                        default: System.Runtime.CompilerServices.Unsafe.WriteUnaligned(ref c[off], value); break;
                    }
                    return true;
                }
                // Stores byte i as bits 8*i, mirroring the slow path of Read.
                for (int i = 0; i < size; i++) { ulong o = ramOffset + (uint)i; Chunk(o)[o & (ChunkSize - 1)] = (byte)(value >> (8 * i)); }
                return true;
            }
            foreach (var d in _devices)
                if (address - d.Base < d.Size) { d.Device.Write(address - d.Base, size, value); return true; }
            // The write is dropped and false tells the caller.
            return false;
        }

        // A bulk read or write of RAM.
        public bool ReadBytes(ulong address, Span<byte> destination)
        {
            // The whole range must be RAM. Devices are never reached, and nothing is copied on
            // failure.
            if (!IsRam(address, destination.Length)) return false;
            ulong ramOffset = address - RamBase;
            int done = 0;
            while (done < destination.Length)
            {
                int off = (int)(ramOffset & (ChunkSize - 1));
                // Caps each piece at the end of the current chunk. For example, 300 bytes starting
                // 100 bytes before a boundary copy as 100 and then 200.
                int n = Math.Min(destination.Length - done, ChunkSize - off);
                Chunk(ramOffset).AsSpan(off, n).CopyTo(destination.Slice(done, n));
                done += n; ramOffset += (uint)n;
            }
            return true;
        }

        public bool WriteBytes(ulong address, ReadOnlySpan<byte> source)
        {
            if (!IsRam(address, source.Length)) return false;
            ulong ramOffset = address - RamBase;
            int done = 0;
            while (done < source.Length)
            {
                int off = (int)(ramOffset & (ChunkSize - 1));
                int n = Math.Min(source.Length - done, ChunkSize - off);
                source.Slice(done, n).CopyTo(Chunk(ramOffset).AsSpan(off, n));
                done += n; ramOffset += (uint)n;
            }
            return true;
        }

        public void Load(ulong address, ReadOnlySpan<byte> data)
        {
            // Unlike WriteBytes, an out-of-range load throws instead of returning false.
            if (!IsRam(address, data.Length)) throw new ArgumentException($"0x{address:X} + {data.Length} bytes is outside the RAM");
            for (int i = 0; i < data.Length; i++)
            {
                ulong o = (address - RamBase) + (uint)i;
                Chunk(o)[o & (ChunkSize - 1)] = data[i];
            }
        }

        public byte[] Dump(ulong address, int length)
        {
            var bytes = new byte[length];
            // Goes through Read one byte at a time, so device ranges see single-byte reads and
            // unmapped bytes come out as 0.
            for (int i = 0; i < length; i++) { Read(address + (uint)i, 1, out ulong v); bytes[i] = (byte)v; }
            return bytes;
        }
    }
}
