/*
 * Turns AT text lines from the host into actions on the LoRaWAN MAC it inherits, and runs a
 * separate peer-to-peer radio path when P2P mode is on. Command parses each line, changes settings
 * or starts a join, send or P2P transfer, and answers at once through Reply. Hear collects
 * matching P2P packets into a queue while a receive window is open. Tick later reports finished
 * transmissions, received packets and window timeouts as +EVT lines. The MAC callbacks at the end
 * turn join, send, downlink, link-check and beacon results into +EVT lines.
 */
using System.Globalization;
using Bastion.Simulation.Noise;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A RAK3172 module: the LoRaWAN MAC behind its AT command set (AT+XXX=value sets, AT+XXX=?
/// reads, answers end in OK or an AT_ error, results come later as +EVT: lines), device classes
/// A / B / C, and the raw peer-to-peer mode (AT+NWM=0) whose packets reach other modules and
/// SX1276 radios on the sheet with the private sync word.
/// </summary>
public sealed class Rak3172Device : LoraWanNodeDevice
{
    private const byte PrivateSync = 0x12;

    /// <summary>
    /// P2P packets that have been heard but are still on air; each stays here until its End time
    /// passes and Tick reports it.
    /// </summary>
    private readonly List<(LoraPacket Packet, double Rssi, double Snr)> _p2pHeard = new();
    private bool _confirm, _p2p, _p2pOnce;
    /// <summary>
    /// NaN means idle for both fields; _listenUntil is PositiveInfinity while listening
    /// continuously.
    /// </summary>
    private double _p2pTxEnd = double.NaN, _listenUntil = double.NaN;
    private long _p2pFrequencyHz = 868_000_000;
    private int _p2pSf = 7, _p2pBandwidthKhz = 125, _p2pCodingRate, _p2pPreamble = 8, _p2pPowerDbm = 14;

    /// <summary>
    /// Only the P2P queue and timers are cleared here; the P2P mode flag, confirm flag and radio
    /// settings of this class survive a restart.
    /// </summary>
    protected override void Restart()
    {
        base.Restart();
        _p2pHeard.Clear();
        _p2pTxEnd = _listenUntil = double.NaN;
    }

    protected override void Command(string line)
    {
        int eq = line.IndexOf('=');
        // The command name is upper-cased but the argument is not, so "at+dr=?" gives cmd "AT+DR"
        // and arg "?".
        string cmd = (eq < 0 ? line : line[..eq]).Trim().ToUpperInvariant(), arg = eq < 0 ? "" : line[(eq + 1)..].Trim();
        // A line with no '=' is neither read nor set, so a bare "AT+JOIN" falls through to the
        // join branches below.
        bool read = arg == "?", set = eq >= 0 && !read;
        var ci = CultureInfo.InvariantCulture;

        // Prints the value with the invariant culture, as "AT+DR=3", followed by OK.
        void Value(object v) { Reply($"{cmd}={Convert.ToString(v, ci)}"); Reply("OK"); }
        void Done(bool ok) => Reply(ok ? "OK" : "AT_PARAM_ERROR");
        // Both bounds are inclusive.
        bool Int(int min, int max, out int v) => int.TryParse(arg, NumberStyles.Integer, ci, out v) && v >= min && v <= max;
        // A read prints the bytes as hex; a set stores them only when TryHex yields bytes for the
        // given length, and otherwise answers AT_PARAM_ERROR.
        void Key(Func<byte[]> get, Action<byte[]> put, int length)
        {
            if (read) Value(LoraWanCrypto.ToHex(get()));
            else if (TryHex(arg, length) is { } b) { put(b); Done(true); }
            else Done(false);
        }
        void Flag(Func<bool> get, Action<bool> put)
        {
            if (read) Value(get() ? 1 : 0);
            else if (Int(0, 1, out int v)) { put(v == 1); Done(true); }
            else Done(false);
        }

        switch (cmd)
        {
            case "AT": Reply("OK"); break;
            case "ATZ": Restart(); break;
            case "AT+NJM":
                // A 1 selects OTAA; a 0 (ABP) counts as joined at once. Either change restarts the
                // uplink frame counter at 0.
                Flag(() => Otaa, v => { Otaa = v; Joined = !v; FCntUp = 0; });
                break;
            // Any form other than a read falls to the default case and answers AT_ERROR.
            case "AT+NJS" when read: Value(Joined ? 1 : 0); break;
            case "AT+DEVEUI": Key(() => DevEui, b => DevEui = b, 8); break;
            case "AT+APPEUI": Key(() => AppEui, b => AppEui = b, 8); break;
            case "AT+APPKEY": Key(() => AppKey, b => AppKey = b, 16); break;
            case "AT+NWKSKEY": Key(() => NwkSKey, b => NwkSKey = b, 16); break;
            case "AT+APPSKEY": Key(() => AppSKey, b => AppSKey = b, 16); break;
            case "AT+DEVADDR":
                // Reversing the BitConverter bytes prints the address most significant byte first
                // on a little-endian host; a set parses the same order, so "01020304" gives
                // 0x01020304.
                Key(() => BitConverter.GetBytes(DevAddr).Reverse().ToArray(), b => DevAddr = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]), 4);
                break;
            case "AT+BAND":
                if (read) Value(Region.BandCode);
                else if (Int(0, 12, out int band) && LoraWanRegion.All.FirstOrDefault(r => r.BandCode == band) is { } region) { SetRegion(region); Done(true); }
                else Done(false);
                break;
            case "AT+DR":
                if (read) Value(DataRate);
                else if (Int(0, 15, out int dr) && ValidDr(dr)) { DataRate = dr; Done(true); }
                else Done(false);
                break;
            case "AT+CFM": Flag(() => _confirm, v => _confirm = v); break;
            case "AT+ADR": Flag(() => Adr, v => Adr = v); break;
            case "AT+LINKCHECK":
                if (read) Value(LinkCheck);
                else if (Int(0, 2, out int lc)) { LinkCheck = lc; Done(true); }
                else Done(false);
                break;
            case "AT+PGSLOT":
                if (read) Value(PingSlotPeriodicity);
                else if (Int(0, 7, out int slot)) { PingSlotPeriodicity = slot; Done(true); }
                else Done(false);
                break;
            case "AT+CLASS":
                if (read) Value(DeviceClass);
                else if (arg.Length == 1 && SetClass(char.ToUpperInvariant(arg[0]))) Done(true);
                else Reply(Joined ? "AT_PARAM_ERROR" : "AT_NO_NETWORK_JOINED");
                break;
            case "AT+JOIN":
                if (_p2p) Reply("AT_MODE_NO_SUPPORT");
                else if (set && arg.StartsWith('0')) Reply("OK");
                else if (!Otaa) { Reply("OK"); Reply("+EVT:JOINED"); }
                else Reply(Join() switch { MacError.None => "OK", MacError.NoKeys => "AT_PARAM_ERROR", _ => "AT_BUSY_ERROR" });
                break;
            case "AT+SEND":
            {
                var parts = arg.Split(':');
                if (_p2p) { Reply("AT_MODE_NO_SUPPORT"); break; }
                // "AT+SEND=2:A1B2" gives port 2 and two data bytes; the port range is left for
                // Send to judge.
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, ci, out int port) || TryHex(parts[1], parts[1].Length / 2) is not { } data)
                {
                    Done(false);
                    break;
                }
                Reply(Send(port, data, _confirm) switch
                {
                    MacError.None => "OK", MacError.NotJoined => "AT_NO_NETWORK_JOINED", MacError.Length => "AT_PARAM_ERROR", _ => "AT_BUSY_ERROR",
                });
                break;
            }
            case "AT+NWM":
                // The register reads 1 for LoRaWAN and 0 for P2P, so the flag is stored inverted.
                // Switching mode also closes any open receive window.
                Flag(() => !_p2p, v => { _p2p = !v; _listenUntil = double.NaN; });
                break;
            case "AT+P2P":
            {
                if (read) { Value($"{_p2pFrequencyHz}:{_p2pSf}:{_p2pBandwidthKhz}:{_p2pCodingRate}:{_p2pPreamble}:{_p2pPowerDbm}"); break; }
                // A field that will not parse becomes -1, which fails every range check below. For
                // example, "868000000:7:125:0:8:14" passes.
                var f = arg.Split(':').Select(s => long.TryParse(s, NumberStyles.Integer, ci, out long v) ? v : -1).ToArray();
                // The settings are replaced only when all six fields pass their checks.
                bool ok = f.Length == 6 && f[0] is >= 150_000_000 and <= 960_000_000 && f[1] is >= 5 and <= 12
                          && f[2] is 125 or 250 or 500 && f[3] is >= 0 and <= 3 && f[4] is >= 2 and <= 65535 && f[5] is >= 5 and <= 22;
                if (ok) (_p2pFrequencyHz, _p2pSf, _p2pBandwidthKhz, _p2pCodingRate, _p2pPreamble, _p2pPowerDbm) = (f[0], (int)f[1], (int)f[2], (int)f[3], (int)f[4], (int)f[5]);
                Done(ok);
                break;
            }
            case "AT+PSEND":
                if (!_p2p) Reply("AT_MODE_NO_SUPPORT");
                else if (!double.IsNaN(_p2pTxEnd)) Reply("AT_BUSY_ERROR");
                else if (TryHex(arg, arg.Length / 2) is { Length: > 0 and <= 255 } payload)
                {
                    // Radiated power is the configured power plus the antenna gain; frequency is
                    // converted to MHz and bandwidth to Hz.
                    var p = new LoraPacket(Now, _p2pFrequencyHz / 1e6, _p2pSf, _p2pBandwidthKhz * 1e3, _p2pPowerDbm + AntennaGainDbi,
                        DistanceMeters, PrivateSync, false, payload, this, _p2pPreamble);
                    p.Send(Owner);
                    _p2pTxEnd = p.End;
                    // Transmitting ends any receive window.
                    _listenUntil = double.NaN;
                    Reply("OK");
                }
                else Done(false);
                break;
            case "AT+PRECV":
                if (!_p2p) Reply("AT_MODE_NO_SUPPORT");
                else if (Int(0, 65535, out int ms))
                {
                    _p2pOnce = ms == 65534;
                    // 0 stops listening, 65534 listens until the first packet, 65535 listens with
                    // no end, and any other value opens a window, so 3000 listens for 3 s.
                    _listenUntil = ms == 0 ? double.NaN : ms >= 65534 ? double.PositiveInfinity : Now + ms / 1000.0;
                    Done(true);
                }
                else Done(false);
                break;
            default:
                Reply("AT_ERROR");
                break;
        }
    }

    public override void Hear(LoraPacket p)
    {
        if (!_p2p) { base.Hear(p); return; }
        // Comparisons with NaN are false, so when no window is open the negated test rejects the
        // packet. Packets that arrive while this module is transmitting are also dropped.
        if (!Powered || !double.IsNaN(_p2pTxEnd) || !(Now <= _listenUntil)
            || !p.Matches(_p2pFrequencyHz / 1e6, _p2pSf, _p2pBandwidthKhz * 1e3, PrivateSync, false)) return;
        var (rssi, snr, heard) = p.At(AntennaGainDbi, NoiseFigureDb, DistanceMeters);
        if (heard) _p2pHeard.Add((p, rssi, snr));
    }

    /// <summary>Peer-to-peer: the end of a transmission, packets received, and the end of a receive window.</summary>
    protected override void Tick()
    {
        // Fires only while a transmission is pending, because Now >= NaN is false.
        if (Now >= _p2pTxEnd)
        {
            _p2pTxEnd = double.NaN;
            Reply("+EVT:TXP2P DONE");
        }
        // ToList takes a copy so entries can be removed while looping. In once mode the window
        // closes on the first delivery, but packets already queued are still reported.
        foreach (var h in _p2pHeard.Where(h => h.Packet.End <= Now).ToList())
        {
            _p2pHeard.Remove(h);
            Reply(FormattableString.Invariant($"+EVT:RXP2P:{h.Rssi:0}:{h.Snr:0}:{LoraWanCrypto.ToHex(h.Packet.Payload)}"));
            if (_p2pOnce) _listenUntil = double.NaN;
        }
        // No timeout is reported while packets are pending, none after a once-mode delivery has
        // set NaN, and none for an infinite window.
        if (Now > _listenUntil && _p2pHeard.Count == 0)
        {
            _listenUntil = double.NaN;
            Reply("+EVT:RXP2P RECEIVE TIMEOUT");
        }
    }

    protected override void OnJoined(bool accepted) => Reply(accepted ? "+EVT:JOINED" : "+EVT:JOIN_FAILED_RX_TIMEOUT");

    protected override void OnSent(bool confirmed, bool acknowledged)
        => Reply(!confirmed ? "+EVT:TX_DONE" : acknowledged ? "+EVT:SEND_CONFIRMED_OK" : "+EVT:SEND_CONFIRMED_FAILED(4)");

    protected override void OnDownlink(string window, int port, byte[] data, double rssi, double snr)
        => Reply(FormattableString.Invariant($"+EVT:RX_{window}:{rssi:0}:{snr:0}:UNICAST:{port}:{LoraWanCrypto.ToHex(data)}"));

    protected override void OnLinkCheck(int marginDb, int gateways) => Reply(FormattableString.Invariant($"+EVT:LINKCHECK:{marginDb},{gateways}"));

    protected override void OnBeaconLocked() => Reply("+EVT:BEACON_LOCKED");
}
