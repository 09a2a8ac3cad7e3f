using System.Buffers.Binary;
using System.Text;
using Bastion.Core.Diagnostics;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Noise;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// The LoRaWAN 1.0.x end-device MAC both modules run behind their command sets: OTAA joins (join
/// request, join accept in the 5 s / 6 s windows) or ABP keys, data frames with MIC and payload
/// cipher, class A receive windows after each uplink (RX1 on the region's RX1 channel and offset,
/// RX2 on its fixed channel), the regional duty cycle and payload limits, confirmed uplinks, and
/// the MAC commands LinkADRReq (channel masks included), LinkCheck, DevStatus and PingSlotInfo.
/// Class B follows the gateway's 128 s beacon into ping slots; class C listens on RX2 between
/// uplinks. The radio goes through the sheet's air (<see cref="LoraPacket"/>), so the gateway
/// hears it through the link budget. A subclass turns UART lines into calls and results into
/// lines, paced at the baud rate.
/// </summary>
public abstract class LoraWanNodeDevice : CircuitDevice, IUARTDevice, IUartWired, ILoraWanNodeLink, ILoraReceiver
{
    private const byte LoraWanSync = 0x34;
    private const double BeaconPeriod = 128.0, BeaconReserved = 2.12, SlotLength = 0.030;

    private readonly Queue<(double Time, byte Data)> _out = new();
    private readonly StringBuilder _in = new();
    private readonly List<(LoraPacket Packet, double Rssi, double Snr, string Window)> _pending = new();
    private readonly List<byte> _macUp = new();
    private bool[] _enabled = [];
    private int _channel = -1;
    private double _txEnd = double.NaN, _rx1 = double.NaN, _rx2 = double.NaN, _nextFree, _beaconTime = double.NaN;
    private (double FrequencyMHz, int DataRate) _rx1Channel;
    private bool _joining, _confirmed, _acked, _ackNext, _inReset, _wasPowered;
    private int _uplinkDr, _rx2Dr;
    private long _lastFCntDown = -1;
    private ushort _devNonce;
    private byte[] _frame = [];

    public ComponentInstance? Component { get; init; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }
    public int NodeRx { get; init; } = -1;
    public int NodeTx { get; init; } = -1;
    public int NodeRst { get; init; } = -1;
    public int BaudRate { get; set; } = 115200;
    public double MinVolts { get; init; } = 2.0;

    /// <summary>A supply above this burns the module out for the rest of the run.</summary>
    public double DestroyAboveVolts { get; init; } = double.PositiveInfinity;

    public bool Powered { get; private set; }
    public bool Destroyed { get; private set; }

    // ---- The link the network server sees --------------------------------------------------

    public LoraWanRegion Region { get; protected set; } = LoraWanRegion.Eu868;
    public double DistanceMeters { get; set; } = 500.0;
    public double AntennaGainDbi { get; set; } = 2.0;
    public double NoiseFigureDb => 6.0;
    public double Rx1DelaySeconds { get; private set; } = 1.0;
    public int Rx1DrOffset { get; private set; }
    public char DeviceClass { get; protected set; } = 'A';

    // ---- Keys and settings (the command sets write them) -----------------------------------

    public byte[] DevEui { get; set; } = new byte[8];
    public byte[] AppEui { get; set; } = new byte[8];
    public byte[] AppKey { get; set; } = new byte[16];
    public uint DevAddr { get; set; }
    public byte[] NwkSKey { get; set; } = new byte[16];
    public byte[] AppSKey { get; set; } = new byte[16];
    public bool Otaa { get; set; } = true;
    public bool Adr { get; set; }
    public int DataRate { get; set; }
    public int TxPowerIndex { get; set; }
    public int BatteryLevel { get; set; } = 255;
    /// <summary>0 no link check, 1 with the next uplink, 2 with every uplink.</summary>
    public int LinkCheck { get; set; }
    /// <summary>Class B ping slot periodicity 0..7: a slot every 2^n beacon-period seconds (about 1 s at 0).</summary>
    public int PingSlotPeriodicity { get; set; }

    /// <summary>An OTAA device after its join accept; an ABP device as soon as it has its keys.</summary>
    public bool Joined { get; protected set; }
    public uint FCntUp { get; set; }
    private bool Transmitting => !double.IsNaN(_txEnd);

