/*
 * Node types for a tree-walking interpreter of parsed sketches. Expressions evaluate to a Val
 * against the program and the current Frame. Storage expressions resolve to a Ref cell (array plus
 * index), which reads, writes, compound assignment, ++/-- and address-of all share. String
 * characters have no cell, so their writes rebuild the whole string through the owning expression.
 * Statements return a Flow: loops and switch absorb Break, Return carries its value out through
 * Frame.Return, and most statements charge one Step so execution advances the device clock.
 */
using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// An expression of the parsed sketch. Evaluation walks the tree; <see cref="Type"/> is the static C
/// type where the parser knows it, which stores convert to and sizeof reads.
/// </summary>
internal abstract class Expr
{
    /// <summary>
    /// Source line reported by SketchException and passed to the conversion and operator helpers.
    /// </summary>
    public int Line { get; set; }

    /// <summary>
    /// When this is null, stores pass it through Convert unchanged, AddrOf uses element code 0, and
    /// IncDec falls back to the value's own width.
    /// </summary>
    public CType? Type { get; set; }

    public abstract Val Eval(SketchProgram it, Frame f);
}

internal sealed class Lit(Val v) : Expr
{
    public Val Value { get; } = v;

    public override Val Eval(SketchProgram it, Frame f) => Value;
}

/// <summary>An expression that names storage: it can be assigned, incremented and have its address taken.</summary>
internal abstract class LExpr : Expr, ILvalue
{
    /// <summary>
    /// Re-evaluates any subexpressions on every call, so callers that must not repeat side effects
    /// locate once and reuse the Ref.
    /// </summary>
    public abstract Ref Locate(SketchProgram it, Frame f);

    /// <summary>False where the storage is a character of an immutable string, which is written back whole.</summary>
    public virtual bool Locatable => true;

    public override Val Eval(SketchProgram it, Frame f) => Get(it, f);

    public virtual Val Get(SketchProgram it, Frame f)
    {
        var r = Locate(it, f);
        return r.A[r.I];
    }

    /// <summary>
    /// The value is converted to the static type before storing, so a narrow variable gets a
    /// narrowed value.
    /// </summary>
    public virtual void Set(SketchProgram it, Frame f, Val v)
    {
        var r = Locate(it, f);
        r.A[r.I] = it.Convert(v, Type, Line);
    }
}

internal sealed class LocalVar(int index) : LExpr
{
    /// <summary>
    /// Slots hold Refs rather than values, so a reference parameter's slot points at the caller's
    /// cell and writes land there.
    /// </summary>
    public override Ref Locate(SketchProgram it, Frame f) => f.Slots[index];
}

internal sealed class GlobalVar(int index) : LExpr
{
    public override Ref Locate(SketchProgram it, Frame f) => it.Globals[index];
}

/// <summary>A field named without <c>this-&gt;</c> inside a method.</summary>
internal sealed class FieldVar(int index) : LExpr
{
    /// <summary>
    /// Valid only inside a method, where the frame's This supplies the field array.
    /// </summary>
    public override Ref Locate(SketchProgram it, Frame f) => new(f.This!.Fields, index);
}

internal sealed class Index(Expr array, Expr index) : LExpr
{
    private bool OnString(Val b) => b.Kind == ValKind.Str;

    /// <summary>
    /// Decided from the static type, while Get and Set check the runtime value kind.
    /// </summary>
    public override bool Locatable => array.Type?.Kind != CKind.String;

    public override Ref Locate(SketchProgram it, Frame f) => it.Element(array.Eval(it, f), index.Eval(it, f).L, Line);

    public override Val Get(SketchProgram it, Frame f)
    {
        var b = array.Eval(it, f);
        long i = index.Eval(it, f).L;
        // An out-of-range string read yields char 0, so "ab"[2] reads 0 like a terminator.
        if (OnString(b))
        {
            var s = b.S;
            return Val.Typed(i >= 0 && i < s.Length ? s[(int)i] : 0, IntT.Char);
        }

        var r = it.Element(b, i, Line);
        return r.A[r.I];
    }

    public override void Set(SketchProgram it, Frame f, Val v)
    {
        var b = array.Eval(it, f);
        long i = index.Eval(it, f).L;
        if (OnString(b))
        {
            // Strings are immutable here, so a character store rebuilds the string and stores it back.
            var s = b.S;
            // Out-of-range indexes, and bases that are not storage expressions, are ignored.
            if (i < 0 || i >= s.Length || array is not LExpr owner) return;
            // For example, "cat" with i = 1 and 'o' becomes "c" + "o" + "t" = "cot". The byte cast
            // keeps only the low 8 bits of the stored value.
            owner.Set(it, f, Val.String(string.Concat(s.AsSpan(0, (int)i), ((char)(byte)v.L).ToString(), s.AsSpan((int)i + 1))));
            return;
        }

        var r = it.Element(b, i, Line);
        r.A[r.I] = it.Convert(v, Type, Line);
    }
}

