/*
 * Keeps a rolling buffer of 8-channel digital samples, each a timestamp in microseconds plus a
 * bitmask with one bit per channel, and turns them into decoded I2C, SPI or UART packets.
 * AddSamples trims the buffer, rebuilds DecodedPackets through RunActiveDecoder and then raises
 * WaveformUpdated. AddSample only appends, so a caller using it must call RunActiveDecoder itself.
 * The I2C and SPI decoders find edges by comparing each sample with the one before it. The UART
 * decoder instead looks up line levels at computed times. The two cursors give a time span and its
 * reciprocal frequency.
 */
namespace Bastion.Simulation.Instruments;

public enum ProtocolDecoderType
{
    None,
    I2C,
    SPI,
    UART
}

public record DecodedPacket(
    double StartTimeUs,
    double EndTimeUs,
    string Label,
    string Details,
    ProtocolDecoderType DecoderType,
    int ChannelIndex = 0);

public struct DigitalSample
{
    public double TimeUs;
    public byte ChannelMask;

    public DigitalSample(double timeUs, byte mask)
    {
        TimeUs = timeUs;
        ChannelMask = mask;
    }

    /// <summary>
    /// The index is masked with 7, so any int maps onto bits 0 to 7; channel 9 reads bit 1 and -1
    /// reads bit 7.
    /// </summary>
    public readonly bool GetChannel(int channel) => (ChannelMask & (1 << (channel & 7))) != 0;
}

public class LogicAnalyzer
{
    public const int ChannelCount = 8;
    public const int MaxSamples = 50_000;

    public readonly List<DigitalSample> Samples = [];
    public readonly List<DecodedPacket> DecodedPackets = [];

    public double SampleRateHz { get; set; } = 1_000_000;
    public ProtocolDecoderType ActiveDecoder { get; set; } = ProtocolDecoderType.I2C;

    // Channel mappings for the protocol decoders
    public int I2cSdaChannel { get; set; } = 1;
    public int I2cSclChannel { get; set; } = 0;
    public int SpiMosiChannel { get; set; } = 1;
    public int SpiMisoChannel { get; set; } = 2;
    public int SpiSckChannel { get; set; } = 0;
    public int SpiCsChannel { get; set; } = 3;
    public int UartChannel { get; set; } = 0;
    public int UartBaudRate { get; set; } = 115200;

    // Cursors for time/frequency measurement (microseconds)
    public double CursorAUs { get; set; } = 0;
    public double CursorBUs { get; set; } = 100;

    public event Action? WaveformUpdated;

    public double DeltaTimeUs => Math.Abs(CursorBUs - CursorAUs);
    /// <summary>
    /// DeltaTimeUs is in microseconds, so the frequency is 1,000,000 divided by it; the default
    /// cursors at 0 and 100 give 10,000 Hz. Spans of 1e-4 µs or less give 0 rather than dividing by
    /// a near-zero value.
    /// </summary>
    public double FrequencyHz => DeltaTimeUs > 1e-4 ? 1_000_000.0 / DeltaTimeUs : 0;

    public void Clear()
    {
        Samples.Clear();
        DecodedPackets.Clear();
        WaveformUpdated?.Invoke();
    }

    public void AddSample(double timeUs, byte channelMask)
    {
        // A full buffer drops its oldest 1000 samples in one step, so the count falls to 49,000
        // before growing again. No decoding or event happens here.
        if (Samples.Count >= MaxSamples)
        {
            Samples.RemoveRange(0, 1000);
        }
        Samples.Add(new DigitalSample(timeUs, channelMask));
    }

    public void AddSamples(IEnumerable<DigitalSample> samples)
    {
        // The whole batch is added before trimming, and the oldest excess is removed to leave
        // exactly MaxSamples; 49,990 held plus 20 new removes the first 10.
        Samples.AddRange(samples);
        if (Samples.Count > MaxSamples)
        {
            Samples.RemoveRange(0, Samples.Count - MaxSamples);
        }
        RunActiveDecoder();
        WaveformUpdated?.Invoke();
    }

    public void RunActiveDecoder()
    {
        // Every decode starts from an empty packet list, so packets always describe the current
        // buffer only. With fewer than two samples there are no edges to compare, and None adds
        // nothing.
        DecodedPackets.Clear();
        if (Samples.Count < 2) return;

        switch (ActiveDecoder)
        {
            case ProtocolDecoderType.I2C:
                DecodeI2C();
                break;
            case ProtocolDecoderType.SPI:
                DecodeSPI();
                break;
            case ProtocolDecoderType.UART:
                DecodeUART();
                break;
        }
    }

