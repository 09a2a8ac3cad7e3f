/*
 * Error carrying a sketch source line, prefixed to the message when positive.
 */
using System;

namespace Bastion.Simulation.Mcu.Sketch;

public sealed class SketchException(int line, string message) : Exception(line > 0 ? $"line {line}: {message}" : message)
{
    public int Line { get; } = line;
}
