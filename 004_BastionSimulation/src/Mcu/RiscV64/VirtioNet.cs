/*
 * Connects a virtio network device to a shared virtual LAN. A queue-1 notify drains transmit
 * chains, strips the 12-byte header and sends each frame to the LAN. Frames from Receive wait in a
 * backlog. Drain copies them, with a fresh header, into receive buffers posted on queue 0. Drain
 * runs on receive, queue-0 notify and Poll, and it does nothing until a transport is known.
 */
namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
///     virtio-net with version-1 headers. Queue 0 receives, queue 1 transmits; frames go to or arrive
///     from a shared <see cref="VirtualLan" />.
/// </summary>
public sealed class VirtioNet : IVirtioDevice, IVirtualNic
{
    private const ulong FeatureVersion1 = 1UL << 32;
    private const ulong FeatureMac = 1UL << 5;
    private const ulong FeatureStatus = 1UL << 16;
    private const int HeaderSize = 12;

    private readonly byte[] _config = new byte[8];
    private readonly List<VirtioDesc> _chain = [];
    private readonly Queue<byte[]> _backlog = new();
    private VirtioMmio? _transport;

    public VirtioNet(VirtualLan lan, byte[] mac)
    {
        Lan = lan;
        Mac = mac;
        mac.CopyTo(_config, 0);
        // The MAC fills bytes 0 to 5, and the status word at byte 6 reports the link as up.
        _config[6] = 1; // link up
        lan.Attach(this);
    }

    public byte[] Mac { get; }
    public VirtualLan Lan { get; }
    public long FramesSent { get; private set; }
    public long FramesReceived { get; private set; }
    public uint DeviceId => 1;
    public ulong DeviceFeatures => FeatureVersion1 | FeatureMac | FeatureStatus;
    public int QueueCount => 2;
    public byte[] Config => _config;

    public void Reset() => _backlog.Clear();

    public void Notify(VirtioMmio transport, int queue)
    {
        _transport = transport;
        if (queue == 0)
        {
            Drain();
            return;
        }

        // Frames longer than this buffer are truncated by ReadFrom.
        var buffer = new byte[65536];
        while (transport.PopChain(1, _chain, out var head))
        {
            var length = transport.ReadFrom(_chain, 0, buffer);
            transport.PushUsed(1, head, 0);
            // A chain carrying only a header, or less, is completed but sends nothing.
            if (length <= HeaderSize)
                continue;

            FramesSent++;
            Lan.Send(this, buffer.AsSpan(HeaderSize, length - HeaderSize).ToArray());
        }
    }

    public void Receive(byte[] frame)
    {
        // Once 64 frames wait, new frames are dropped.
        if (_backlog.Count < 64)
            _backlog.Enqueue(frame);
        Drain();
    }

    private void Drain()
    {
        var transport = _transport;
        if (transport == null)
            return;

        // Checking the backlog first means no receive buffer is consumed when there is nothing to
        // deliver.
        while (_backlog.Count > 0 && transport.QueueReady(0) && transport.PopChain(0, _chain, out var head))
        {
            var frame = _backlog.Dequeue();
            var packet = new byte[HeaderSize + frame.Length];
            packet[10] = 1; // num_buffers
            frame.CopyTo(packet, HeaderSize);
            // If the posted buffers are smaller than the packet, only what fits is written and
            // reported.
            var written = transport.WriteTo(_chain, 0, packet);
            transport.PushUsed(0, head, (uint)written);
            FramesReceived++;
        }
    }

    public void Attach(VirtioMmio transport) => _transport = transport;

    public void Poll() => Drain();
}
