/*
 * Carries one library call's evaluated arguments, source line and program, with index-checked
 * readers that return a fallback when an argument is missing, plus an array lookup supplied by the
 * caller.
 */
using System;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>A decoded library method call: arguments plus array access for buffer passing.</summary>
public sealed class SketchCall
{
    private readonly Func<int, Val[]> _array;

    public SketchCall(Val[] args, Func<int, Val[]> array, int line, SketchProgram program)
    {
        Args = args;
        _array = array;
        Line = line;
        Program = program;
    }

    public Val[] Args { get; }

    public int Line { get; }

    public SketchProgram Program { get; }

    public Val[] Array(int index) => _array(index);

    public long L(int index, long fallback = 0) => index < Args.Length ? Args[index].L : fallback;

    public double D(int index, double fallback = 0) => index < Args.Length ? Args[index].D : fallback;

    public bool Has(int index) => index < Args.Length;

    /// <summary>
    /// Throws a SketchException tagged with the call's line when fewer than count arguments were
    /// passed.
    /// </summary>
    public void Need(string method, int count)
    {
        if (Args.Length < count)
        {
            throw new SketchException(Line, $"{method}() needs {count} argument(s)");
        }
    }
}
