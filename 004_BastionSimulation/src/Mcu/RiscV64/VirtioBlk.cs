/*
 * Emulates a virtio block device backed by a byte array. Each notify pops pending chains from
 * queue 0, reads the 16-byte request header from the chain's readable part, and serves the request
 * against the array. It then writes one status byte into the chain's last descriptor and pushes
 * the chain to the used ring. Written segments also go to the same offset of the persist file when
 * one is set.
 */
using System.Text;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
///     virtio-blk, memory backed. Writes go to the in-memory image and can be persisted to a file.
///     A request is the 16-byte header out, then the data descriptors, then the status byte back.
/// </summary>
public sealed class VirtioBlk : IVirtioDevice
{
    /// <summary>
    /// These feature bits are combined in DeviceFeatures, and read-only is offered only when the
    /// constructor asked for it.
    /// </summary>
    private const ulong FeatureVersion1 = 1UL << 32;
    private const ulong FeatureReadOnly = 1 << 5;
    private const ulong FeatureFlush = 1 << 9;
    private const ulong FeatureBlkSize = 1 << 6;

    /// <summary>
    /// Config space holds a 64-bit capacity in 512-byte sectors at byte 0 and a 32-bit block size
    /// at byte 20.
    /// </summary>
    private readonly byte[] _config = new byte[24];
    private readonly byte[] _data;
    private readonly bool _readOnly;
    private readonly string? _persistPath;
    private readonly List<VirtioDesc> _chain = [];

    public VirtioBlk(byte[] image, bool readOnly = false, string? persistPath = null)
    {
        _data = image;
        _readOnly = readOnly;
        _persistPath = persistPath;
        // Integer division drops a trailing partial sector, so a 1000-byte image reports a
        // capacity of 1.
        BitConverter.GetBytes((ulong)(image.Length / 512)).CopyTo(_config, 0); // capacity, sectors
        BitConverter.GetBytes(512u).CopyTo(_config, 20);                        // blk_size
    }

    public uint DeviceId => 2;
    public ulong DeviceFeatures => FeatureVersion1 | FeatureFlush | FeatureBlkSize |
                                   (_readOnly ? FeatureReadOnly : 0);
    public int QueueCount => 1;
    public byte[] Config => _config;
    public long BytesRead { get; private set; }
    public long BytesWritten { get; private set; }
    public int Requests { get; private set; }
    public byte[] Data => _data;

    public void Reset() { }

    public void Notify(VirtioMmio transport, int queue)
    {
        const uint BlkTypeIn = 0;
        const uint BlkTypeOut = 1;
        const uint BlkTypeFlush = 4;
        const uint BlkTypeGetId = 8;
        const byte BlkIoerr = 1;
        const byte BlkUnsupp = 2;

        var header = new byte[16];
        // The chain list is a reused field that every PopChain refills, and requests are always
        // taken from queue 0.
        while (transport.PopChain(0, _chain, out var head))
        {
            Requests++;
            uint written = 0;
            byte status = 0;
            // A chain with fewer than two descriptors, or fewer than 16 readable header bytes, is
            // returned with zero length and no status byte.
            if (_chain.Count < 2 || transport.ReadFrom(_chain, 0, header) < 16)
            {
                transport.PushUsed(0, head, 0);
                continue;
            }

            var type = BitConverter.ToUInt32(header, 0);
            var sector = BitConverter.ToUInt64(header, 8);
            // This value is the index of the last descriptor, which receives the status byte, so
            // the data descriptors are indices 1 through dataCount - 1.
            var dataCount = _chain.Count - 1; // descriptors between header and status

            switch (type)
            {
                case BlkTypeIn:
                {
                    // With a 1 MiB image (2048 sectors), sector 2048 passes here with sum 1048576,
                    // and any descriptor of nonzero length then fails the range check below.
                    if (sector > (ulong)_data.Length / 512) { status = BlkIoerr; break; }
                    var sum = sector * 512UL;
                    for (var d = 1; d < dataCount; d++)
                    {
                        var desc = _chain[d];
                        if (!desc.DeviceWrites) { status = BlkIoerr; break; }
                        // Comparing Len with the bytes left after sum avoids overflowing sum +
                        // Len.
                        if (sum > (ulong)_data.Length || desc.Len > (ulong)_data.Length - sum) { status = BlkIoerr; break; }
                        if (!transport.Bus.WriteBytes(desc.Addr, _data.AsSpan((int)sum, (int)desc.Len)))
                        {
                            status = BlkIoerr;
                            break;
                        }

                        sum += desc.Len;
                        written += desc.Len;
                        BytesRead += desc.Len;
                    }

                    break;
                }
                case BlkTypeOut:
                {
                    if (_readOnly) { status = BlkIoerr; break; }
                    if (sector > (ulong)_data.Length / 512) { status = BlkIoerr; break; }
                    var sum = sector * 512UL;
                    for (var d = 1; d < dataCount; d++)
                    {
                        var desc = _chain[d];
                        if (desc.DeviceWrites || sum > (ulong)_data.Length || desc.Len > (ulong)_data.Length - sum)
                        {
                            status = BlkIoerr;
                            break;
                        }

                        if (!transport.Bus.ReadBytes(desc.Addr, _data.AsSpan((int)sum, (int)desc.Len)))
                        {
                            status = BlkIoerr;
                            break;
                        }

                        // Each segment is persisted as soon as it is copied in, before the next
                        // descriptor is handled.
                        Persist(sum, (int)desc.Len);
                        sum += desc.Len;
                        BytesWritten += desc.Len;
                    }

                    break;
                }
                case BlkTypeGetId:
                {
                    var id = new byte[20];
                    Encoding.ASCII.GetBytes("bastion-virtio-blk").CopyTo(id, 0);
                    // The 20-byte id is zero padded after the ASCII text and spread over the
                    // writable data descriptors.
                    written += (uint)transport.WriteTo(_chain[1..dataCount], 0, id);
                    break;
                }
                case BlkTypeFlush:
                    // memory backed: nothing to flush beyond what the write path already persisted
                    break;
                default:
                    status = BlkUnsupp;
                    break;
            }

            transport.Bus.WriteBytes(_chain[dataCount].Addr, [status]);
            // The used length adds one for the status byte on top of the bytes written to the
            // guest.
            transport.PushUsed(0, head, written + 1);
        }
    }

    private void Persist(ulong offset, int length)
    {
        if (_persistPath == null) return;
        try
        {
            // The file is reopened for every segment, and I/O or permission exceptions are
            // swallowed, so the request status stays unchanged.
            using var stream = new FileStream(_persistPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            stream.Seek((long)offset, SeekOrigin.Begin);
            stream.Write(_data, (int)offset, length);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
