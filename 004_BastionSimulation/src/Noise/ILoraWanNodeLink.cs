using Bastion.Simulation.Behavioral;

namespace Bastion.Simulation.Noise;

/// <summary>
/// What a network server knows of the radio side of one end device: its channel plan, how far it
/// is and how well it hears (for the downlink's link budget), and when its first receive window
/// opens at which data-rate offset. A LoRaWAN module gives its own settings; a bare radio that
/// sends LoRaWAN frames is heard through a <see cref="RawNodeLink"/>.
/// </summary>
public interface ILoraWanNodeLink
{
    LoraWanRegion Region { get; }
    double DistanceMeters { get; }
    double AntennaGainDbi { get; }
    double NoiseFigureDb { get; }
    double Rx1DelaySeconds { get; }
    int Rx1DrOffset { get; }

    /// <summary>'A', 'B' or 'C': a class C device listens on RX2 between its uplinks, so the server may send at any time.</summary>
    char DeviceClass => 'A';
}
