using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.Sketch;

internal enum CKind : byte { Void, Int, Float, String, Ptr, Array, Struct, Object, Auto }

/// <summary>
/// The declared C type of a variable, field, parameter or expression. Stores convert to it, and
/// sizeof and array storage read it; values themselves carry only what arithmetic needs.
/// </summary>
internal sealed class CType
{
    public CKind Kind { get; init; }

    /// <summary>Int: the <see cref="IntT"/> code. Float: 32 or 64.</summary>
    public byte T { get; init; }

    public CType? Elem { get; init; }

    /// <summary>Array length; 0 while an initializer has yet to size it.</summary>
    public int Length { get; init; }

    public StructDef? Def { get; init; }

    /// <summary>Library or built-in object type name (Servo, LiquidCrystal_I2C ...).</summary>
    public string? Name { get; init; }

    public static readonly CType Void = new() { Kind = CKind.Void };
    public static readonly CType Auto = new() { Kind = CKind.Auto };
    public static readonly CType String = new() { Kind = CKind.String };

    public static CType Int(byte t) => new() { Kind = CKind.Int, T = t };

    public static CType Float(byte bits) => new() { Kind = CKind.Float, T = bits };

    public static CType PtrTo(CType elem) => new() { Kind = CKind.Ptr, Elem = elem };

    public static CType ArrayOf(CType elem, int length) => new() { Kind = CKind.Array, Elem = elem, Length = length };

    public bool IsNumber => Kind is CKind.Int or CKind.Float;

    /// <summary>The element code a pointer to this type carries, so a <c>char*</c> prints as text.</summary>
    public byte ElemCode => Kind == CKind.Int ? T : (byte)0;

    /// <summary>Bytes on the target: int and pointers follow the profile's width, double is 4 bytes where it is a float.</summary>
    public int Size(int intBits) => Kind switch
    {
        CKind.Int => Math.Max(1, IntT.Bits(T) / 8),
        CKind.Float => T / 8,
        CKind.Ptr or CKind.String => intBits / 8,
        CKind.Array => Length * Elem!.Size(intBits),
        CKind.Struct => Def!.Size(intBits),
        CKind.Object => 8,
        _ => 1,
    };
}

/// <summary>A struct or class: fields in declaration order, methods by name, constructors.</summary>
internal sealed class StructDef(string name)
{
    public string Name { get; } = name;

    public List<(string Name, CType Type, Expr? Init)> Fields { get; } = [];

    public Dictionary<string, List<SketchFunction>> Methods { get; } = new(StringComparer.Ordinal);

    public List<SketchFunction> Ctors { get; } = [];

    public bool Complete { get; set; }

    public int FieldIndex(string name)
    {
        // The last match wins, so a derived class's field hides a base field of the same name.
        for (int i = Fields.Count - 1; i >= 0; i--)
        {
            if (Fields[i].Name == name) return i;
        }

        return -1;
    }

    public int Size(int intBits)
    {
        int size = 0;
        foreach (var f in Fields) size += f.Type.Size(intBits);
        return Math.Max(1, size);
    }
}

/// <summary>An instance of a sketch struct or class.</summary>
internal sealed class StructObj(StructDef def, Val[] fields)
{
    public StructDef Def { get; } = def;

    public Val[] Fields { get; } = fields;

    /// <summary>C++ copies structs member by member; nested structs and arrays copy with them.</summary>
    public StructObj Clone()
    {
        var copy = new Val[Fields.Length];
        for (int i = 0; i < copy.Length; i++) copy[i] = Deep(Fields[i], Def.Fields[i].Type);
        return new StructObj(Def, copy);
    }

    private static Val Deep(Val v, CType t)
    {
        if (v.Kind == ValKind.Struct) return Val.Struct(((StructObj)v.O!).Clone());
        if (t.Kind == CKind.Array && v.O is Val[] a)
        {
            var b = new Val[a.Length];
            for (int i = 0; i < a.Length; i++) b[i] = Deep(a[i], t.Elem!);
            return Val.Ptr(b, 0, v.T);
        }

        return v;
    }
}

internal sealed record SketchParam(string Name, CType Type, bool IsRef, Expr? Default);

/// <summary>A sketch function or method. Body is filled in when its definition is parsed.</summary>
internal sealed class SketchFunction(string name, CType returns, List<SketchParam> parameters, int line)
{
    public string Name { get; } = name;

    public CType Returns { get; } = returns;

    public List<SketchParam> Params { get; } = parameters;

    public int Line { get; } = line;

    public Stmt? Body { get; set; }

    public int LocalCount { get; set; }

    public StructDef? Owner { get; set; }

    /// <summary>A constructor's member initializers (<c>: pin(p), count(0)</c>), run before its body.</summary>
    public List<(int Field, Expr[] Args)> Inits { get; } = [];

    public int Required
    {
        get
        {
            int n = 0;
            while (n < Params.Count && Params[n].Default is null) n++;
            return n;
        }
    }

    public bool Accepts(int count) => count >= Required && count <= Params.Count;
}