internal sealed class Member(Expr obj, string name) : LExpr
{
    /// <summary>
    /// Caches the field index for the last struct definition seen, and looks it up again only when
    /// an object of another definition arrives.
    /// </summary>
    private StructDef? _def;
    private int _index;

    public override Ref Locate(SketchProgram it, Frame f)
    {
        var v = obj.Eval(it, f);
        // A pointer to an array reaches the struct in its element 0, which serves p->field.
        if (v.Kind == ValKind.Ptr && v.O is Val[])
        {
            var r = it.Element(v, 0, Line);
            v = r.A[r.I];
        }

        if (v.O is not StructObj o) throw new SketchException(Line, $"request for member '{name}' in something that is not a struct or class");
        if (!ReferenceEquals(o.Def, _def))
        {
            _index = o.Def.FieldIndex(name);
            _def = o.Def;
        }

        // An index of -1 means the definition has no such field.
        return _index >= 0 ? new Ref(o.Fields, _index) : throw new SketchException(Line, $"'{o.Def.Name}' has no member named '{name}'");
    }
}

internal sealed class Deref(Expr pointer) : LExpr
{
    public override Ref Locate(SketchProgram it, Frame f) => it.Element(pointer.Eval(it, f), 0, Line);

    public override Val Get(SketchProgram it, Frame f)
    {
        var v = pointer.Eval(it, f);
        switch (v.Kind)
        {
            // A dereferenced struct, object or function value is the value itself.
            case ValKind.Struct or ValKind.Obj or ValKind.Func:
                return v;
            case ValKind.Str:
                var s = v.S;
                // An empty string dereferences to char 0.
                return Val.Typed(s.Length > 0 ? s[0] : 0, IntT.Char);
        }

        var r = it.Element(v, 0, Line);
        return r.A[r.I];
    }
}

internal sealed class AddrOf(Expr target) : Expr
{
    public override Val Eval(SketchProgram it, Frame f)
    {
        if (target is LExpr l && l.Locatable)
        {
            var r = l.Locate(it, f);
            // The pointer records the cell and the static element code, or 0 when the type is
            // unknown.
            return Val.Ptr(r.A, r.I, target.Type?.ElemCode ?? 0);
        }

        // &Wire, &function and the like: the thing itself stands for its address.
        return target.Eval(it, f);
    }
}

internal sealed class Unary(string op, Expr operand) : Expr
{
    public override Val Eval(SketchProgram it, Frame f) => it.UnaryOp(op, operand.Eval(it, f), Line);
}

internal sealed class Binary(string op, Expr left, Expr right) : Expr
{
    public override Val Eval(SketchProgram it, Frame f) => it.BinaryOp(op, left.Eval(it, f), right.Eval(it, f), Line);
}

internal sealed class Logical(bool and, Expr left, Expr right) : Expr
{
    public override Val Eval(SketchProgram it, Frame f)
    {
        bool l = left.Eval(it, f).Truthy;
        // Short-circuits as in C, so the right side is evaluated only when the left does not
        // settle the result.
        bool r = and ? l && right.Eval(it, f).Truthy : l || right.Eval(it, f).Truthy;
        return it.Bool(r);
    }
}

internal sealed class Cond(Expr test, Expr yes, Expr no) : Expr
{
    /// <summary>
    /// Only the chosen branch is evaluated.
    /// </summary>
    public override Val Eval(SketchProgram it, Frame f) => test.Eval(it, f).Truthy ? yes.Eval(it, f) : no.Eval(it, f);
}

internal sealed class Comma(Expr first, Expr second) : Expr
{
    public override Val Eval(SketchProgram it, Frame f)
    {
        first.Eval(it, f);
        return second.Eval(it, f);
    }
}

