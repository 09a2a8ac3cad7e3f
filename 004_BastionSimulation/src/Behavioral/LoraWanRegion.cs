/*
 * Models LoRaWAN regional radio parameters as immutable region objects and resolves a region from
 * free text. Four regions are built by Make from a short uplink frequency list and a shared
 * seven-entry rate table. US915 and AU915 are written out with channel formulas over 72 channels.
 * Per-channel behavior lives in delegates captured at construction, and Parse searches All,
 * falling back to EU868.
 */
namespace Bastion.Simulation.Behavioral;

using System.Linq;

public sealed record LoraWanDataRate( int Sf, double BandwidthHz, int MaxPayload ) {
    /// <summary>
    /// A zero spreading factor marks a reserved slot in a rate table, such as US915 indices 5 to 7,
    /// so callers can index by data rate and still reject those slots.
    /// </summary>
    public bool Valid { get => this.Sf > 0; }
}

/// <summary>
/// The property defaults describe an EU868-like region, but a bare new() instance has an empty
/// DataRates list.
/// </summary>
public sealed class LoraWanRegion {
    public string Name { get; init; } = "EU868";
    public int BandCode { get; init; } = 4;
    public int DefaultDataRate { get; init; } = 5;
    public IReadOnlyList<LoraWanDataRate> DataRates { get; init; } = Array.Empty<LoraWanDataRate>();
    public double MaxEirpDbm { get; init; } = 16 /* dBm */;
    public double DutyCycle { get; init; } /* fraction; 0 = unlimited */
    public double Rx2FrequencyMHz { get; init; } = 869.525 /* MHz */;
    public int Rx2DataRate { get; init; }
    /// <summary>
    /// Derived from the channel count, so the three-channel regions get 3 and the 72-channel US915
    /// and AU915 get 8.
    /// </summary>
    public int PingSlotDataRate { get => this.UplinkChannelCount <= 16 ? 3 : 8; }
    public double GatewayEirpDbm { get; init; } = 14 /* dBm */;
    public Func<int, double> UplinkFrequencyMHz { get; init; } = ( _ ) => 868.1;
    public int UplinkChannelCount { get; init; } = 3;
    public int DefaultChannelCount { get; init; } = 3;
    public Func<int, int, int, ( double FrequencyMHz, int DataRate )> Rx1 { get; init; } = ( ch, dr, offset ) => ( 868.1, dr );
    public Func<double, bool> IsUplinkFrequency { get; init; } = ( _ ) => false;
    public int MaxAdrDataRate { get; init; } = 5;
    public int MaxUplinkDataRate { get; init; } = 6 /* EU868 SF7/250 */;

    /// <summary>
    /// Input is uppercased with dashes and underscores removed, so "eu-868" and "Eu_868" both
    /// become "EU868". Null, empty or blank input yields EU868.
    /// </summary>
    public static LoraWanRegion Parse( string text ) {
        if (string.IsNullOrWhiteSpace(text)) {
            return Eu868;
        }

        string t = text.Trim().ToUpperInvariant().Replace("-", "")
            .Replace("_", "");
        // A purely numeric input is read as a band code; an unknown code falls back to EU868,
        // except 915, which selects US915.
        if (int.TryParse(t, out int code)) {
            return All.FirstOrDefault(r => r.BandCode == code) ?? ( code == 915 ? Us915 : Eu868 );
        }

        // Matching is by prefix in the order of All, so any text beginning with a region name,
        // such as "EU868X", selects that region.
        LoraWanRegion? named = All.FirstOrDefault(r => t.StartsWith(r.Name));
        return named ?? ( t == "868" ? Eu868 : t == "915" ? Us915 : Eu868 );
    }

    private static LoraWanDataRate[] EuRates() =>
        new LoraWanDataRate[] {
            new(12, 125000, 51),
            new(11, 125000, 51),
            new(10, 125000, 51),
            new(9, 125000, 115),
            new(8, 125000, 242),
            new(7, 125000, 242),
            new(7, 250000, 242)
        };

    /// <summary>
    /// The delegates capture freqs, and the channel index wraps by modulo; for example, channel 4
    /// of a three-entry list maps to freqs[1]. Rx1 keeps the uplink frequency and clamps dr minus
    /// offset to 0 to 5, so DR5 with offset 2 gives DR3. IsUplinkFrequency accepts a listed
    /// frequency within 0.5 kHz. MaxAdrDataRate and MaxUplinkDataRate are not set here, so they
    /// keep 5 and 6.
    /// </summary>
    private static LoraWanRegion Make( string name, int band, int defaultDr,
        double[] freqs, LoraWanDataRate[] rates, double eirp, double duty,
        double rx2, int rx2Dr, double gatewayEirp ) {
        return new LoraWanRegion() {
            Name = name, BandCode = band, DefaultDataRate = defaultDr, DataRates = rates,
            MaxEirpDbm = eirp, DutyCycle = duty, Rx2FrequencyMHz = rx2, Rx2DataRate = rx2Dr,
            GatewayEirpDbm = gatewayEirp,
            UplinkFrequencyMHz = ( int ch ) => freqs[ch % freqs.Length],
            UplinkChannelCount = freqs.Length, DefaultChannelCount = freqs.Length,
            Rx1 = ( ch, dr, offset ) => ( freqs[ch % freqs.Length], Math.Clamp(dr - offset, 0, 5) ),
            IsUplinkFrequency = ( double f ) => freqs.Any(x => Math.Abs(x - f) < 5e-4)
        };
    }

