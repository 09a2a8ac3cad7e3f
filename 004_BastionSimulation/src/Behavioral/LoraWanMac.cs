namespace Bastion.Simulation.Behavioral;

/// <summary>Per-device session state the gateway keeps, as a network server does. ABP devices are
/// configured up front; OTAA devices get one after a successful join-accept.</summary>
public sealed class LoraWanSession
{
    public byte[] DevEui { get; init; } = new byte[8];
    public uint DevAddr { get; init; }
    public byte[] NwkSKey { get; init; } = new byte[16];
    public byte[] AppSKey { get; init; } = new byte[16];
    /// <summary>Highest uplink counter accepted — for replay protection. -1 until the first frame.</summary>
    public long LastFCntUp { get; set; } = -1;
    public uint FCntDown { get; set; }
    /// <summary>Current data rate the device is transmitting at. -1 until the first uplink.</summary>
    public int DataRate { get; set; } = -1;
    /// <summary>SNR of recent uplinks at the current rate — what the ADR algorithm averages.</summary>
    public List<double> SnrHistory { get; } = new();
    /// <summary>0..3, 0 = max power. What the gateway last commanded with LinkADRReq.</summary>
    public int TxPowerIndex { get; set; }
    /// <summary>A commanded data-rate/power change the gateway has sent but the device hasn't
    /// answered yet — applied only once its LinkADRAns confirms.</summary>
    public (int DataRate, int TxPowerIndex)? PendingAdr { get; set; }
    /// <summary>Commands waiting for the device's next uplink — LoRaWAN's receive windows only
    /// open behind one.</summary>
    public List<byte[]> MacDown { get; } = new();
    /// <summary>
    /// Starts at -1, meaning no LinkADRAns status has been recorded yet.
    /// </summary>
    public int LastAdrStatus { get; set; } = -1;
    /// <summary>ADR commands sent and answered.</summary>
    public int AdrRequests { get; set; }
    /// <summary>
    /// Count of LinkADRReq commands the device confirmed; compare with AdrRequests for the
    /// unanswered ones.
    /// </summary>
    public int AdrAcks { get; set; }
    /// <summary>Battery 0..254, where 0 is on external power and 255 is "can't measure" — what
    /// DevStatusAns reports. -1 until the first status query comes back.</summary>
    public int BatteryLevel { get; set; } = -1;
    /// <summary>
    /// Last margin reported with DevStatusAns; it stays 0 until a status answer arrives.
    /// </summary>
    public int DeviceMarginDb { get; set; }
    /// <summary>Uplinks since the last DevStatusReq.</summary>
    public int UplinksSinceDevStatus { get; set; }
    /// <summary>Which gateway this device was last handled by.</summary>
    public LoraWanGateway? LastGateway { get; set; }
}

/// <summary>One decoded uplink as the gateway delivers it to the application.</summary>
/// <param name="Sf">Spreading factor it was received on.</param>
public sealed record LoraWanUplinkRecord(
    double Time, uint DevAddr, int FPort, byte[] Payload, uint FCnt,
    bool Confirmed, double RssiDbm, double SnrDb, int Sf, double FreqMHz, string Gateway)
{
    public string PayloadHex => LoraWanCrypto.ToHex(Payload);
    /// <summary>
    /// Bytes 32 to 126 show as printable ASCII, and anything else shows as '.', so the string
    /// always has one character per payload byte.
    /// </summary>
    public string PayloadAscii => new(Payload.Select(b => b is >= 32 and < 127 ? (char)b : '.').ToArray());
}

/// <summary>One downlink: the receive window it went out in, how it was transmitted, and how
/// it was received.</summary>
public sealed class LoraWanDownlink
{
    public double DelaySeconds { get; init; }
    /// <summary>1 (RX1) or 2 (RX2) — which receive window it reached the node in.</summary>
    public int Window { get; init; }
    public double FrequencyMHz { get; init; }
    public int DataRate { get; init; }
    public int Sf { get; init; }
    public double BandwidthHz { get; init; }
    public double AirTimeSeconds { get; init; }
    public double RssiDbm { get; init; }
    public double SnrDb { get; init; }
    public double GatewayEirpDbm { get; init; }
    public double GatewayDistanceM { get; init; }
    public byte[] Phy { get; init; } = Array.Empty<byte>();
}

/// <summary>One downlink the application has asked the gateway to send to a class A node: a port and
/// an application payload, optionally for a specific device.</summary>
public sealed record LoraWanQueuedDownlink(int Port, byte[] Payload, bool Confirmed, uint? DevAddr = null);

/// <summary>A station's LoRa gateway: its radio settings, keys, power state and traffic counters.</summary>
public sealed class LoraWanGateway
{
    /// <summary>Carried on every LoraWanUplinkRecord to show which gateway heard each uplink.</summary>
    public string Id { get; init; } = "GW";
    public LoraWanRegion Region { get; set; } = LoraWanRegion.Eu868;
    /// <summary>Root key the gateway joins OTAA devices with. A well-known test root key until
    /// one is configured.</summary>
    public byte[] AppKey { get; set; } = LoraWanCrypto.FromHex("2B96DC16D895EAC5D16AA9E46EF442DD");
    /// <summary>A gateway in a station turns off with its integration: a powered-down radio
    /// hears nothing.</summary>
    public Func<bool> IsPowered { get; set; } = () => true;
    public double DistanceMeters { get; set; } = 500.0;
    public double AntennaGainDbi { get; set; } = 3.0;
    public double NoiseFigureDb { get; set; } = 6.0;
    public double TxPowerDbm { get; set; } = 14.0;
    public uint LastDevAddr { get; internal set; }
    public bool Backhaul { get; set; } = true;
    public int FramesHeard { get; internal set; }
    public int Joins { get; internal set; }
    public int JoinsRejected { get; internal set; }
    public int Uplinks { get; internal set; }
    public int Downlinks { get; internal set; }
    public int Beacons { get; internal set; }
    public int BadMic { get; internal set; }
    public int Replays { get; internal set; }
    public int UnknownDevices { get; internal set; }
    /// <summary>
    /// NaN until a frame is heard, so an unset reading is never mistaken for 0 dBm.
    /// </summary>
    public double LastRssiDbm { get; internal set; } = double.NaN;
    public double LastSnrDb { get; internal set; } = double.NaN;
    /// <summary>
    /// -1 marks that no port has been seen yet, because 0 is itself a valid FPort.
    /// </summary>
    public int LastFPort { get; internal set; } = -1;
    public int LastPayloadLength { get; internal set; }
    /// <summary>
    /// Null leaves the JoinEUI unset.
    /// </summary>
    public byte[]? JoinEui { get; set; }
    /// <summary>
    /// When set, this gives an ABP session with its address and keys fixed in advance instead of a
    /// join.
    /// </summary>
    public (uint DevAddr, byte[] NwkSKey, byte[] AppSKey)? Abp { get; set; }
}
