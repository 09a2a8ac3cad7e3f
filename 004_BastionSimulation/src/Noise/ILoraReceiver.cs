namespace Bastion.Simulation.Noise;

/// <summary>A LoRa radio on the sheet: it hears every packet as it starts, and keeps those it can demodulate.</summary>
public interface ILoraReceiver
{
    void Hear(LoraPacket packet);
}
