using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// virtio-rng: the guest reads entropy over one request queue, where it has no hardware of its own. The device can answer from a
/// seed, and the seed can be fixed. Used where a real one isn't to hand: a populated /dev/random is what lets a blocking read of it
/// return.
/// </summary>
public sealed class VirtioRng : IVirtioDevice
{
    private readonly Random? _random;
    public long BytesProvided { get; private set; }

    public VirtioRng(int? seed = null)
    {
        _random = seed is int s ? new Random(s) : null;
    }

    public uint DeviceId => 4;                  // virtio-rng
    public ulong DeviceFeatures => 1UL << 32;   // VIRTIO_F_VERSION_1
    public int QueueCount => 1;
    public byte[] Config { get; } = Array.Empty<byte>();

    private readonly List<VirtioDesc> _chain = new();

    public void Reset() { }

    /// <summary>
    /// Each chain is filled in every device-writable descriptor and returned with the total byte
    /// count; chains with no writable part return 0.
    /// </summary>
    public void Notify(VirtioMmio transport, int queue)
    {
        while (transport.PopChain(0, _chain, out ushort head))
        {
            uint written = 0;
            foreach (VirtioDesc d in _chain)
                if (d.DeviceWrites)
                {
                    // Each descriptor takes at most 64 KiB, so a larger buffer is only partly
                    // filled and the used length reports the part written.
                    var data = new byte[Math.Min(d.Len, 65536)];
                    // Without a seed the bytes come from the system cryptographic generator; with
                    // one, a given seed always gives the same stream.
                    if (_random is null) RandomNumberGenerator.Fill(data);
                    else _random.NextBytes(data);
                    transport.Bus.WriteBytes(d.Addr, data);
                    written += (uint)data.Length;
                }
            BytesProvided += written;
            transport.PushUsed(0, head, written);
        }
    }
}
