/*
 * Declares the platform and stop enums, plus three contracts: offset-addressed device access,
 * virtio device behaviour and a NIC that takes frames.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bastion.Simulation.Mcu.RiscV64;

public enum Rv64Platform { Virt, Cv180x }
/// <summary>
/// Unlike RvStop, this enum has no Stalled member.
/// </summary>
public enum Rv64Stop { Budget, Sleeping, Halted }

public interface IRv64Device
{
    /// <summary>
    /// The access width is passed as size, and the value always comes back as a ulong.
    /// </summary>
    ulong Read(ulong offset, int size);
    void Write(ulong offset, int size, ulong value);
}

public interface IVirtioDevice
{
    uint DeviceId { get; }
    ulong DeviceFeatures { get; }
    int QueueCount { get; }
    byte[] Config { get; }
    /// <summary>
    /// Notify is given the transport instance together with the queue index.
    /// </summary>
    void Notify(VirtioMmio transport, int queue);
    void Reset();
}

public interface IVirtualNic
{
    byte[] Mac { get; }
    void Receive(byte[] frame);
}