    private void DecodeI2C()
    {
        int sclCh = I2cSclChannel;
        int sdaCh = I2cSdaChannel;

        bool inTransaction = false;
        int bitCount = 0;
        byte currentByte = 0;
        double packetStartTime = 0;

        // Starts at 1 because every check compares a sample with its predecessor.
        for (int i = 1; i < Samples.Count; i++)
        {
            var prev = Samples[i - 1];
            var curr = Samples[i];

            bool sclPrev = prev.GetChannel(sclCh);
            bool sclCurr = curr.GetChannel(sclCh);
            bool sdaPrev = prev.GetChannel(sdaCh);
            bool sdaCurr = curr.GetChannel(sdaCh);

            // START condition: SDA falls while SCL is high
            if (sclCurr && sdaPrev && !sdaCurr)
            {
                // START does not require inTransaction, so a repeated START inside a transaction
                // also resets the partial byte and bit count. It is checked before the clock-edge
                // branch and skips it.
                inTransaction = true;
                bitCount = 0;
                currentByte = 0;
                DecodedPackets.Add(new DecodedPacket(curr.TimeUs, curr.TimeUs + 2.0, "START", "I2C Start", ProtocolDecoderType.I2C, I2cSdaChannel));
                continue;
            }

            // STOP condition: SDA rises while SCL is high
            if (sclCurr && !sdaPrev && sdaCurr && inTransaction)
            {
                inTransaction = false;
                DecodedPackets.Add(new DecodedPacket(curr.TimeUs, curr.TimeUs + 2.0, "STOP", "I2C Stop", ProtocolDecoderType.I2C, I2cSdaChannel));
                continue;
            }

            // SCL rising edge: sample SDA bit
            if (inTransaction && !sclPrev && sclCurr)
            {
                // The byte's start time is the first SCL rise of its 8 data bits, not the START
                // time.
                if (bitCount == 0)
                {
                    packetStartTime = curr.TimeUs;
                }

                if (bitCount < 8)
                {
                    // Bits arrive most significant first. Rising edges reading 1,0,1,0,0,0,0,1
                    // build 0xA1.
                    currentByte = (byte)((currentByte << 1) | (sdaCurr ? 1 : 0));
                    bitCount++;
                }
                else if (bitCount == 8)
                {
                    // 9th clock: read ACK/NACK
                    bool ack = !sdaCurr;
                    string ackLabel = ack ? "ACK" : "NACK";

                    // Label as address or data
                    var prevPacket = DecodedPackets.Count > 0 ? DecodedPackets[^1] : null;
                    // A byte directly after a START packet is the address byte: 0xA1 gives address
                    // 0x50 (0xA1 >> 1) with the low bit set, meaning READ. Later bytes become DATA
                    // because the last packet is then an address or data packet.
                    if (prevPacket?.Label == "START")
                    {
                        byte addr = (byte)(currentByte >> 1);
                        bool isRead = (currentByte & 0x01) != 0;
                        DecodedPackets.Add(new DecodedPacket(
                            packetStartTime,
                            curr.TimeUs,
                            $"ADDR: 0x{addr:X2} {(isRead ? "READ" : "WRITE")} [{ackLabel}]",
                            $"7-bit Addr: 0x{addr:X2}, {(isRead ? "READ" : "WRITE")}, {ackLabel}",
                            ProtocolDecoderType.I2C,
                            I2cSdaChannel));
                    }
                    else
                    {
                        DecodedPackets.Add(new DecodedPacket(
                            packetStartTime,
                            curr.TimeUs,
                            $"DATA: 0x{currentByte:X2} ('{(char.IsControl((char)currentByte) ? '.' : (char)currentByte)}') [{ackLabel}]",
                            $"Data: 0x{currentByte:X2}, {ackLabel}",
                            ProtocolDecoderType.I2C,
                            I2cSdaChannel));
                    }

                    // Reset for next byte
                    bitCount = 0;
                    // Clearing here, on the ninth clock, makes the next rising edge start a fresh
                    // byte.
                    currentByte = 0;
                }
            }
        }
    }