internal sealed class Assign(LExpr target, string op, Expr value) : Expr
{
    public override Val Eval(SketchProgram it, Frame f)
    {
        if (op == "=")
        {
            // A brace list is only accepted for a struct target, where it builds the value field
            // by field.
            var v = target.Type?.Kind == CKind.Struct && value is InitList list
                ? it.Initial(target.Type, list, null, f, Line)
                : it.Convert(value.Eval(it, f), target.Type, Line);
            target.Set(it, f, v);
            // Returns the converted value, so a = b = 3 stores 3 in both.
            return v;
        }

        // Drops the trailing '=', so "+=" becomes "+" and "<<=" becomes "<<".
        var bop = op[..^1];
        if (target.Locatable)
        {
            // Located once, so a[i++] += 2 steps i once, as in C.
            var r = target.Locate(it, f);
            var nv = it.Convert(it.BinaryOp(bop, r.A[r.I], value.Eval(it, f), Line), target.Type, Line);
            r.A[r.I] = nv;
            return nv;
        }

        // On a string character, Get and Set each evaluate the target's array and index
        // expressions, once apiece.
        var result = it.Convert(it.BinaryOp(bop, target.Get(it, f), value.Eval(it, f), Line), target.Type, Line);
        target.Set(it, f, result);
        return result;
    }
}

internal sealed class IncDec(LExpr target, bool increment, bool prefix) : Expr
{
    public override Val Eval(SketchProgram it, Frame f)
    {
        var one = Val.Typed(1, IntT.I32);
        if (target.Locatable)
        {
            var r = target.Locate(it, f);
            var old = r.A[r.I];
            // Postfix returns the old value and prefix the new one, on both paths.
            var nv = it.Convert(it.BinaryOp(increment ? "+" : "-", old, one, Line), target.Type ?? TypeOf(old), Line);
            r.A[r.I] = nv;
            return prefix ? nv : old;
        }

        var cur = target.Get(it, f);
        var next = it.BinaryOp(increment ? "+" : "-", cur, one, Line);
        // There is no Convert here because Set converts, or narrows to a byte for a string
        // character.
        target.Set(it, f, next);
        return prefix ? next : cur;
    }

    /// <summary>With no declared type, ++ keeps the value's own width (a byte read through a pointer wraps at 255).</summary>
    private static CType? TypeOf(Val v) => v.Kind == ValKind.Int ? CType.Int(v.T) : null;
}

internal sealed class Cast(CType to, Expr operand) : Expr
{
    public override Val Eval(SketchProgram it, Frame f) => it.Convert(operand.Eval(it, f), to, Line);
}

/// <summary>A call by name, bound by the linker to a sketch function or a built-in.</summary>
internal sealed class Call(string name, Expr[] args) : Expr
{
    public string Name { get; } = name;

    public Expr[] Args { get; } = args;

    public SketchFunction? Target { get; set; }

    /// <summary>A variable holding a function (a callback parameter).</summary>
    public Expr? Callee { get; set; }

    public override Val Eval(SketchProgram it, Frame f)
    {
        // Resolution order: a bound function first, then a variable holding a function, then a
        // built-in looked up by name.
        if (Target is not null) return it.Invoke(Target, Args, f, null, Line);
        if (Callee is not null)
        {
            var fn = Callee.Eval(it, f).O as SketchFunction ?? throw new SketchException(Line, $"'{Name}' is not a function");
            return it.Invoke(fn, Args, f, null, Line);
        }

        return it.CallBuiltin(Name, Args, f, Line);
    }
}

internal sealed class MethodCall(Expr receiver, string name, Expr[] args) : Expr
{
    public override Val Eval(SketchProgram it, Frame f) => it.CallMethod(receiver, name, args, f, Line);
}

internal sealed class ThisExpr : Expr
{
    public override Val Eval(SketchProgram it, Frame f) =>
        f.This is { } o ? Val.Struct(o) : throw new SketchException(Line, "'this' outside a method");
}

/// <summary>A temporary of a sketch class or a built-in/library object type: <c>Point(1, 2)</c>, <c>SPISettings(...)</c>.</summary>
internal sealed class Construct(CType type, Expr[] args) : Expr
{
    public override Val Eval(SketchProgram it, Frame f) => it.Initial(type, null, args, f, Line);
}

/// <summary>A name used before the function it names is defined; the linker binds it.</summary>
internal sealed class FuncRef(string name) : Expr
{
    public string Name { get; } = name;

    public SketchFunction? Target { get; set; }

    /// <summary>
    /// Assumes the linker has bound Target before the sketch runs.
    /// </summary>
    public override Val Eval(SketchProgram it, Frame f) => Val.Func(Target!);
}

/// <summary>A board pin name such as A0, D5 or LED_BUILTIN, which only the host can number.</summary>
internal sealed class PinName(string name) : Expr
{
    /// <summary>
    /// Resolved through the host at every evaluation, with LED_BUILTIN taken from the host's own
    /// property.
    /// </summary>
    public override Val Eval(SketchProgram it, Frame f) =>
        Val.Typed(name == "LED_BUILTIN" ? it.Host.LedBuiltinPin : it.Host.ResolvePinName(name), it.IntCode);
}

