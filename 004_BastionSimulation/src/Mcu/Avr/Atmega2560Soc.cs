namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The ATmega2560 as the Arduino Mega wires it. Only the port-to-pin map lives here so far:
/// McuProfile needs it to number a definition's "PB7"-style pin ids the way sketches do.
/// </summary>
public static class Atmega2560Soc
{
    /// <summary>
    /// The Mega's Arduino number of port pin P&lt;port&gt;&lt;bit&gt;, or -1 for a pad the board does not
    /// break out as a numbered pin. The numbering follows the board's headers, not the ports, which
    /// is why it is a table.
    /// </summary>
    public static int ArduinoNumber(char port, int bit)
    {
        if (bit is < 0 or > 7) return -1;
        int[]? row = char.ToUpperInvariant(port) switch
        {
            'A' => [22, 23, 24, 25, 26, 27, 28, 29],
            'B' => [53, 52, 51, 50, 10, 11, 12, 13],
            'C' => [37, 36, 35, 34, 33, 32, 31, 30],
            'D' => [21, 20, 19, 18, -1, -1, -1, 38],
            'E' => [0, 1, -1, 5, 2, 3, -1, -1],
            'F' => [54, 55, 56, 57, 58, 59, 60, 61],
            'G' => [41, 40, 39, -1, -1, 4, -1, -1],
            'H' => [17, 16, -1, 6, 7, 8, 9, -1],
            'J' => [15, 14, -1, -1, -1, -1, -1, -1],
            'K' => [62, 63, 64, 65, 66, 67, 68, 69],
            'L' => [49, 48, 47, 46, 45, 44, 43, 42],
            _ => null,
        };
        return row is null ? -1 : row[bit];
    }
}
