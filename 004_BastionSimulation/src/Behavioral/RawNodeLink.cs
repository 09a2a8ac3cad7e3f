/*
 * Supplies a LoRaWAN node's radio settings as fixed values; only region and distance can be set,
 * and only at initialization.
 */
using Bastion.Simulation.Noise;

namespace Bastion.Simulation.Behavioral;

public sealed class RawNodeLink : ILoraWanNodeLink
{
    public LoraWanRegion Region { get; init; } = LoraWanRegion.Eu868;
    public double DistanceMeters { get; init; } = 500.0;
    public double AntennaGainDbi => 2.0;
    public double NoiseFigureDb => 6.0;
    public double Rx1DelaySeconds => 1.0;
    public int Rx1DrOffset => 0;
}