    /// <summary>From the start of an uplink until its receive windows close.</summary>
    private bool Busy => Transmitting || !double.IsNaN(_rx2);
    private bool BeaconLocked => !double.IsNaN(_beaconTime);

    /// <summary>Reads the part's parameters: what a module holds after a reset.</summary>
    protected virtual void LoadSettings()
    {
        if (Component is null) return;
        string Text(string key) => MnaSolver.Text(Component, key).Trim();
        byte[] Hex(string key, int length) => TryHex(Text(key), length) ?? new byte[length];
        Region = LoraWanRegion.Parse(Text("region"));
        DevEui = Hex("devEui", 8);
        AppEui = Hex("appEui", 8);
        AppKey = Hex("appKey", 16);
        NwkSKey = Hex("nwkSKey", 16);
        AppSKey = Hex("appSKey", 16);
        DevAddr = TryHex(Text("devAddr"), 4) is { } a ? BinaryPrimitives.ReadUInt32BigEndian(a) : 0;
        Otaa = !IsOn(Text("abp"));
        int dr = (int)MnaSolver.Param(Component, "dataRate", -1);
        DataRate = dr >= 0 && ValidDr(dr) ? dr : Region.DefaultDataRate;
        DistanceMeters = MnaSolver.Param(Component, "distanceM", 500.0);
        AntennaGainDbi = MnaSolver.Param(Component, "antennaGainDbi", 2.0);
        BatteryLevel = (int)Math.Clamp(MnaSolver.Param(Component, "batteryLevel", 255), 0, 255);
    }

    protected static bool IsOn(string text) => text.ToLowerInvariant() is "true" or "1" or "on" or "yes";

