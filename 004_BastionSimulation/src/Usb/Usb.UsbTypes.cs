namespace Bastion.Simulation.Usb;

/// <summary>
/// USB host-VIEW state. Like real enumeration this is per-attached-device (it
/// lives in <see cref="UsbCore"/> and is reported by the port event), never a
/// panel-wide property -- a dead device can't dictate a healthy device's state.
/// </summary>
public enum UsbHostState
{
    Detached,
    /// <summary>VBUS valid; device attached, waiting out connect debounce.</summary>
    Debounce,
    /// <summary>Bus reset in flight (single-device model; not multi-panel).</summary>
    Reset,
    /// <summary>
    /// Reset recovery: USB 2.0 gives the device 10 ms after reset before it must accept requests.
    /// </summary>
    Recovery,
    /// <summary>Standard enumeration: GET_DESCRIPTOR → SET_ADDRESS → GET_DESCRIPTOR → SET_CONFIGURATION.</summary>
    Enumerating,
    /// <summary>
    /// Reached after SET_CONFIGURATION completes; only then are non-control endpoints in use.
    /// </summary>
    Configured,
    Error
}

/// <summary>
/// Transaction outcome. Whether a transaction *completed* is reported separately
/// via <see cref="UsbCore.Frame"/>'s return; a STALL to a well-formed request is a
/// clean completion. <see cref="NoDevice"/> means no device at that address.
/// </summary>
public enum UsbResult
{
    /// <summary>
    /// The transaction succeeded, and the DATA0/DATA1 toggle advances.
    /// </summary>
    Ack,
    /// <summary>
    /// Busy or no data. The host retries the same transaction later with the toggle unchanged.
    /// </summary>
    Nak,
    /// <summary>
    /// Endpoint halted or request unsupported. This still counts as a completed transaction.
    /// </summary>
    Stall,
    /// <summary>
    /// No device answers at that address, which is distinct from a device refusing.
    /// </summary>
    NoDevice
}

/// <summary>
/// A USB device as seen by the host core, implemented by a microcontroller's USB device
/// controller (the AVR, STM32 and RP2040 models), so the core never needs to know which chip
/// it talks to.
/// </summary>
public interface IUsbDevicePort
{
    /// <summary>VBUS present and the device wired to the host.</summary>
    bool Attached { get; }

    /// <summary>Reset signalling ended: (per-device) return to the default state, unaddressed.</summary>
    void BusReset();

    /// <summary>A high-speed microframe elapsed (resume / 125 µs tick).
    /// <see cref="Frame"/> groups it into the host activity-monitor's 1 ms cadence.</summary>
    void StartOfFrame(int frame);

    /// <summary>
    /// SETUP transaction to <paramref name="address"/>'s control endpoint. The device
    /// does its standard handling and (if device→host) queues its reply for
    /// <see cref="In"/> to endpoint 0.
    /// </summary>
    UsbResult Setup(int address, byte[] packet);

    /// <summary>IN transaction: host reads up to <paramref name="maxLength"/> bytes
    /// from (endpoint, address). NAK = no data ready this microframe.
    /// <paramref name="data1"/> reports the packet's DATA0/DATA1 toggle.</summary>
    UsbResult In(int address, int endpoint, int maxLength, out byte[] data, out bool data1);

    /// <summary>OUT transaction: host writes <paramref name="data"/> to (endpoint, address)
    /// with the DATA0/DATA1 toggle given by <paramref name="data1"/>.</summary>
    UsbResult Out(int address, int endpoint, byte[] data, bool data1);
}
