namespace Bastion.Simulation.Noise;

/// <summary>
/// The radio physics every LoRa part on a sheet shares: free-space path loss over the distance,
/// the thermal noise floor (−174 dBm/Hz over the bandwidth, plus the receiver's noise figure),
/// the SNR a spreading factor still demodulates (−7.5 dB at SF7, 2.5 dB lower per step) and the
/// time a packet spends on the air (Semtech's LoRa modem formula).
/// </summary>
public static class LoraLinkBudget
{
    public const double ThermalNoiseDbmPerHz = -174.0;

    /// <summary>Free-space path loss (dB); closer than a metre counts as a metre.</summary>
    public static double PathLossDb(double distanceM, double frequencyMHz)
        => 20 * Math.Log10(Math.Max(distanceM, 1.0) / 1000.0) + 20 * Math.Log10(frequencyMHz) + 32.44;

    public static double NoiseFloorDbm(double bandwidthHz, double noiseFigureDb)
        => ThermalNoiseDbmPerHz + 10 * Math.Log10(bandwidthHz) + noiseFigureDb;

    /// <summary>The lowest SNR (dB) at which a spreading factor still demodulates.</summary>
    public static double SnrLimitDb(int sf) => -2.5 * (sf - 4);

    /// <summary>Received power and SNR of a transmission of the given EIRP after the path, at a receiver of that gain and noise figure.</summary>
    public static (double RssiDbm, double SnrDb) Link(double eirpDbm, double distanceM, double frequencyMHz,
        double rxGainDbi, double bandwidthHz, double noiseFigureDb)
    {
        double rssi = eirpDbm - PathLossDb(distanceM, frequencyMHz) + rxGainDbi;
        return (rssi, rssi - NoiseFloorDbm(bandwidthHz, noiseFigureDb));
    }

    /// <summary>Seconds on the air of one packet; coding rate 1..4 is 4/5..4/8, and low data rate optimisation is on above 16 ms a symbol.</summary>
    public static double TimeOnAirSeconds(int sf, double bandwidthHz, int payloadBytes, int preambleSymbols = 8,
        bool crc = true, bool implicitHeader = false, int codingRate = 1)
    {
        double symbol = Math.Pow(2, sf) / bandwidthHz;
        int de = symbol > 0.016 ? 1 : 0;
        double bits = 8 * payloadBytes - 4 * sf + 28 + (crc ? 16 : 0) - (implicitHeader ? 20 : 0);
        double payloadSymbols = 8 + Math.Max(Math.Ceiling(bits / (4 * (sf - 2 * de))) * (codingRate + 4), 0);
        return (preambleSymbols + 4.25 + payloadSymbols) * symbol;
    }
}
