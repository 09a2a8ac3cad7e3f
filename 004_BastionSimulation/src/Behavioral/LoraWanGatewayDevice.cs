/*
 * A LoRaWAN gateway and network server. Hear takes frames off the air and keeps them in a buffer.
 * UpdateState handles each one only after it has ended: Process sorts it into a join request or a
 * data uplink, and either may queue a reply in _scheduled, timed from the end of the uplink. That
 * same UpdateState call also sends a beacon every 128 s, pushes queued application downlinks to
 * class B and class C devices, and transmits scheduled packets once their start time has come. All
 * of these methods share state keyed by DevAddr: sessions, node links, the class B flag and ping
 * periodicity.
 */
using System.Buffers.Binary;
using System.Globalization;
using Bastion.Core.Diagnostics;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Noise;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A LoRaWAN gateway with its network server. It hears the frames on the sheet's air that use the
/// LoRaWAN sync word on one of its region's uplink channels, through the link budget. Join
/// requests are checked against its AppKey (MIC, DevNonce replay) and answered with a join accept
/// that assigns a DevAddr and derives the session keys; data frames are checked (MIC, frame
/// counter), decrypted and handed to the application (<see cref="Received"/>, the log). Confirmed
/// uplinks are acknowledged, and MAC commands and queued application downlinks go out in RX1, or
/// in RX2 when the node could not hear RX1 — to class B devices in their ping slots behind the
/// 128 s beacon, to class C devices at once. ADR, link checks and device-status polling run on
/// the uplinks. A bare radio sending LoRaWAN frames is served through a <see cref="RawNodeLink"/>.
/// </summary>
public sealed class LoraWanGatewayDevice : CircuitDevice, ILoraReceiver, ITelemetrySource
{
    /// <summary>
    /// Hear drops frames on any other sync word. Beacons and downlinks go out with this one.
    /// </summary>
    private const byte LoraWanSync = 0x34;
    /// <summary>
    /// The first beacon goes out at 128 s, because _nextBeacon starts at one period rather than at
    /// zero.
    /// </summary>
    private const double BeaconPeriod = 128.0;
    private static readonly byte[] NetId = [0x13, 0x00, 0x00];

    /// <summary>
    /// Sessions are keyed by DevAddr. A join removes every older session with the same DevEUI.
    /// </summary>
    private readonly Dictionary<uint, LoraWanSession> _sessions = new();
    /// <summary>
    /// Holds the node link last heard for each DevAddr. Plan uses it to work out the downlink
    /// budget and the receive delay.
    /// </summary>
    private readonly Dictionary<uint, ILoraWanNodeLink> _links = new();
    private readonly Dictionary<uint, int> _pingPeriodicity = new();
    /// <summary>
    /// A DevAddr is added when its uplink sets FCtrl bit 0x10. It is removed by an uplink without
    /// that bit, and by a new join.
    /// </summary>
    private readonly HashSet<uint> _classB = new();
    /// <summary>
    /// DevNonces seen for each DevEUI (as hex). These sets are never cleared, so a nonce repeated
    /// in any later join counts as a replay.
    /// </summary>
    private readonly Dictionary<string, HashSet<ushort>> _devNonces = new();
    /// <summary>
    /// Frames still being received. UpdateState processes each one once its End has passed.
    /// </summary>
    private readonly List<(LoraPacket Packet, double Rssi, double Snr, ILoraWanNodeLink Link)> _heard = new();
    /// <summary>
    /// Pending downlinks with their target DevAddr. PushQueued skips any device that already has
    /// one here.
    /// </summary>
    private readonly List<(LoraPacket Packet, uint DevAddr)> _scheduled = new();
    /// <summary>
    /// Keeps an unchanged downlinkHex from being queued again on every frame.
    /// </summary>
    private string _lastDownlinkHex = "";
    /// <summary>
    /// DevAddrs are handed out in order, one per accepted join. _appNonce is pre-incremented, so
    /// the first join gets 1.
    /// </summary>
    private uint _nextDevAddr = 0x26011A00, _appNonce;
    private double _nextBeacon = BeaconPeriod;