    /// <summary>
    /// EU868 is the only region here with a nonzero duty cycle, a fraction of 0.01.
    /// </summary>
    public static readonly LoraWanRegion Eu868 =
        Make("EU868", 4, 5, new[] { 868.1, 868.3, 868.5 }, EuRates(), 16, 0.01, 869.525, 0, 14);
    public static readonly LoraWanRegion As923 =
        Make("AS923", 8, 5, new[] { 923.2, 923.4 }, EuRates(), 16, 0, 923.2, 2, 14);
    public static readonly LoraWanRegion In865 =
        Make("IN865", 3, 5, new[] { 865.0625, 865.4025, 865.9850 }, EuRates(), 30, 0, 866.55, 2, 27);
    public static readonly LoraWanRegion Kr920 =
        Make("KR920", 7, 5, new[] { 922.1, 922.3, 922.5 }, EuRates(), 14, 0, 921.9, 0, 14);

    /// <summary>
    /// Channels 0 to 63 step 0.2 MHz up to 914.9, and channels 64 to 71 step 1.6 MHz from 903.0.
    /// Rx1 picks one of eight downlink channels by ch % 8 and maps DR0 with offset 0 to DR10,
    /// capped at DR13. IsUplinkFrequency checks only the band edges, not the channel grid.
    /// </summary>
    public static readonly LoraWanRegion Us915 = new() {
        Name = "US915", BandCode = 5, DefaultDataRate = 3, MaxAdrDataRate = 3, MaxUplinkDataRate = 4,
        MaxEirpDbm = 30,
        DutyCycle = 0,
        Rx2FrequencyMHz = 923.3,
        Rx2DataRate = 8,
        GatewayEirpDbm = 27,
        DataRates = new LoraWanDataRate[] {
            new( 10, 125000, 11 ), new( 9, 125000, 53 ), new( 8, 125000, 125 ),
            new( 7, 125000, 242 ), new( 8, 500000, 242 ), new( 0, 0, 0 ), new( 0, 0, 0 ), new( 0, 0, 0 ),
            new( 12, 500000, 53 ), new( 11, 500000, 129 ), new( 10, 500000, 242 ),
            new( 9, 500000, 242 ), new( 8, 500000, 242 ), new( 7, 500000, 242 )
        },
        UplinkFrequencyMHz = ( int ch ) => ch < 64 ? 902.3 + (0.2 * ch) : 903.0 + (1.6 * (ch - 64)),
        UplinkChannelCount = 72,
        DefaultChannelCount = 8,
        Rx1 = ( ch, dr, offset ) => ( 923.3 + (0.6 * (ch % 8)), Math.Clamp(10 + dr - offset, 8, 13) ),
        IsUplinkFrequency = ( double f ) =>
            f >= 902.3 - 1e-6 && f <= 914.9 + 1e-6
    };

    /// <summary>
    /// The 0.2 MHz grid ends at 927.8 for channel 63, and the 1.6 MHz grid ends at 927.1 for
    /// channel 71. Unlike US915, IsUplinkFrequency also requires the frequency to fall within 0.01
    /// steps of one of the two grids. Rx1 adds 8 instead of 10, so DR5 with offset 0 gives DR13.
    /// </summary>
    public static readonly LoraWanRegion Au915 = new() {
        Name = "AU915", BandCode = 6, DefaultDataRate = 5,
        MaxEirpDbm = 30,
        DutyCycle = 0,
        Rx2FrequencyMHz = 923.3,
        Rx2DataRate = 8,
        GatewayEirpDbm = 27,
        DataRates = new LoraWanDataRate[] {
            new( 12, 125000, 51 ), new( 11, 125000, 51 ), new( 10, 125000, 51 ),
            new( 9, 125000, 115 ), new( 8, 125000, 242 ), new( 7, 125000, 242 ),
            new( 8, 500000, 242 ), new( 0, 0, 0 ), new( 12, 500000, 53 ), new( 11, 500000, 129 ),
            new( 10, 500000, 242 ), new( 9, 500000, 242 ), new( 8, 500000, 242 ),
            new( 7, 500000, 242 )
        },
        UplinkFrequencyMHz = ( int ch ) => ch < 64 ? 915.2 + (0.2 * ch) : 915.9 + (1.6 * (ch - 64)),
        UplinkChannelCount = 72,
        DefaultChannelCount = 8,
        Rx1 = ( ch, dr, offset ) => ( 923.3 + (0.6 * (ch % 8)), Math.Clamp(8 + dr - offset, 8, 13) ),
        IsUplinkFrequency = ( double f ) =>
            f >= 915.2 - 1e-6 && f <= 927.8 + 1e-6 &&
            (Math.Abs((f - 915.2) / 0.2 - Math.Round((f - 915.2) / 0.2)) < 0.01 ||
             Math.Abs((f - 915.9) / 1.6 - Math.Round((f - 915.9) / 1.6)) < 0.01)
    };

    /// <summary>
    /// Static initializers run in textual order, so this list must stay below the region fields or
    /// it would hold nulls.
    /// </summary>
    public static IReadOnlyList<LoraWanRegion> All { get; } =
        new[] { Eu868, Us915, Au915, As923, In865, Kr920 };
}
