namespace Bastion.Simulation.Mcu;

/// <summary>
/// A program running on a simulated microcontroller, whatever runs it: the sketch interpreter,
/// a RISC-V core or a Linux machine. The engine steps every kind alike, in device time.
/// </summary>
public interface IFirmwareProgram
{
    /// <summary>True once the program has stopped for good: it ended, trapped or failed.</summary>
    bool Halted { get; }

    /// <summary>Instructions (or interpreted statements) executed since the last reset.</summary>
    long Instructions { get; }

    /// <summary>Why the program stopped, or null while it is fine.</summary>
    string? Error { get; }

    /// <summary>Starts the program over with its clock at startTime seconds.</summary>
    void Reset(double startTime);

    /// <summary>Runs the program from now for dt seconds of simulated time.</summary>
    void Run(double now, double dt);

    /// <summary>One line for the user: what runs and how it is doing.</summary>
    string Describe();
}