    public LoraWanGatewayDevice(ComponentInstance component)
    {
        Component = component;
        // Gives the parameter as trimmed invariant-culture text, or "" when it is missing.
        string Text(string key) => component.Parameters.TryGetValue(key, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
        byte[]? Hex(string key, int length)
        {
            // Returns null when the text is not hex or has the wrong length. A 15-byte appKey
            // therefore falls back to the default AppKey.
            try { return LoraWanCrypto.FromHex(Text(key)) is { } b && b.Length == length ? b : null; }
            catch (FormatException) { return null; }
        }
        var region = LoraWanRegion.Parse(Text("region"));
        // Any negative txPowerDbm, including the default of -1, selects the region's gateway EIRP.
        double power = MnaSolver.Param(component, "txPowerDbm", -1);
        Gateway = new LoraWanGateway
        {
            Id = component.Id, Region = region, AppKey = Hex("appKey", 16) ?? new LoraWanGateway().AppKey, JoinEui = Hex("joinEui", 8),
            AntennaGainDbi = MnaSolver.Param(component, "antennaGainDbi", 3.0), TxPowerDbm = power >= 0 ? power : region.GatewayEirpDbm,
            IsPowered = () => Powered,
        };
        Adr = MnaSolver.Param(component, "adr", 1) != 0;
        // At least one uplink of SNR history, whatever the parameter says.
        AdrHistory = Math.Max(1, (int)MnaSolver.Param(component, "adrHistory", 20));
        AdrMarginDb = MnaSolver.Param(component, "adrMarginDb", 10.0);
        // A value of 0 turns DevStatusReq polling off.
        DevStatusEvery = (int)MnaSolver.Param(component, "devStatusEvery", 0);
        // An ABP session is installed only when all three values parse at their exact lengths. The
        // DevAddr is read big-endian, in the order it is typed.
        if (Hex("abpDevAddr", 4) is { } addr && Hex("abpNwkSKey", 16) is { } nwk && Hex("abpAppSKey", 16) is { } app)
        {
            Gateway.Abp = (BinaryPrimitives.ReadUInt32BigEndian(addr), nwk, app);
            // This lets data frames from the pre-provisioned device pass without a join.
            _sessions[Gateway.Abp.Value.DevAddr] = new LoraWanSession { DevAddr = Gateway.Abp.Value.DevAddr, NwkSKey = nwk, AppSKey = app };
        }
        // Applies the live settings, and any initial downlinkHex, before the first step.
        BeginFrame();
    }

    public ComponentInstance Component { get; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }
    public LoraWanGateway Gateway { get; }
    public bool Powered { get; private set; }
    public bool Adr { get; }
    public int AdrHistory { get; }
    public double AdrMarginDb { get; }
    public int DevStatusEvery { get; }

    /// <summary>Application uplinks as the network server delivered them, oldest first.</summary>
    public List<LoraWanUplinkRecord> Received { get; } = new();

    /// <summary>Application downlinks waiting for their device's next chance to receive.</summary>
    public Queue<LoraWanQueuedDownlink> Queued { get; } = new();

    public IReadOnlyDictionary<uint, LoraWanSession> Sessions => _sessions;

    /// <summary>Live settings: the distance, the backhaul and a new downlinkHex, which queues a downlink.</summary>
    public override void BeginFrame()
    {
        // The current distance is the default, so a missing parameter keeps it.
        Gateway.DistanceMeters = MnaSolver.Param(Component, "distanceM", Gateway.DistanceMeters);
        Gateway.Backhaul = MnaSolver.Param(Component, "backhaul", 1) != 0;
        string hex = Component.Parameters.TryGetValue("downlinkHex", out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
        // Clearing the text stores "" without queueing anything. Entering the same hex again later
        // therefore queues it again.
        if (hex == _lastDownlinkHex) return;
        _lastDownlinkHex = hex;
        try
        {
            // The port is clamped to 1..223, so 0 becomes 1 and 300 becomes 223.
            if (hex.Length > 0)
                Queued.Enqueue(new LoraWanQueuedDownlink((int)Math.Clamp(MnaSolver.Param(Component, "downlinkPort", 1), 1, 223),
                    LoraWanCrypto.FromHex(hex), MnaSolver.Param(Component, "downlinkConfirmed", 0) != 0));
        }
        catch (FormatException)
        {
            // _lastDownlinkHex has already been updated, so bad text is warned about once, not on
            // every frame.
            AppLogService.Instance.LogWarning($"{Gateway.Id}: downlinkHex \"{hex}\" is not hex", "LoRaWAN");
        }
    }

    /// <summary>
    /// Loads the supply with 0.06 S, which is 0.3 A at 5 V.
    /// </summary>
    public override void Stamp(double[,] A, double[] b, double dt) => StampConductance(A, NodeVcc, NodeGnd, 0.3 / 5.0);

    public override void UpdateState(double[] solution, double dt)
    {
        Powered = Volt(solution, NodeVcc) - Volt(solution, NodeGnd) > 4.0;
        if (!Powered)
        {
            // Losing power drops frames in flight and pending downlinks. Sessions and the
            // application queue are kept.
            _heard.Clear();
            _scheduled.Clear();
            return;
        }
        // Iterates over a snapshot, because the loop removes entries from _heard.
        foreach (var h in _heard.Where(h => h.Packet.End <= Now).ToList())
        {
            _heard.Remove(h);
            Process(h.Packet, h.Rssi, h.Snr, h.Link);
        }
        // At most one beacon per step. If a step jumps several periods, the missed beacons follow
        // one per step.
        if (Now >= _nextBeacon)
        {
            var rate = Gateway.Region.DataRates[Gateway.Region.PingSlotDataRate];
            var beacon = new byte[17];
            // The beacon's time field is the scheduled beacon time in whole seconds, little-endian
            // at bytes 2..5.
            BinaryPrimitives.WriteUInt32LittleEndian(beacon.AsSpan(2), (uint)_nextBeacon);
            new LoraPacket(_nextBeacon, Gateway.Region.Rx2FrequencyMHz, rate.Sf, rate.BandwidthHz, Gateway.TxPowerDbm,
                Gateway.DistanceMeters, LoraWanSync, false, beacon, this, 10, false).Send(Owner);
            Gateway.Beacons++;
            _nextBeacon += BeaconPeriod;
        }
        // Without backhaul the network server is cut off, so nothing queued is pushed.
        if (Gateway.Backhaul) PushQueued();
        foreach (var s in _scheduled.Where(s => s.Packet.Start <= Now).ToList())
        {
            _scheduled.Remove(s);
            s.Packet.Send(Owner);
            Gateway.Downlinks++;
        }
    }

    /// <summary>
    /// Rejects inverted-IQ frames, so downlinks from gateways (this one schedules its own with IQ
    /// inverted) are never taken as uplinks. A sender that is not a LoRaWAN node gets a
    /// RawNodeLink, built from the region and the packet's distance.
    /// </summary>
    public void Hear(LoraPacket p)
    {
        var region = Gateway.Region;
        if (!Gateway.IsPowered() || p.SyncWord != LoraWanSync || p.InvertIq || !region.IsUplinkFrequency(p.FrequencyMHz) || DataRateOf(p) < 0) return;
        var (rssi, snr, heard) = p.At(Gateway.AntennaGainDbi, Gateway.NoiseFigureDb, Gateway.DistanceMeters);
        if (!heard) return;
        var link = p.Sender as ILoraWanNodeLink ?? new RawNodeLink { Region = region, DistanceMeters = p.DistanceM };
        _heard.Add((p, rssi, snr, link));
    }

    /// <summary>
    /// Returns the first uplink data rate whose SF matches and whose bandwidth is within 1 Hz, or
    /// -1 when none does.
    /// </summary>
    private int DataRateOf(LoraPacket p)
    {
        var rates = Gateway.Region.DataRates;
        for (int dr = 0; dr <= Gateway.Region.MaxUplinkDataRate && dr < rates.Count; dr++)
            if (rates[dr].Valid && rates[dr].Sf == p.Sf && Math.Abs(rates[dr].BandwidthHz - p.BandwidthHz) < 1) return dr;
        return -1;
    }

    private void Process(LoraPacket p, double rssi, double snr, ILoraWanNodeLink link)
    {
        // Counts and RSSI cover every frame heard, even when the backhaul is down.
        Gateway.FramesHeard++;
        Gateway.LastRssiDbm = rssi;
        Gateway.LastSnrDb = snr;
        if (!Gateway.Backhaul) return;
        byte[] phy = p.Payload;
        // The MHDR's top three bits give the type. 23 bytes is a whole join request (1+8+8+2+4).
        // 12 bytes is the smallest data frame (MHDR, DevAddr, FCtrl, FCnt and MIC).
        int type = phy.Length > 0 ? phy[0] >> 5 : -1;
        if (type == 0 && phy.Length == 23) JoinRequest(p, phy, link);
        else if (type is 2 or 4 && phy.Length >= 12) DataUp(p, phy, rssi, snr, link);
    }

    private void JoinRequest(LoraPacket p, byte[] phy, ILoraWanNodeLink link)
    {
        // EUIs travel little-endian and are reversed into the order they are configured in.
        byte[] joinEui = phy[1..9].Reverse().ToArray(), devEui = phy[9..17].Reverse().ToArray();
        ushort devNonce = BinaryPrimitives.ReadUInt16LittleEndian(phy.AsSpan(17));
        string who = LoraWanCrypto.ToHex(devEui);
        string? refused = null;
        // The nonce is recorded only after the JoinEUI and MIC checks pass, so a rejected request
        // uses up no nonce.
        if (Gateway.JoinEui is { } want && !want.AsSpan().SequenceEqual(joinEui)) refused = "another JoinEUI";
        else if (!LoraWanCrypto.JoinMic(Gateway.AppKey, phy.AsSpan(0, 19)).AsSpan().SequenceEqual(phy.AsSpan(19)))
        {
            Gateway.BadMic++;
            refused = "bad MIC (another AppKey)";
        }
        else if (!(_devNonces.TryGetValue(who, out var nonces) ? nonces : _devNonces[who] = new()).Add(devNonce))
        {
            Gateway.Replays++;
            refused = $"DevNonce {devNonce:X4} used before";
        }
        if (refused is not null)
        {
            Gateway.JoinsRejected++;
            AppLogService.Instance.LogWarning($"{Gateway.Id}: join of {who} rejected: {refused}", "LoRaWAN");
            return;
        }

        uint addr = _nextDevAddr++;
        // On a little-endian host these are the counter's low three bytes.
        var appNonce = BitConverter.GetBytes(++_appNonce)[..3];
        var (nwk, app) = LoraWanCrypto.SessionKeys(Gateway.AppKey, appNonce, NetId, devNonce);
        // Keeps only the newest DevAddr per device, so frames under its old address count as
        // unknown.
        foreach (var old in _sessions.Where(s => s.Value.DevEui.AsSpan().SequenceEqual(devEui)).Select(s => s.Key).ToList()) _sessions.Remove(old);
        _sessions[addr] = new LoraWanSession { DevEui = devEui, DevAddr = addr, NwkSKey = nwk, AppSKey = app, LastGateway = Gateway };
        _links[addr] = link;
        _classB.Remove(addr);
        Gateway.Joins++;
        Gateway.LastDevAddr = addr;
        AppLogService.Instance.LogInfo($"{Gateway.Id}: join of {who} accepted as {addr:X8}", "LoRaWAN");

        // The accept is MHDR, AppNonce, NetID, DevAddr, DLSettings (RX1 offset in bits 4..6, RX2
        // rate in the low nibble), RxDelay and MIC. After the MHDR that is 3+3+4+1+1+4 = 16 bytes,
        // exactly one AES block.
        var accept = new List<byte> { 0x20 };
        accept.AddRange(appNonce);
        accept.AddRange(NetId);
        accept.AddRange(BitConverter.GetBytes(addr));
        accept.Add((byte)((link.Rx1DrOffset & 7) << 4 | (Gateway.Region.Rx2DataRate & 0x0F)));
        accept.Add((byte)Math.Clamp(link.Rx1DelaySeconds, 1, 15));
        accept.AddRange(LoraWanCrypto.JoinMic(Gateway.AppKey, accept.ToArray()));
        byte[] phyDown = [0x20, .. LoraWanCrypto.EncryptJoinAccept(Gateway.AppKey, accept.Skip(1).ToArray())];
        // Join accepts use a fixed 5 s delay, not the node's RX1 delay.
        ScheduleAnswer(p, link, phyDown, 5.0, addr);
    }

    private void DataUp(LoraPacket p, byte[] phy, double rssi, double snr, ILoraWanNodeLink link)
    {
        uint addr = BinaryPrimitives.ReadUInt32LittleEndian(phy.AsSpan(1));
        if (!_sessions.TryGetValue(addr, out var s))
        {
            Gateway.UnknownDevices++;
            return;
        }
        // FOpts length is the low nibble of FCtrl, and the MIC starts at end. A frame whose FOpts
        // would reach into the MIC is dropped.
        int fctrl = phy[5], foptsLen = fctrl & 0x0F, end = phy.Length - 4;
        if (8 + foptsLen > end) return;
        // The high 16 bits come from the last counter and the low 16 bits from the frame. A result
        // more than 0x8000 below the last is taken as wrapped: last 0x1FFF0 and frame 0x0005 give
        // 0x10005, which becomes 0x20005.
        long fcnt = (s.LastFCntUp < 0 ? 0 : s.LastFCntUp & ~0xFFFFL) | BinaryPrimitives.ReadUInt16LittleEndian(phy.AsSpan(6));
        if (s.LastFCntUp >= 0 && fcnt < s.LastFCntUp - 0x8000) fcnt += 0x10000;
        // The MIC is checked first, so only authentic frames reach the replay check and update the
        // counters.
        if (!LoraWanCrypto.DataMic(s.NwkSKey, true, addr, (uint)fcnt, phy.AsSpan(0, end)).AsSpan().SequenceEqual(phy.AsSpan(end)))
        {
            Gateway.BadMic++;
            AppLogService.Instance.LogWarning($"{Gateway.Id}: frame from {addr:X8} dropped: bad MIC", "LoRaWAN");
            return;
        }
        if (fcnt <= s.LastFCntUp)
        {
            Gateway.Replays++;
            AppLogService.Instance.LogWarning($"{Gateway.Id}: frame from {addr:X8} dropped: counter {fcnt} replayed (last {s.LastFCntUp})", "LoRaWAN");
            return;
        }
        s.LastFCntUp = fcnt;
        s.LastGateway = Gateway;
        _links[addr] = link;
        Gateway.Uplinks++;
        Gateway.LastDevAddr = addr;
        bool confirmed = phy[0] >> 5 == 4;
        int dr = DataRateOf(p);
        // ADR compares SNR against one spreading factor's limit, so a change of rate starts the
        // history afresh. Once it is full, the oldest entry is dropped.
        if (dr != s.DataRate) s.SnrHistory.Clear();
        s.DataRate = dr;
        s.SnrHistory.Add(snr);
        if (s.SnrHistory.Count > AdrHistory) s.SnrHistory.RemoveAt(0);
        if ((fctrl & 0x10) != 0) _classB.Add(addr);
        else _classB.Remove(addr);

        // FOpts commands are handled before the payload. A port 0 payload holds MAC commands
        // encrypted under the NwkSKey. Every other port uses the AppSKey.
        MacCommands(s, phy.AsSpan(8, foptsLen), snr, p.Sf);
        if (8 + foptsLen < end)
        {
            int port = phy[8 + foptsLen];
            var data = LoraWanCrypto.Cipher(port == 0 ? s.NwkSKey : s.AppSKey, true, addr, (uint)fcnt, phy[(9 + foptsLen)..end]);
            if (port == 0) MacCommands(s, data, snr, p.Sf);
            else
            {
                Gateway.LastFPort = port;
                Gateway.LastPayloadLength = data.Length;
                var rec = new LoraWanUplinkRecord(Now, addr, port, data, (uint)fcnt, confirmed, rssi, snr, p.Sf, p.FrequencyMHz, Gateway.Id);
                Received.Add(rec);
                AppLogService.Instance.LogInfo(FormattableString.Invariant(
                    $"{Gateway.Id}: {addr:X8} #{fcnt} port {port}: {rec.PayloadHex} \"{rec.PayloadAscii}\" ({rssi:0} dBm, SNR {snr:0.0} dB, SF{p.Sf})"), "LoRaWAN");
            }
        }

        // ADR runs only when it is enabled and the uplink sets the ADR bit 0x80.
        if (Adr && (fctrl & 0x80) != 0) AdaptDataRate(s);
        s.UplinksSinceDevStatus++;
        if (DevStatusEvery > 0 && s.UplinksSinceDevStatus >= DevStatusEvery)
        {
            s.MacDown.Add([0x06]);
            s.UplinksSinceDevStatus = 0;
        }
        var app = TakeQueued(addr);
        // A reply is sent only when there is something to say: an ACK, MAC commands or an
        // application downlink.
        if (confirmed || s.MacDown.Count > 0 || app is not null) ScheduleAnswer(p, link, DataDown(s, app, confirmed), link.Rx1DelaySeconds, addr);
    }

    /// <summary>The device's MAC answers and requests: LinkCheckReq, LinkADRAns, DevStatusAns, PingSlotInfoReq.</summary>
    private void MacCommands(LoraWanSession s, ReadOnlySpan<byte> c, double snr, int sf)
    {
        for (int i = 0; i < c.Length;)
        {
            switch (c[i])
            {
                case 0x02:
                    // LinkCheckAns carries the margin above the demodulation limit and a gateway
                    // count of 1. An SNR of -5 dB against a -20 dB limit gives 15.
                    s.MacDown.Add([0x02, (byte)Math.Clamp(Math.Round(snr - LoraLinkBudget.SnrLimitDb(sf)), 0, 254), 1]);
                    i += 1;
                    break;
                case 0x03 when i + 1 < c.Length:
                    s.LastAdrStatus = c[i + 1];
                    // The pending rate and power are adopted only when all three ack bits are set.
                    // The request is dropped either way, so ADR can try again.
                    if ((c[i + 1] & 7) == 7 && s.PendingAdr is { } adr)
                    {
                        (s.DataRate, s.TxPowerIndex) = adr;
                        s.AdrAcks++;
                    }
                    s.PendingAdr = null;
                    i += 2;
                    break;
                case 0x06 when i + 2 < c.Length:
                    s.BatteryLevel = c[i + 1];
                    // The 6-bit signed margin is sign-extended by shifting it into the top of an
                    // sbyte and back: 0x3F becomes -1.
                    s.DeviceMarginDb = (sbyte)(c[i + 2] << 2) >> 2;
                    i += 3;
                    break;
                case 0x10 when i + 1 < c.Length:
                    _pingPeriodicity[s.DevAddr] = c[i + 1] & 7;
                    s.MacDown.Add([0x10]);
                    i += 2;
                    break;
                // Parsing stops at an unknown or truncated command, since the length of what
                // follows is then unknown.
                default:
                    return;
            }
        }
    }

    /// <summary>
    /// ADR over the best SNR of the last uplinks: each 3 dB of margin above the spreading factor's
    /// limit and the install margin buys one step — a faster data rate first, then less power; a
    /// shortfall raises the power back.
    /// </summary>
    private void AdaptDataRate(LoraWanSession s)
    {
        var region = Gateway.Region;
        // Waits for the answer to an earlier request, a full history and a known data rate.
        if (s.PendingAdr is not null || s.SnrHistory.Count < AdrHistory || s.DataRate < 0) return;
        double margin = s.SnrHistory.Max() - LoraLinkBudget.SnrLimitDb(region.DataRates[s.DataRate].Sf) - AdrMarginDb;
        // Margin 12 dB gives four steps. From DR2, with a highest ADR rate of DR5, three steps go
        // to the rate and one takes the power index from 0 to 1. Margin -4 gives -2 steps, which
        // lower the power index by two, but not below 0.
        int steps = (int)Math.Floor(margin / 3), dr = s.DataRate, power = s.TxPowerIndex;
        for (; steps > 0 && dr < region.MaxAdrDataRate; steps--) dr++;
        for (; steps > 0 && power < 3; steps--) power++;
        for (; steps < 0 && power > 0; steps++) power--;
        if (dr == s.DataRate && power == s.TxPowerIndex) return;
        // Enables the first channels: with 8 default channels the mask is 0x00FF. The last byte
        // asks for one transmission.
        int mask = (1 << Math.Min(16, region.DefaultChannelCount)) - 1;
        s.MacDown.Add([0x03, (byte)(dr << 4 | power), (byte)mask, (byte)(mask >> 8), 0x01]);
        s.PendingAdr = (dr, power);
        s.AdrRequests++;
        // The next decision is then based only on SNRs heard after this request.
        s.SnrHistory.Clear();
    }

    private LoraWanQueuedDownlink? TakeQueued(uint addr)
    {
        // Only the head of the queue is considered. A downlink bound to another DevAddr stays at
        // the head until that device takes it.
        if (!Queued.TryPeek(out var q) || (q.DevAddr is { } only && only != addr)) return null;
        return Queued.Dequeue();
    }

    /// <summary>A data downlink: the waiting MAC commands in FOpts, the ACK bit, and the application payload if any.</summary>
    private static byte[] DataDown(LoraWanSession s, LoraWanQueuedDownlink? app, bool ack)
    {
        var fopts = new List<byte>();
        // FOpts takes whole commands in order, up to 15 bytes. The rest wait for a later downlink.
        while (s.MacDown.Count > 0 && fopts.Count + s.MacDown[0].Length <= 15)
        {
            fopts.AddRange(s.MacDown[0]);
            s.MacDown.RemoveAt(0);
        }
        uint fcnt = s.FCntDown++;
        // The MHDR is 0xA0 for a confirmed downlink and 0x60 for an unconfirmed one. FCtrl carries
        // the ACK bit 0x20 and the FOpts length. Only the low 16 bits of the counter are sent.
        var m = new List<byte> { (byte)(app?.Confirmed == true ? 0xA0 : 0x60) };
        m.AddRange(BitConverter.GetBytes(s.DevAddr));
        m.Add((byte)((ack ? 0x20 : 0) | fopts.Count));
        m.Add((byte)fcnt);
        m.Add((byte)(fcnt >> 8));
        m.AddRange(fopts);
        if (app is not null)
        {
            m.Add((byte)app.Port);
            m.AddRange(LoraWanCrypto.Cipher(s.AppSKey, false, s.DevAddr, fcnt, app.Payload));
        }
        // The MIC covers the whole frame, computed under the NwkSKey in the downlink direction.
        m.AddRange(LoraWanCrypto.DataMic(s.NwkSKey, false, s.DevAddr, fcnt, m.ToArray()));
        return m.ToArray();
    }

    /// <summary>
    /// The answer to an uplink goes out the receive delay after it ended: in RX1 (the region's
    /// channel and offset for the uplink) when the node would hear it there, else in RX2.
    /// </summary>
    private void ScheduleAnswer(LoraPacket up, ILoraWanNodeLink link, byte[] phy, double delay, uint addr)
    {
        var region = Gateway.Region;
        // The index of the uplink's channel, or 0 when no channel frequency is within 1e-4 MHz of
        // it.
        int channel = Enumerable.Range(0, region.UplinkChannelCount).FirstOrDefault(i => Math.Abs(region.UplinkFrequencyMHz(i) - up.FrequencyMHz) < 1e-4);
        var (f1, dr1) = region.Rx1(channel, DataRateOf(up), link.Rx1DrOffset);
        var plan = Plan(link, phy, 1, delay, f1, dr1);
        // Below the demodulation limit in RX1, the reply moves to RX2, one second later, on the
        // region's RX2 frequency and rate.
        if (plan.SnrDb < LoraLinkBudget.SnrLimitDb(plan.Sf)) plan = Plan(link, phy, 2, delay + 1, region.Rx2FrequencyMHz, region.Rx2DataRate);
        Schedule(up.End + plan.DelaySeconds, plan, addr);
    }

    private LoraWanDownlink Plan(ILoraWanNodeLink link, byte[] phy, int window, double delay, double frequencyMHz, int dataRate)
    {
        var rate = Gateway.Region.DataRates[dataRate];
        // The budget uses the longer of the gateway's and the node's distances. Air time is worked
        // out without a CRC, as downlinks carry none.
        double distance = Math.Max(Gateway.DistanceMeters, link.DistanceMeters);
        var (rssi, snr) = LoraLinkBudget.Link(Gateway.TxPowerDbm, distance, frequencyMHz, link.AntennaGainDbi, rate.BandwidthHz, link.NoiseFigureDb);
        return new LoraWanDownlink
        {
            DelaySeconds = delay, Window = window, FrequencyMHz = frequencyMHz, DataRate = dataRate, Sf = rate.Sf, BandwidthHz = rate.BandwidthHz,
            AirTimeSeconds = LoraLinkBudget.TimeOnAirSeconds(rate.Sf, rate.BandwidthHz, phy.Length, crc: false),
            RssiDbm = rssi, SnrDb = snr, GatewayEirpDbm = Gateway.TxPowerDbm, GatewayDistanceM = distance, Phy = phy,
        };
    }

    /// <summary>
    /// Downlinks are sent with IQ inverted and without a CRC.
    /// </summary>
    private void Schedule(double start, LoraWanDownlink d, uint addr)
        => _scheduled.Add((new LoraPacket(start, d.FrequencyMHz, d.Sf, d.BandwidthHz, Gateway.TxPowerDbm, Gateway.DistanceMeters,
            LoraWanSync, true, d.Phy, this, Crc: false), addr));

    /// <summary>Queued downlinks for devices that listen without an uplink: class C now on RX2, class B at its next ping slot.</summary>
    private void PushQueued()
    {
        if (Queued.Count == 0) return;
        var region = Gateway.Region;
        foreach (var (addr, s) in _sessions)
        {
            // One pending downlink per device at a time, and only to devices whose link is known.
            if (_scheduled.Any(x => x.DevAddr == addr) || !_links.TryGetValue(addr, out var link)) continue;
            double start;
            int dr;
            if (link.DeviceClass == 'C') (start, dr) = (Now, region.Rx2DataRate);
            else if (_classB.Contains(addr) && Now >= BeaconPeriod)
            {
                // The start of the current beacon period: Now = 300 s gives 256 s. Slots are
                // searched in this period and the next, strictly more than 1 ms ahead.
                double beacon = BeaconPeriod * Math.Floor(Now / BeaconPeriod);
                int periodicity = _pingPeriodicity.GetValueOrDefault(addr);
                start = LoraWanNodeDevice.PingSlots(beacon, addr, periodicity).Concat(LoraWanNodeDevice.PingSlots(beacon + BeaconPeriod, addr, periodicity))
                    .First(t => t > Now + 1e-3);
                dr = region.PingSlotDataRate;
            }
            else continue;
            // The queue is taken only once a start time exists, so devices that cannot listen now
            // leave it untouched.
            if (TakeQueued(addr) is not { } app) continue;
            Schedule(start, Plan(link, DataDown(s, app, false), 0, 0, region.Rx2FrequencyMHz, dr), addr);
        }
    }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        var g = Gateway;
        // Reports online only while powered with backhaul.
        telemetry[id + ".online"] = Powered && g.Backhaul ? 1 : 0;
        telemetry[id + ".framesHeard"] = g.FramesHeard;
        telemetry[id + ".joins"] = g.Joins;
        telemetry[id + ".joinsRejected"] = g.JoinsRejected;
        telemetry[id + ".uplinks"] = g.Uplinks;
        telemetry[id + ".downlinks"] = g.Downlinks;
        telemetry[id + ".beacons"] = g.Beacons;
        telemetry[id + ".badMic"] = g.BadMic;
        telemetry[id + ".replays"] = g.Replays;
        telemetry[id + ".unknownDevices"] = g.UnknownDevices;
        telemetry[id + ".lastFPort"] = g.LastFPort;
        telemetry[id + ".lastPayloadBytes"] = g.LastPayloadLength;
        // RSSI and SNR are left out while the last RSSI is NaN.
        if (double.IsNaN(g.LastRssiDbm)) return;
        telemetry[id + ".rssiDbm"] = g.LastRssiDbm;
        telemetry[id + ".snrDb"] = g.LastSnrDb;
    }
}