    /// <summary>Hex of exactly the given length in bytes, or null.</summary>
    protected static byte[]? TryHex(string text, int length)
    {
        try
        {
            var b = LoraWanCrypto.FromHex(text);
            return b.Length == length ? b : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Forgets the session and the radio state: a reset pulse, a power cycle or a command.</summary>
    protected virtual void Restart()
    {
        LoadSettings();
        Joined = !Otaa;
        FCntUp = 0;
        _lastFCntDown = -1;
        _enabled = Enumerable.Range(0, Region.UplinkChannelCount).Select(i => i < Region.DefaultChannelCount).ToArray();
        _txEnd = _rx1 = _rx2 = _beaconTime = double.NaN;
        _pending.Clear();
        _macUp.Clear();
        _in.Clear();
        _nextFree = 0;
        _rx2Dr = Region.Rx2DataRate;
        Rx1DelaySeconds = 1.0;
        Rx1DrOffset = 0;
        DeviceClass = 'A';
        LinkCheck = 0;
        _ackNext = false;
    }

    /// <summary>A new region brings its own channels, receive settings and default data rate.</summary>
    protected void SetRegion(LoraWanRegion region)
    {
        Region = region;
        _enabled = Enumerable.Range(0, region.UplinkChannelCount).Select(i => i < region.DefaultChannelCount).ToArray();
        _rx2Dr = region.Rx2DataRate;
        DataRate = region.DefaultDataRate;
        if (Otaa) Joined = false;
    }

    protected bool ValidDr(int dr) => dr >= 0 && dr < Region.DataRates.Count && Region.DataRates[dr].Valid && dr <= Region.MaxUplinkDataRate;

    // ---- Circuit ------------------------------------------------------------------------------

    public override void BeginFrame()
    {
        if (Component is not null) DistanceMeters = MnaSolver.Param(Component, "distanceM", DistanceMeters);
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        double amps = Destroyed ? 0.0 : Transmitting ? 0.09 : 0.005;
        StampConductance(A, NodeVcc, NodeGnd, amps / 3.3);
        if (NodeRst > 0) StampConductance(A, NodeRst, NodeVcc, 1 / 10e3);
    }

    public override void UpdateState(double[] solution, double dt)
    {
        double vcc = Volt(solution, NodeVcc) - Volt(solution, NodeGnd);
        if (vcc > DestroyAboveVolts && !Destroyed)
        {
            Destroyed = true;
            AppLogService.Instance.LogWarning($"{ComponentId}: a {vcc:0.0} V supply destroyed the module", "Simulation");
        }
        bool reset = NodeRst > 0 && Volt(solution, NodeRst) - Volt(solution, NodeGnd) < 0.3 * vcc;
        Powered = vcc > MinVolts && !Destroyed;
        if (!Powered || reset)
        {
            _out.Clear();
            _wasPowered = false;
            _inReset = true;
            return;
        }
        if (!_wasPowered)
        {
            _wasPowered = true;
            _inReset = false;
            Restart();
            Booted();
        }

        foreach (var p in _pending.Where(p => p.Packet.End <= Now).ToList())
        {
            _pending.Remove(p);
            Receive(p.Packet, p.Rssi, p.Snr, p.Window);
        }
        if (Transmitting && Now >= _txEnd) TxEnded();
        if (!double.IsNaN(_rx2) && Now > _rx2 + WindowSeconds(_rx2Dr) && !_pending.Any(p => p.Window is "1" or "2"))
            Finish(false);
        Tick();
    }

    /// <summary>What the module says when it comes out of reset.</summary>
    protected virtual void Booted() { }

    /// <summary>Runs every step after the MAC, for the subclass's own timers.</summary>
    protected virtual void Tick() { }

    // ---- UART -------------------------------------------------------------------------------

    public bool HasByteToSend => _out.Count > 0 && _out.Peek().Time <= Now;

    public byte GetNextByte() => _out.Dequeue().Data;

    public void OnByteReceived(byte data)
    {
        if (!Powered || _inReset) return;
        if (data == '\n')
        {
            string line = _in.ToString().Trim('\r', ' ');
            _in.Clear();
            if (line.Length > 0) Command(line);
        }
        else if (_in.Length < 600) _in.Append((char)data);
    }

    /// <summary>One command line from the host.</summary>
    protected abstract void Command(string line);

    /// <summary>A line to the host, behind what is already queued, at the baud rate.</summary>
    protected void Reply(string line)
    {
        double byteTime = 10.0 / Math.Max(300, BaudRate);
        double at = Math.Max(Now, _out.Count > 0 ? _out.Last().Time : 0);
        foreach (byte b in Encoding.ASCII.GetBytes(line + "\r\n")) _out.Enqueue((at += byteTime, b));
    }

    // ---- MAC requests -----------------------------------------------------------------------

    /// <summary>Why a request was refused.</summary>
    protected enum MacError { None, Busy, NotJoined, DutyCycle, NoKeys, Length }

    /// <summary>Sends a join request (OTAA) on the next channel; the result comes through <see cref="OnJoined"/>.</summary>
    protected MacError Join()
    {
        if (Busy) return MacError.Busy;
        if (Now < _nextFree) return MacError.DutyCycle;
        if (AppKey.All(b => b == 0)) return MacError.NoKeys;
        Joined = false;
        _devNonce = (ushort)Random.Shared.Next(0x10000);
        var m = new byte[23];
        m[0] = 0x00;
        Reverse(AppEui).CopyTo(m, 1);
        Reverse(DevEui).CopyTo(m, 9);
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(17), _devNonce);
        LoraWanCrypto.JoinMic(AppKey, m.AsSpan(0, 19)).CopyTo(m, 19);
        _joining = true;
        _confirmed = false;
        Transmit(m);
        return MacError.None;
    }

    /// <summary>Sends a data frame; the outcome comes through <see cref="OnSent"/> once the receive windows close.</summary>
    protected MacError Send(int port, byte[] data, bool confirmed)
    {
        if (!Joined) return MacError.NotJoined;
        if (Busy) return MacError.Busy;
        if (Now < _nextFree) return MacError.DutyCycle;
        if (port is < 1 or > 223 || data.Length > Region.DataRates[DataRate].MaxPayload) return MacError.Length;
        var fopts = new List<byte>(_macUp);
        _macUp.Clear();
        if (LinkCheck > 0)
        {
            fopts.Add(0x02);
            if (LinkCheck == 1) LinkCheck = 0;
        }
        if (fopts.Count > 15) fopts.RemoveRange(15, fopts.Count - 15);
        var m = new List<byte> { (byte)(confirmed ? 0x80 : 0x40) };
        m.AddRange(BitConverter.GetBytes(DevAddr));
        m.Add((byte)((Adr ? 0x80 : 0) | (_ackNext ? 0x20 : 0) | (DeviceClass == 'B' && BeaconLocked ? 0x10 : 0) | fopts.Count));
        m.Add((byte)FCntUp);
        m.Add((byte)(FCntUp >> 8));
        m.AddRange(fopts);
        m.Add((byte)port);
        m.AddRange(LoraWanCrypto.Cipher(AppSKey, true, DevAddr, FCntUp, data));
        m.AddRange(LoraWanCrypto.DataMic(NwkSKey, true, DevAddr, FCntUp, m.ToArray()));
        FCntUp++;
        _ackNext = false;
        _joining = false;
        _confirmed = confirmed;
        Transmit(m.ToArray());
        return MacError.None;
    }

    private static byte[] Reverse(byte[] b) => b.Reverse().ToArray();

    /// <summary>The next enabled channel that carries the data rate, round robin.</summary>
    private void Transmit(byte[] frame)
    {
        var rate = Region.DataRates[DataRate];
        int n = _enabled.Length;
        for (int i = 1; i <= n; i++)
        {
            int ch = (_channel + i) % n;
            bool wide = Region.UplinkChannelCount > 16, narrowChannel = !wide || ch < 64;
            if (_enabled[ch] && (!wide || narrowChannel == rate.BandwidthHz < 400e3)) { _channel = ch; break; }
        }
        _uplinkDr = DataRate;
        _frame = frame;
        _acked = false;
        var packet = new LoraPacket(Now, Region.UplinkFrequencyMHz(_channel), rate.Sf, rate.BandwidthHz,
            Region.MaxEirpDbm - 2 * TxPowerIndex, DistanceMeters, LoraWanSync, false, frame, this);
        packet.Send(Owner);
        _txEnd = packet.End;
        _rx1 = _rx2 = double.NaN;
        if (Region.DutyCycle > 0) _nextFree = packet.End + packet.AirTimeSeconds * (1 / Region.DutyCycle - 1);
    }

    /// <summary>The uplink has left the antenna: the receive windows are set 1 s (5 s for a join) and one second more after it.</summary>
    private void TxEnded()
    {
        double delay = _joining ? 5.0 : Rx1DelaySeconds;
        _rx1 = _txEnd + delay;
        _rx2 = _rx1 + 1.0;
        _rx1Channel = Region.Rx1(_channel, _uplinkDr, Rx1DrOffset);
        _txEnd = double.NaN;
        UplinkDone();
    }

    /// <summary>The uplink is on its way (RN2483 and P2P report nothing here).</summary>
    protected virtual void UplinkDone() { }

    /// <summary>How long a window stays open for a preamble to start: eight symbols, at least 10 ms.</summary>
    private double WindowSeconds(int dr)
    {
        var r = Region.DataRates[Math.Clamp(dr, 0, Region.DataRates.Count - 1)];
        return Math.Max(0.010, 8 * Math.Pow(2, r.Sf) / Math.Max(1, r.BandwidthHz));
    }

    // ---- Receiving ----------------------------------------------------------------------------

    public virtual void Hear(LoraPacket p)
    {
        if (!Powered || _inReset || Transmitting) return;
        string? window = null;
        bool In(double open, int dr) => !double.IsNaN(open) && p.Start >= open - 1e-3 && p.Start <= open + WindowSeconds(dr);
        bool On(double f, int dr) => dr < Region.DataRates.Count && p.Matches(f, Region.DataRates[dr].Sf, Region.DataRates[dr].BandwidthHz, LoraWanSync, true);
        if (In(_rx1, _rx1Channel.DataRate) && On(_rx1Channel.FrequencyMHz, _rx1Channel.DataRate)) window = "1";
        else if (In(_rx2, _rx2Dr) && On(Region.Rx2FrequencyMHz, _rx2Dr)) window = "2";
        else if (Joined && DeviceClass == 'C' && On(Region.Rx2FrequencyMHz, _rx2Dr)) window = "C";
        else if (Joined && DeviceClass == 'B')
        {
            // A beacon (plain IQ, no PHY CRC) locks the schedule; a downlink starting on one of this device's ping slots is class B traffic.
            var ping = Region.DataRates[Region.PingSlotDataRate];
            if (!p.Crc && p.Payload.Length == 17 && p.Matches(Region.Rx2FrequencyMHz, ping.Sf, ping.BandwidthHz, LoraWanSync, false)) window = "beacon";
            else if (BeaconLocked && On(Region.Rx2FrequencyMHz, Region.PingSlotDataRate)
                     && PingSlots(BeaconStart(p.Start), DevAddr, PingSlotPeriodicity).Any(t => Math.Abs(t - p.Start) < 1e-3)) window = "B";
        }
        if (window is null) return;
        var (rssi, snr, heard) = p.At(AntennaGainDbi, NoiseFigureDb, DistanceMeters);
        if (heard) _pending.Add((p, rssi, snr, window));
    }

    private double BeaconStart(double t) => _beaconTime + BeaconPeriod * Math.Floor((t - _beaconTime) / BeaconPeriod);

    /// <summary>A class B device's ping slots in the beacon period that starts at the given time; its server works them out alike.</summary>
    public static IEnumerable<double> PingSlots(double beaconStart, uint devAddr, int periodicity)
    {
        int pingNb = 1 << (7 - Math.Clamp(periodicity, 0, 7)), period = 4096 / pingNb;
        int offset = LoraWanCrypto.PingOffset((uint)Math.Round(beaconStart), devAddr, period);
        for (int n = 0; n < pingNb; n++) yield return beaconStart + BeaconReserved + (offset + n * period) * SlotLength;
    }

    private void Receive(LoraPacket p, double rssi, double snr, string window)
    {
        byte[] phy = p.Payload;
        if (window == "beacon")
        {
            bool first = !BeaconLocked;
            _beaconTime = BinaryPrimitives.ReadUInt32LittleEndian(phy.AsSpan(2));
            if (first) OnBeaconLocked();
            return;
        }
        int type = phy.Length > 0 ? phy[0] >> 5 : -1;
        if (type == 1 && _joining && phy.Length is 17 or 33)
        {
            var plain = LoraWanCrypto.DecryptJoinAccept(AppKey, phy[1..]);
            var all = new byte[phy.Length];
            all[0] = phy[0];
            plain.CopyTo(all, 1);
            if (!LoraWanCrypto.JoinMic(AppKey, all.AsSpan(0, all.Length - 4)).AsSpan().SequenceEqual(all.AsSpan(all.Length - 4))) return;
            (NwkSKey, AppSKey) = LoraWanCrypto.SessionKeys(AppKey, all.AsSpan(1, 3), all.AsSpan(4, 3), _devNonce);
            DevAddr = BinaryPrimitives.ReadUInt32LittleEndian(all.AsSpan(7));
            Rx1DrOffset = all[11] >> 4 & 7;
            _rx2Dr = all[11] & 0x0F;
            Rx1DelaySeconds = Math.Max(1, all[12] & 0x0F);
            FCntUp = 0;
            _lastFCntDown = -1;
            Joined = true;
            Finish(true);
            return;
        }
        if (type is not (3 or 5) || phy.Length < 12 || !Joined) return;
        uint addr = BinaryPrimitives.ReadUInt32LittleEndian(phy.AsSpan(1));
        if (addr != DevAddr) return;
        int fctrl = phy[5], foptsLen = fctrl & 0x0F;
        long fcnt = (_lastFCntDown < 0 ? 0 : _lastFCntDown & ~0xFFFFL) | BinaryPrimitives.ReadUInt16LittleEndian(phy.AsSpan(6));
        if (_lastFCntDown >= 0 && fcnt <= _lastFCntDown) fcnt += 0x10000;
        var body = phy.AsSpan(0, phy.Length - 4);
        if (!LoraWanCrypto.DataMic(NwkSKey, false, DevAddr, (uint)fcnt, body).AsSpan().SequenceEqual(phy.AsSpan(phy.Length - 4))) return;
        _lastFCntDown = fcnt;
        if ((fctrl & 0x20) != 0) _acked = true;
        if (type == 5) _ackNext = true;
        MacCommands(phy.AsSpan(8, foptsLen), snr);
        int at = 8 + foptsLen;
        if (at < body.Length)
        {
            int port = phy[at];
            var data = LoraWanCrypto.Cipher(port == 0 ? NwkSKey : AppSKey, false, DevAddr, (uint)fcnt, body[(at + 1)..].ToArray());
            if (port == 0) MacCommands(data, snr);
            else OnDownlink(window, port, data, rssi, snr);
        }
        if (window is "1" or "2") Finish(false);
    }

    /// <summary>Commands from the network server, answered in the next uplink's FOpts.</summary>
    private void MacCommands(ReadOnlySpan<byte> c, double snr)
    {
        for (int i = 0; i < c.Length;)
        {
            switch (c[i])
            {
                case 0x02 when i + 2 < c.Length:
                    OnLinkCheck(c[i + 1], c[i + 2]);
                    i += 3;
                    break;
                case 0x03 when i + 4 < c.Length:
                    _macUp.AddRange([0x03, LinkAdr(c[i + 1] >> 4, c[i + 1] & 0x0F, BinaryPrimitives.ReadUInt16LittleEndian(c[(i + 2)..]), c[i + 4] >> 4 & 7)]);
                    i += 5;
                    break;
                case 0x06:
                    _macUp.AddRange([0x06, (byte)BatteryLevel, (byte)((int)Math.Clamp(Math.Round(snr), -32, 31) & 0x3F)]);
                    i += 1;
                    break;
                case 0x10:
                    i += 1;
                    break;
                default:
                    return;
            }
        }
    }

    /// <summary>LinkADRReq: the data rate, power and channel mask are taken only all together (status bits power, rate, mask).</summary>
    private byte LinkAdr(int dr, int power, ushort mask, int cntl)
    {
        var ch = (bool[])_enabled.Clone();
        bool maskOk = true;
        if (ch.Length <= 16)
        {
            if (cntl == 6) Array.Fill(ch, true);
            else if (cntl == 0 && mask >> ch.Length == 0) for (int i = 0; i < ch.Length; i++) ch[i] = (mask >> i & 1) != 0;
            else maskOk = false;
        }
        else if (cntl <= 4)
            for (int i = 0; i < 16 && cntl * 16 + i < ch.Length; i++) ch[cntl * 16 + i] = (mask >> i & 1) != 0;
        else if (cntl is 6 or 7)
            for (int i = 0; i < ch.Length; i++) ch[i] = i < 64 ? cntl == 6 : (mask >> (i - 64) & 1) != 0;
        else maskOk = false;
        maskOk &= ch.Any(x => x);
        bool drOk = ValidDr(dr), powerOk = power <= 7;
        if (maskOk && drOk && powerOk)
        {
            _enabled = ch;
            DataRate = dr;
            TxPowerIndex = power;
        }
        return (byte)((powerOk ? 4 : 0) | (drOk ? 2 : 0) | (maskOk ? 1 : 0));
    }

    /// <summary>Both windows are over (or one brought the answer).</summary>
    private void Finish(bool joinAccepted)
    {
        bool joining = _joining;
        _rx1 = _rx2 = double.NaN;
        _joining = false;
        if (joining) OnJoined(joinAccepted);
        else OnSent(_confirmed, _acked);
    }

    // ---- Results for the command set --------------------------------------------------------

    protected abstract void OnJoined(bool accepted);

    /// <summary>An uplink is through: for a confirmed one, acknowledged says whether the ACK came.</summary>
    protected abstract void OnSent(bool confirmed, bool acknowledged);

    /// <summary>Application data in window "1", "2", "B" (ping slot) or "C" (continuous RX2).</summary>
    protected abstract void OnDownlink(string window, int port, byte[] data, double rssi, double snr);

    protected virtual void OnLinkCheck(int marginDb, int gateways) { }

    protected virtual void OnBeaconLocked() { }

    /// <summary>Switches the device class; class B needs a session and waits for the next beacon.</summary>
    protected bool SetClass(char c)
    {
        if (c is not ('A' or 'B' or 'C') || (c != 'A' && !Joined)) return false;
        DeviceClass = c;
        _beaconTime = double.NaN;
        if (c == 'B') _macUp.AddRange([0x10, (byte)PingSlotPeriodicity]);
        return true;
    }
}