    private void DecodeSPI()
    {
        int sckCh = SpiSckChannel;
        int mosiCh = SpiMosiChannel;
        int misoCh = SpiMisoChannel;
        int csCh = SpiCsChannel;

        int bitCount = 0;
        byte mosiByte = 0;
        int byteCount = 0;
        byte misoByte = 0;
        double packetStartTime = 0;

        for (int i = 1; i < Samples.Count; i++)
        {
            var prev = Samples[i - 1];
            var curr = Samples[i];

            // CS must be low (active) for SPI frame
            if (curr.GetChannel(csCh))
            {
                bitCount = 0;
                byteCount = 0;
                continue;
            }

            bool sckPrev = prev.GetChannel(sckCh);
            bool sckCurr = curr.GetChannel(sckCh);

            // SPI Mode 0 sample on rising SCK edge
            if (!sckPrev && sckCurr)
            {
                if (bitCount == 0)
                {
                    packetStartTime = curr.TimeUs;
                }

                // Both lines are shifted in most significant bit first on each SCK rise, and one
                // packet is emitted per 8 clocks.
                mosiByte = (byte)((mosiByte << 1) | (curr.GetChannel(mosiCh) ? 1 : 0));
                misoByte = (byte)((misoByte << 1) | (curr.GetChannel(misoCh) ? 1 : 0));
                bitCount++;
                byteCount++;

                if (bitCount == 8)
                {
                    DecodedPackets.Add(new DecodedPacket(
                        packetStartTime,
                        curr.TimeUs,
                        $"MOSI: 0x{mosiByte:X2} | MISO: 0x{misoByte:X2}",
                        $"MOSI: 0x{mosiByte:X2}, MISO: 0x{misoByte:X2}",
                        ProtocolDecoderType.SPI,
                        SpiMosiChannel));
                    bitCount = 0;
                    byteCount = 0;
                    mosiByte = 0;
                    misoByte = 0;
                }
            }
        }
    }

    private void DecodeUART()
    {
        int rxCh = UartChannel;
        // At the default 115200 baud one bit lasts about 8.68 µs.
        double bitDurationUs = 1_000_000.0 / UartBaudRate;

        int i = 0;
        while (i < Samples.Count - 1)
        {
            var curr = Samples[i];
            var next = Samples[i + 1];

            // UART Start bit: high-to-low transition
            if (curr.GetChannel(rxCh) && !next.GetChannel(rxCh))
            {
                // The frame is timed from the first low sample, the falling edge of the start bit.
                double startTime = next.TimeUs;
                byte decoded = 0;

                // Read 8 data bits at 1.5 cycles into bit slot
                for (int bit = 0; bit < 8; bit++)
                {
                    // The start bit fills bit periods 0 to 1, so data bit n is sampled at its
                    // middle, n + 1.5 periods in. Bits are placed least significant first: at
                    // 115200 baud bit 0 is read about 13 µs after the edge.
                    double sampleTime = startTime + bitDurationUs * (1.5 + bit);
                    if (SampleAtTime(sampleTime, rxCh))
                    {
                        decoded |= (byte)(1 << bit);
                    }
                }

                // Check Stop bit (high at 9.5 cycles)
                double stopTime = startTime + bitDurationUs * 9.5;
                // The stop bit fills periods 9 to 10 and is read at its middle. A low level there
                // gives FRAME ERR, but the byte is still reported.
                bool stopBitValid = SampleAtTime(stopTime, rxCh);

                // One frame spans 10 bit periods: a start bit, 8 data bits and a stop bit.
                double endTime = startTime + bitDurationUs * 10.0;
                char printable = char.IsControl((char)decoded) ? '.' : (char)decoded;
                string frameStatus = stopBitValid ? "OK" : "FRAME ERR";

                DecodedPackets.Add(new DecodedPacket(
                    startTime,
                    endTime,
                    $"UART: 0x{decoded:X2} ('{printable}') [{frameStatus}]",
                    $"Byte 0x{decoded:X2}, ASCII '{printable}', {frameStatus}",
                    ProtocolDecoderType.UART,
                    rxCh));

                // Skip samples overlapped during this UART byte
                while (i < Samples.Count && Samples[i].TimeUs < endTime)
                {
                    // Moves i past every sample inside this frame so data bits are not taken as
                    // new start edges. If i reaches Count, the outer loop ends.
                    i++;
                }
            }
            else
            {
                i++;
            }
        }
    }

    private bool SampleAtTime(double targetTimeUs, int channel)
    {
        // Linear search for the first sample at or after the target time
        for (int i = 0; i < Samples.Count; i++)
        {
            // This scans from the buffer's start on every call, so each UART frame costs nine full
            // scans.
            if (Samples[i].TimeUs >= targetTimeUs)
            {
                return Samples[i].GetChannel(channel);
            }
        }
        // A time beyond the last sample reads the last sample's level. An empty buffer reads high,
        // the UART idle level.
        return Samples.Count > 0 ? Samples[^1].GetChannel(channel) : true;
    }
}