internal sealed class BuiltinObject(string name) : Expr
{
    public override Val Eval(SketchProgram it, Frame f) => Val.Obj(it.BuiltinObjectNamed(name));
}

internal sealed class InitList(Expr[] items) : Expr
{
    public Expr[] Items { get; } = items;

    /// <summary>
    /// As an ordinary expression only a one-item list is allowed, so {5} is 5.
    /// </summary>
    public override Val Eval(SketchProgram it, Frame f) =>
        Items.Length == 1 ? Items[0].Eval(it, f) : throw new SketchException(Line, "a brace list can only initialize");
}

/// <summary>A statement. Simple statements charge one step of device time, so any loop advances the clock.</summary>
internal abstract class Stmt
{
    public int Line { get; set; }

    public abstract Flow Exec(SketchProgram it, Frame f);
}

internal sealed class ExprStmt(Expr e) : Stmt
{
    public override Flow Exec(SketchProgram it, Frame f)
    {
        // The step is charged before evaluation, so it counts even when the expression throws.
        it.Step(Line);
        e.Eval(it, f);
        return Flow.None;
    }
}

internal sealed class Block(Stmt[] items) : Stmt
{
    public override Flow Exec(SketchProgram it, Frame f)
    {
        foreach (var s in items)
        {
            var flow = s.Exec(it, f);
            // The first flow other than None stops the block and passes outward.
            if (flow != Flow.None) return flow;
        }

        return Flow.None;
    }
}

internal sealed class If(Expr test, Stmt yes, Stmt? no) : Stmt
{
    public override Flow Exec(SketchProgram it, Frame f)
    {
        it.Step(Line);
        // Only the test costs a step here; the chosen branch charges its own.
        return test.Eval(it, f).Truthy ? yes.Exec(it, f) : no?.Exec(it, f) ?? Flow.None;
    }
}

internal sealed class Loop(Stmt? init, Expr? test, Expr? step, Stmt body, bool testFirst) : Stmt
{
    public override Flow Exec(SketchProgram it, Frame f)
    {
        // The initializer runs once; every pass, including the first, charges a step.
        init?.Exec(it, f);
        for (bool first = true; ; first = false)
        {
            it.Step(Line);
            // When testFirst is false this is a do-while and the first pass skips the test. A
            // missing test loops until a break or return.
            if ((testFirst || !first) && test is not null && !test.Eval(it, f).Truthy) return Flow.None;
            var flow = body.Exec(it, f);
            if (flow == Flow.Break) return Flow.None;
            if (flow == Flow.Return) return flow;
            // Any flow other than Break or Return, None included, runs the step expression and
            // begins the next pass.
            step?.Eval(it, f);
        }
    }
}

internal sealed class Switch(Expr value, List<(Expr? Label, int At)> labels, Stmt[] items) : Stmt
{
    public override Flow Exec(SketchProgram it, Frame f)
    {
        it.Step(Line);
        var v = value.Eval(it, f);
        int start = -1, fallback = -1;
        // Case labels are evaluated in order until one compares equal; a default label is only
        // remembered.
        foreach (var (label, at) in labels)
        {
            if (label is null)
            {
                fallback = at;
            }
            else if (it.BinaryOp("==", v, label.Eval(it, f), Line).Truthy)
            {
                start = at;
                break;
            }
        }

        // The default label counts only when no case matched, wherever it stands.
        if (start < 0) start = fallback;
        if (start < 0) return Flow.None;
        for (int i = start; i < items.Length; i++)
        {
            var flow = items[i].Exec(it, f);
            if (flow == Flow.Break) return Flow.None;
            // Execution falls through from the start item until a break. Any other non-None flow
            // goes out to the enclosing statement.
            if (flow != Flow.None) return flow;
        }

        return Flow.None;
    }
}

internal sealed class Jump(Flow flow, Expr? value, CType? returns) : Stmt
{
    public override Flow Exec(SketchProgram it, Frame f)
    {
        it.Step(Line);
        // The value is converted to the function's return type and left in the frame for the
        // caller.
        if (value is not null) f.Return = it.Convert(value.Eval(it, f), returns, Line);
        return flow;
    }
}

/// <summary>One declared variable: where it lives and how it starts.</summary>
internal sealed record VarInit(int Slot, bool Global, CType Type, Expr? Init, Expr[]? CtorArgs, bool IsRef, int StaticIndex, int Line);

internal sealed class Decl(VarInit[] vars) : Stmt
{
    public VarInit[] Vars { get; } = vars;

    public override Flow Exec(SketchProgram it, Frame f)
    {
        it.Step(Line);
        // Variables are declared in source order, with one step for the whole statement.
        foreach (var v in Vars) it.Declare(v, f);
        return Flow.None;
    }
}
