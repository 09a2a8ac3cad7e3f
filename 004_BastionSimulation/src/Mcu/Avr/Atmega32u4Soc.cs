namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The ATmega32U4 as the Arduino Leonardo and Pro Micro wire it. Only the port-to-pin map lives
/// here so far: McuProfile needs it to number a definition's "PD2"-style pin ids the way sketches do.
/// </summary>
public static class Atmega32u4Soc
{
    /// <summary>
    /// The Leonardo's Arduino number of port pin P&lt;port&gt;&lt;bit&gt;, or -1 for a pad without one.
    /// Pads that double as analog inputs A6-A11 keep their digital number; A0-A5 (port F) are 18-23.
    /// </summary>
    public static int ArduinoNumber(char port, int bit)
    {
        if (bit is < 0 or > 7) return -1;
        int[]? row = char.ToUpperInvariant(port) switch
        {
            'B' => [17, 15, 16, 14, 8, 9, 10, 11],
            'C' => [-1, -1, -1, -1, -1, -1, 5, 13],
            'D' => [3, 2, 0, 1, 4, 30, 12, 6],
            'E' => [-1, -1, -1, -1, -1, -1, 7, -1],
            'F' => [23, 22, -1, -1, 21, 20, 19, 18],
            _ => null,
        };
        return row is null ? -1 : row[bit];
    }
}
