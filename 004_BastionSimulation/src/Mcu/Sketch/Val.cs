using System;
using System.Text;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>What a <see cref="Val"/> carries.</summary>
internal enum ValKind : byte { Int, Float, Str, Ptr, Obj, Struct, Func }

/// <summary>
/// C integer type codes carried by integer values, so arithmetic wraps at the width the sketch
/// declared: bits in the low six bits (0 meaning 64), <see cref="Unsigned"/> and <see cref="CharFlag"/>
/// on top. A plain <c>char</c> keeps its own flag because Print writes it as a character, not a number.
/// </summary>
internal static class IntT
{
    public const byte I64 = 0, Bool = 1, I8 = 8, I16 = 16, I32 = 32;
    public const byte Unsigned = 0x80, CharFlag = 0x40;
    public const byte Char = CharFlag | I8, U8 = Unsigned | I8, U16 = Unsigned | I16, U32 = Unsigned | I32, U64 = Unsigned;

    public static int Bits(byte t) => (t & 0x3F) == 0 ? 64 : t & 0x3F;

    public static bool IsUnsigned(byte t) => (t & Unsigned) != 0;

    /// <summary>Cuts a value to the type's width, sign- or zero-extending it back to 64 bits.</summary>
    public static long Wrap(long v, byte t)
    {
        int bits = Bits(t);
        if (bits == 64) return v;
        if (bits == 1) return v != 0 ? 1 : 0;
        long mask = (1L << bits) - 1;
        v &= mask;
        return IsUnsigned(t) || (v & (1L << (bits - 1))) == 0 ? v : v | ~mask;
    }
}

/// <summary>
/// One sketch value: an integer with its C type, a float, a string, a pointer into an array,
/// a library object, a struct or a function. A readonly struct, so values copy like C scalars.
/// </summary>
public readonly struct Val
{
    internal readonly ValKind Kind;

    /// <summary>Int: the <see cref="IntT"/> code. Float: 32 or 64. Str: 1 for an Arduino String, 0 for a C string. Ptr: the element's code.</summary>
    internal readonly byte T;

    /// <summary>The integer, or a pointer's element offset.</summary>
    internal readonly long I;

    internal readonly double F;

    /// <summary>string, Val[] (a pointer's array), ISketchObject, StructObj or SketchFunction.</summary>
    internal readonly object? O;

    private Val(ValKind kind, byte t, long i, double f, object? o)
    {
        Kind = kind;
        T = t;
        I = i;
        F = f;
        O = o;
    }

    public static Val Int(long v) => new(ValKind.Int, IntT.I64, v, 0, null);

    public static Val Str(string s) => new(ValKind.Str, 0, 0, 0, s);

    public static Val Zero => default;

    internal static Val Typed(long v, byte t) => new(ValKind.Int, t, IntT.Wrap(v, t), 0, null);

    /// <summary>A float of 32 bits is rounded through <c>float</c>, as AVR's only floating type is.</summary>
    internal static Val Float(double d, byte bits) => new(ValKind.Float, bits, 0, bits == 32 ? (float)d : d, null);

    internal static Val String(string s) => new(ValKind.Str, 1, 0, 0, s);

    internal static Val Ptr(Val[]? array, long offset, byte elem) => new(ValKind.Ptr, elem, offset, 0, array);

    internal static Val Obj(ISketchObject o) => new(ValKind.Obj, 0, 0, 0, o);

    internal static Val Struct(StructObj o) => new(ValKind.Struct, 0, 0, 0, o);

    internal static Val Func(SketchFunction fn) => new(ValKind.Func, 0, 0, 0, fn);

    internal bool IsArduinoString => Kind == ValKind.Str && T == 1;

    internal bool IsCharPtr => Kind == ValKind.Ptr && T == IntT.Char && O is Val[];

    internal bool IsCharType => Kind == ValKind.Int && T == IntT.Char;

    /// <summary>C conversion to an integer: floats truncate toward zero, everything else that is not a number reads 0.</summary>
    public long L => Kind switch
    {
        ValKind.Int => I,
        ValKind.Float => double.IsNaN(F) ? 0 : (long)Math.Clamp(Math.Truncate(F), long.MinValue, long.MaxValue),
        _ => 0,
    };

    public double D => Kind switch
    {
        ValKind.Int => T == IntT.U64 ? (ulong)I : I,
        ValKind.Float => F,
        _ => 0,
    };

    /// <summary>True for string literals, Arduino Strings and pointers into a <c>char</c> array, which library calls print as text.</summary>
    public bool IsString => Kind == ValKind.Str || IsCharPtr;

    /// <summary>The text of a string, a <c>char</c> array up to its NUL, or a value as Print would write it.</summary>
    public string S => Kind switch
    {
        ValKind.Str => (string)O!,
        ValKind.Ptr when O is Val[] a => CString(a, (int)I),
        _ => SketchProgram.FormatForPrint(this, -1),
    };

    /// <summary>C truth: non-zero numbers, non-null pointers, and any string or object.</summary>
    public bool Truthy => Kind switch
    {
        ValKind.Int => I != 0,
        ValKind.Float => F != 0,
        ValKind.Ptr => O is not null,
        _ => true,
    };

    internal ISketchObject? AsObject => O as ISketchObject;

    internal static string CString(Val[] a, int offset)
    {
        var sb = new StringBuilder();
        for (int i = Math.Max(0, offset); i < a.Length && a[i].L != 0; i++)
        {
            sb.Append((char)(byte)a[i].L);
        }

        return sb.ToString();
    }

    public override string ToString() => S;
}
