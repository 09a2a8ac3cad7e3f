/*
 * Gives sketch values their C meaning as the interpreter evaluates them. Integer promotion and the
 * usual arithmetic conversions pick the result type for UnaryOp and BinaryOp, and operands that
 * are not numbers go to NonNumeric for string concatenation, pointer arithmetic and equality.
 * Convert adapts a value to a declared type. Declarations run Declare, then Initial, which hands
 * off to MakeArray, Construct or Zero, and each variable lands as a one-cell Ref in Globals or in
 * the frame's slots. Member calls are dispatched on the receiver's kind, and String methods that
 * modify the text write the new String back through the receiver expression.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>C semantics of values: conversions, the usual arithmetic conversions, storage and objects.</summary>
public sealed partial class SketchProgram
{
    /// <summary>
    /// Comparisons and logical operators yield 1 or 0 typed as the profile's int, as in C, rather
    /// than a separate bool type.
    /// </summary>
    internal Val Bool(bool b) => Val.Typed(b ? 1 : 0, IntCode);

    /// <summary>Integer promotion: anything narrower than int computes as int; a 16-bit unsigned stays unsigned where int is 16 bits.</summary>
    internal byte Promote(byte t)
    {
        // A type as wide as int or wider keeps its code, only with IntT.CharFlag cleared, so a
        // char type never survives arithmetic as a char.
        int intBits = IntT.Bits(IntCode);
        return IntT.Bits(t) < intBits ? IntCode : (byte)(t & ~IntT.CharFlag);
    }

    /// <summary>The usual arithmetic conversions: the wider type wins; at equal width, unsigned wins.</summary>
    internal byte Common(byte a, byte b)
    {
        // Both sides are promoted first, so two char operands meet as int and return at the
        // equality check.
        a = Promote(a);
        b = Promote(b);
        if (a == b) return a;
        int ba = IntT.Bits(a), bb = IntT.Bits(b);
        // Different widths: the wider code wins whatever its signedness, so an int and a wider
        // signed type give the wider signed type.
        if (ba != bb) return ba > bb ? a : b;
        // Same width but different codes: the Unsigned flag is set on a's code, so a signed and an
        // unsigned operand of equal width compute as unsigned.
        return (byte)(a | IntT.Unsigned);
    }

    internal Val Convert(Val v, CType? t, int line)
    {
        // A null target type means no conversion is asked for, and the value passes through as it
        // is.
        if (t is null) return v;
        switch (t.Kind)
        {
            case CKind.Int:
                // Conversion to bool goes by truthiness, not truncation, so 0.5 becomes 1 rather
                // than 0.
                if (t.T == IntT.Bool) return Val.Typed(v.Truthy ? 1 : 0, IntT.Bool);
                if (v.Kind == ValKind.Int) return v.T == t.T ? v : Val.Typed(v.I, t.T);
                if (v.Kind is ValKind.Str or ValKind.Struct or ValKind.Obj) throw new SketchException(line, "cannot convert this value to an integer");
                // Remaining kinds, floats and pointers, are taken through their long view v.L.
                return Val.Typed(v.L, t.T);
            case CKind.Float:
                if (v.Kind is ValKind.Str or ValKind.Struct or ValKind.Obj) throw new SketchException(line, "cannot convert this value to a number");
                // A float already of the target width code is reused, and anything else is rebuilt
                // from its double view.
                return v.Kind == ValKind.Float && v.T == t.T ? v : Val.Float(v.D, t.T);
            case CKind.String:
                return v.IsArduinoString ? v : Val.String(TextOf(v));
            case CKind.Ptr:
                // Only the integer 0 becomes a typed null pointer, and every other value passes
                // through unchanged.
                return v.Kind == ValKind.Int && v.I == 0 ? Val.Ptr(null, 0, t.Elem?.ElemCode ?? 0) : v;
            case CKind.Struct:
                // A struct value is given a Clone of its StructObj instead of sharing the source
                // object, as C struct assignment copies.
                return v.O is StructObj o ? Val.Struct(o.Clone()) : v;
            default:
                return v;
        }
    }

    /// <summary>What String(x) and String concatenation make of a value.</summary>
    internal static string TextOf(Val v) => v.Kind switch
    {
        ValKind.Str => (string)v.O!,
        ValKind.Ptr => v.O is Val[] a ? Val.CString(a, (int)v.I) : "",
        ValKind.Float => FormatFloat(v.F, 2),
        ValKind.Int => FormatForPrint(v, -1),
        _ => "",
    };

    internal Val UnaryOp(string op, Val v, int line)
    {
        // '!' is handled before any kind check, so it also applies to pointers, strings and
        // objects through Truthy.
        if (op == "!") return Bool(!v.Truthy);
        if (v.Kind == ValKind.Float)
        {
            return op switch
            {
                "-" => Val.Float(-v.F, v.T),
                "+" => v,
                _ => throw new SketchException(line, $"wrong type argument to unary '{op}'"),
            };
        }

        if (v.Kind != ValKind.Int) throw new SketchException(line, $"wrong type argument to unary '{op}'");
        // The operand is promoted first, so negating an unsigned char holding 200 gives int -200,
        // and unary '+' only promotes.
        byte t = Promote(v.T);
        return op switch
        {
            "-" => Val.Typed(-v.I, t),
            "~" => Val.Typed(~v.I, t),
            _ => Val.Typed(v.I, t),
        };
    }

    internal Val BinaryOp(string op, Val a, Val b, int line)
    {
        bool na = a.Kind is ValKind.Int or ValKind.Float, nb = b.Kind is ValKind.Int or ValKind.Float;
        // Any operand that is not an integer or a float, such as a string or a pointer, goes to
        // NonNumeric.
        if (!na || !nb) return NonNumeric(op, a, b, line);
        if (a.Kind == ValKind.Float || b.Kind == ValKind.Float)
        {
            // For floats T holds the bit width, and an integer side contributes 0, so int plus
            // float takes the float's width and float (32) plus double (64) gives 64.
            byte bits = (byte)Math.Max(a.Kind == ValKind.Float ? a.T : 0, b.Kind == ValKind.Float ? b.T : 0);
            double x = a.D, y = b.D;
            return op switch
            {
                "+" => Val.Float(x + y, bits),
                "-" => Val.Float(x - y, bits),
                "*" => Val.Float(x * y, bits),
                "/" => Val.Float(x / y, bits),
                "==" => Bool(x == y),
                "!=" => Bool(x != y),
                "<" => Bool(x < y),
                ">" => Bool(x > y),
                "<=" => Bool(x <= y),
                ">=" => Bool(x >= y),
                _ => throw new SketchException(line, $"invalid operands of floating type to binary '{op}'"),
            };
        }

        if (op is "<<" or ">>")
        {
            // The shift result takes the promoted type of the left operand only, so the right
            // operand's type never widens it.
            byte st = Promote(a.T);
            long v = IntT.Wrap(a.I, st);
            long n = b.I;
            // A count that is negative or at least 64 gives 0, or -1 when right-shifting a
            // negative signed value, keeping the sign fill.
            if (n < 0 || n >= 64) return Val.Typed(op == ">>" && v < 0 && !IntT.IsUnsigned(st) ? -1 : 0, st);
            // Unsigned right shifts go through ulong so no sign bits are shifted in.
            return Val.Typed(op == "<<" ? v << (int)n : IntT.IsUnsigned(st) ? (long)((ulong)v >> (int)n) : v >> (int)n, st);
        }

        byte t = Common(a.T, b.T);
        // Both operands are first brought to the common type through IntT.Wrap, so arithmetic and
        // comparison see them as that type.
        long p = IntT.Wrap(a.I, t), q = IntT.Wrap(b.I, t);
        bool u = IntT.IsUnsigned(t);
        switch (op)
        {
            case "+": return Val.Typed(p + q, t);
            case "-": return Val.Typed(p - q, t);
            case "*": return Val.Typed(p * q, t);
            case "&": return Val.Typed(p & q, t);
            case "|": return Val.Typed(p | q, t);
            case "^": return Val.Typed(p ^ q, t);
            case "/" or "%":
                // A zero divisor stops the sketch for both '/' and '%'.
                if (q == 0) throw new SketchException(line, "division by zero");
                if (u) return Val.Typed(op == "/" ? (long)((ulong)p / (ulong)q) : (long)((ulong)p % (ulong)q), t);
                // A divisor of -1 is answered directly because in .NET long.MinValue / -1 throws;
                // the remainder is always 0.
                if (q == -1) return Val.Typed(op == "/" ? -p : 0, t);
                // C# division truncates toward zero like C: -7 / 2 is -3 and -7 % 2 is -1.
                return Val.Typed(op == "/" ? p / q : p % q, t);
        }

        // Comparison is unsigned when the common type is, so on a 32-bit profile -1 compared with
        // 1u is handled as an unsigned bit pattern.
        int c = u ? ((ulong)p).CompareTo((ulong)q) : p.CompareTo(q);
        return op switch
        {
            "==" => Bool(c == 0),
            "!=" => Bool(c != 0),
            "<" => Bool(c < 0),
            ">" => Bool(c > 0),
            "<=" => Bool(c <= 0),
            ">=" => Bool(c >= 0),
            _ => throw new SketchException(line, $"invalid operator '{op}'"),
        };
    }

    /// <summary>Strings, pointers and objects: concatenation, pointer arithmetic and comparison.</summary>
    private Val NonNumeric(string op, Val a, Val b, int line)
    {
        // An Arduino String on either side, or two literals, means concatenation; this test comes
        // first, so String + 5 appends "5" while a literal plus an int is pointer arithmetic
        // below.
        if (op == "+" && (a.IsArduinoString || b.IsArduinoString || a.Kind == ValKind.Str && b.Kind == ValKind.Str))
        {
            return Val.String(TextOf(a) + TextOf(b));
        }

        if (a.IsString && b.IsString && op is "==" or "!=" or "<" or ">" or "<=" or ">=")
        {
            // All string-like comparisons are ordinal and character by character.
            int c = string.CompareOrdinal(a.S, b.S);
            return Bool(op switch { "==" => c == 0, "!=" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 });
        }

        if (a.Kind == ValKind.Str && b.Kind == ValKind.Int && op is "+" or "-")
        {
            // A string literal is a char pointer: "hello" + 2 is "llo".
            var s = a.S;
            long k = op == "+" ? b.I : -b.I;
            // An offset below zero or past the end gives "", so "hello" + 5 and "hello" - 1 are
            // both empty.
            return Val.Str(k >= 0 && k <= s.Length ? s[(int)k..] : "");
        }

        if (a.Kind == ValKind.Ptr && b.Kind == ValKind.Int && op is "+" or "-")
        {
            // Pointer arithmetic only moves the offset, with no bounds check here; Element checks
            // the index when the pointer is dereferenced.
            return Val.Ptr(a.O as Val[], op == "+" ? a.I + b.I : a.I - b.I, a.T);
        }

        if (a.Kind == ValKind.Int && b.Kind == ValKind.Ptr && op == "+")
        {
            // int + pointer is accepted like pointer + int, but int - pointer is not and falls
            // through to the error.
            return Val.Ptr(b.O as Val[], b.I + a.I, b.T);
        }

        // Two pointers into the same array subtract to an element count typed as int, and other
        // operators compare their offsets as plain integers.
        if (a.Kind == ValKind.Ptr && b.Kind == ValKind.Ptr && ReferenceEquals(a.O, b.O))
        {
            if (op == "-") return Val.Typed(a.I - b.I, IntCode);
            return BinaryOp(op, Val.Int(a.I), Val.Int(b.I), line);
        }

        if (op is "==" or "!=")
        {
            // Null means the integer 0 or a value with no object behind it.
            bool nullA = a.Kind == ValKind.Int ? a.I == 0 : a.O is null;
            bool nullB = b.Kind == ValKind.Int ? b.I == 0 : b.O is null;
            // Values are equal when both are null, or when they have the same kind, refer to the
            // same object and have the same offset.
            bool same = (nullA && nullB) || (a.Kind == b.Kind && ReferenceEquals(a.O, b.O) && a.I == b.I && a.O is not null);
            return Bool(op == "==" ? same : !same);
        }

        throw new SketchException(line, $"invalid operands to binary '{op}'");
    }

    /// <summary>The cell a pointer plus offset names, checked against its array: a stray index stops the sketch with its line.</summary>
    internal Ref Element(Val p, long i, int line)
    {
        if (p.O is Val[] a)
        {
            // The pointer's own offset is added to the index, so a pointer at offset 3 into five
            // cells, indexed by 2, yields k = 5 and fails.
            long k = p.I + i;
            if (k < 0 || k >= a.Length) throw new SketchException(line, $"index {k} is outside an array of {a.Length}");
            return new Ref(a, (int)k);
        }

        // A pointer or integer with no array behind it counts as a null dereference.
        if (p.Kind == ValKind.Ptr || p.Kind == ValKind.Int) throw new SketchException(line, "null pointer dereferenced");
        throw new SketchException(line, "subscripted value is neither an array nor a pointer");
    }

    /// <summary>What a library receives for a buffer argument: the array from the pointer's offset, a string's characters, or null.</summary>
    internal static Val[] ArrayOf(Val v)
    {
        // Offset 0 hands over the array itself, a positive offset inside it gives a new array from
        // that index (C# array ranges copy), and an out-of-range offset gives an empty array.
        if (v.O is Val[] a) return v.I == 0 ? a : v.I > 0 && v.I < a.Length ? a[(int)v.I..] : [];
        // A string literal becomes a fresh array of char values.
        if (v.Kind == ValKind.Str) return v.S.Select(ch => Val.Typed(ch, IntT.Char)).ToArray();
        return null!;
    }

    internal Val[] EvalArgs(Expr[] args, Frame f)
    {
        var vals = new Val[args.Length];
        // Arguments are evaluated left to right, in order.
        for (int i = 0; i < args.Length; i++) vals[i] = args[i].Eval(this, f);
        return vals;
    }

    /// <summary>
    /// The accessor gives null for an index past the supplied arguments.
    /// </summary>
    internal SketchCall CallOf(Val[] vals, int line) => new(vals, i => i < vals.Length ? ArrayOf(vals[i]) : null!, line, this);

    internal Val CallMethod(Expr receiver, string name, Expr[] args, Frame f, int line)
    {
        // The receiver is evaluated once, before any argument.
        var recv = receiver.Eval(this, f);
        switch (recv.Kind)
        {
            case ValKind.Struct:
            {
                var o = (StructObj)recv.O!;
                // The overload is chosen from the unevaluated argument expressions, and Invoke
                // then runs it with o as the object.
                var fn = o.Def.Methods.TryGetValue(name, out var list) ? SketchParser.Pick(list, args) : null;
                if (fn is null) throw new SketchException(line, $"'{o.Def.Name}' has no member function '{name}' taking {args.Length} argument(s)");
                return Invoke(fn, args, f, o, line);
            }
            case ValKind.Obj:
                return recv.AsObject!.Call(name, CallOf(EvalArgs(args, f), line));
            case ValKind.Str:
                // The receiver expression is passed along so that modifying methods can store
                // their result back into it.
                return StringMethod(receiver, recv.S, name, EvalArgs(args, f), f, line);
            default:
                throw new SketchException(line, $"request for member '{name}' in something that is not an object");
        }
    }

    /// <summary>Arduino String methods. Strings are immutable here, so the ones that modify store the result back.</summary>
    private Val StringMethod(Expr receiver, string s, string name, Val[] v, Frame f, int line)
    {
        // A char-typed argument becomes a one-character string, so indexOf('a') looks for "a"
        // rather than the digits "97".
        string Arg(int i) => i < v.Length ? v[i].IsCharType ? ((char)v[i].I).ToString() : TextOf(v[i]) : "";
        // Index arguments are clamped to -1 through s.Length, and a missing one takes the
        // fallback.
        int Int(int i, int fallback) => i < v.Length ? (int)Math.Clamp(v[i].L, -1, s.Length) : fallback;
        Val Store(string text)
        {
            // Only an assignable receiver is updated; on any other receiver the new text is
            // dropped and 0 returned.
            if (receiver is LExpr target) target.Set(this, f, Val.String(text));
            return Val.Zero;
        }

        // length() returns a 16-bit unsigned on profiles whose int is 16 bits or less, otherwise a
        // 32-bit unsigned.
        var sizeT = Profile.IntBits <= 16 ? IntT.U16 : IntT.U32;
        switch (name)
        {
            case "length": return Val.Typed(s.Length, sizeT);
            case "isEmpty": return Bool(s.Length == 0);
            case "charAt" or "operator[]":
            {
                int i = Int(0, 0);
                // An index outside the text reads as char 0.
                return Val.Typed(i >= 0 && i < s.Length ? s[i] : 0, IntT.Char);
            }
            case "substring":
            {
                int from = Math.Max(0, Int(0, 0)), to = Math.Max(0, Int(1, s.Length));
                // Negative bounds become 0 and reversed bounds are swapped: "hello".substring(3,
                // 1) becomes 1..3, giving "el".
                if (from > to) (from, to) = (to, from);
                return Val.String(s[Math.Min(from, s.Length)..Math.Min(to, s.Length)]);
            }
            case "indexOf" or "lastIndexOf":
            {
                var what = Arg(0);
                int r;
                if (name == "indexOf")
                {
                    int from = Math.Max(0, Int(1, 0));
                    r = from > s.Length ? -1 : s.IndexOf(what, from, StringComparison.Ordinal);
                }
                else
                {
                    // The backward search starts no later than the last character; an empty text
                    // gives -1 and returns -1.
                    int from = Math.Min(s.Length - 1, Int(1, s.Length - 1));
                    r = from < 0 ? -1 : s.LastIndexOf(what, from, StringComparison.Ordinal);
                }

                return Val.Typed(r, IntCode);
            }
            case "startsWith": return Bool(s.StartsWith(Arg(0), StringComparison.Ordinal));
            case "endsWith": return Bool(s.EndsWith(Arg(0), StringComparison.Ordinal));
            case "equals": return Bool(s == Arg(0));
            case "equalsIgnoreCase": return Bool(string.Equals(s, Arg(0), StringComparison.OrdinalIgnoreCase));
            // Only -1, 0 or 1 is returned, through Math.Sign.
            case "compareTo": return Val.Typed(Math.Sign(string.CompareOrdinal(s, Arg(0))), IntCode);
            // The result is always a 32-bit int, and text without leading digits gives 0.
            case "toInt": return Val.Typed(ParseLong(s, 10, out _), IntT.I32);
            case "toFloat" or "toDouble": return Val.Float(ParseDouble(s), (byte)(name == "toFloat" || Profile.IntBits <= 16 ? 32 : 64));
            case "c_str" or "begin": return Val.Str(s);
            case "reserve": return Bool(true);
            case "concat": Store(s + Arg(0)); return Bool(true);
            case "trim": return Store(s.Trim());
            case "toUpperCase": return Store(s.ToUpperInvariant());
            case "toLowerCase": return Store(s.ToLowerInvariant());
            // An empty search string leaves the text unchanged, since .NET's Replace rejects one.
            case "replace": return Store(Arg(0).Length == 0 ? s : s.Replace(Arg(0), Arg(1), StringComparison.Ordinal));
            case "remove":
            {
                int at = Math.Max(0, Int(0, 0));
                // Without a count the rest of the text goes: "hello".remove(1, 2) is "hlo" and
                // remove(1) is "h".
                int count = v.Length > 1 ? (int)Math.Clamp(v[1].L, 0, s.Length) : s.Length;
                // A start at or past the end changes nothing.
                return at >= s.Length ? Val.Zero : Store(s.Remove(at, Math.Min(count, s.Length - at)));
            }
            case "setCharAt":
            {
                int at = Int(0, -1);
                if (at < 0 || at >= s.Length || v.Length < 2) return Val.Zero;
                // The new character is cut to a byte before it is stored.
                return Store(string.Concat(s.AsSpan(0, at), ((char)(byte)v[1].L).ToString(), s.AsSpan(at + 1)));
            }
            case "toCharArray" or "getBytes":
            {
                if (v.Length < 2 || v[0].O is not Val[] buf) throw new SketchException(line, $"{name}() needs a buffer and its size");
                // The copy is limited to the given size and to the room from the pointer's offset.
                int n = (int)Math.Min(v[1].L, buf.Length - v[0].I);
                // At most n - 1 characters are written, then zeros, so "hello" into size 4 gives
                // 'h','e','l',0.
                for (int i = 0; i < n; i++) buf[v[0].I + i] = Val.Typed(i < n - 1 && i < s.Length ? s[i] : 0, IntT.Char);
                return Val.Zero;
            }
        }

        throw new SketchException(line, $"'String' has no member named '{name}'");
    }

    /// <summary>Like C's strtol from the start of the text: leading spaces, a sign and digits; anything else stops it.</summary>
    internal static long ParseLong(string s, int radix, out int used)
    {
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        bool neg = false;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) neg = s[i++] == '-';
        // With radix 16 an optional 0x or 0X after the sign is skipped.
        if (radix == 16 && i + 1 < s.Length && s[i] == '0' && (s[i + 1] | 0x20) == 'x') i += 2;
        long v = 0;
        int start = i;
        for (; i < s.Length; i++)
        {
            // Letters count as digits from 10 upward, and any value not below radix ends the
            // number.
            int d = char.IsDigit(s[i]) ? s[i] - '0' : char.IsLetter(s[i]) ? (s[i] | 0x20) - 'a' + 10 : 99;
            if (d >= radix) break;
            // Overflow wraps silently instead of saturating.
            v = unchecked(v * radix + d);
        }

        // used is the index just past the last digit, so it includes leading spaces and the sign,
        // and is 0 when no digit was read: " -12ab" gives -12 with used 4.
        used = i == start ? 0 : i;
        return neg ? -v : v;
    }

    internal static double ParseDouble(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        int end = i;
        if (end < s.Length && (s[end] == '-' || s[end] == '+')) end++;
        while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.')) end++;
        // An exponent is taken only when digits follow it, so "3.5e" parses as 3.5.
        if (end < s.Length && (s[end] | 0x20) == 'e')
        {
            int e = end + 1;
            if (e < s.Length && (s[e] == '-' || s[e] == '+')) e++;
            if (e < s.Length && char.IsDigit(s[e]))
            {
                end = e;
                while (end < s.Length && char.IsDigit(s[end])) end++;
            }
        }

        // The scan accepts any run of digits and dots, so "1.2.3" fails TryParse and yields 0.
        return double.TryParse(s.AsSpan(i, end - i), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    internal void Declare(VarInit v, Frame f)
    {
        if (v.StaticIndex >= 0)
        {
            // A static local starts once, the first time its declaration runs.
            if (_staticDone[v.StaticIndex]) return;
            // The flag is set before the initializer runs.
            _staticDone[v.StaticIndex] = true;
        }

        // A reference declaration aliases the existing cell of a locatable initializer; anything
        // else gets a new one-element cell holding its starting value.
        Ref cell = v.IsRef && v.Init is LExpr target && target.Locatable
            ? target.Locate(this, f)
            : new Ref([Initial(v.Type, v.Init, v.CtorArgs, f, v.Line)], 0);
        if (v.Global) Globals[v.Slot] = cell;
        else f.Slots[v.Slot] = cell;
    }

    /// <summary>The starting value of a variable of type t: from its initializer, its constructor arguments, or zero.</summary>
    internal Val Initial(CType t, Expr? init, Expr[]? ctorArgs, Frame f, int line)
    {
        switch (t.Kind)
        {
            case CKind.Array:
                return MakeArray(t, init, f, line);
            case CKind.Struct:
                if (init is InitList list)
                {
                    // With constructors, a brace list is used as the constructor's arguments.
                    if (t.Def!.Ctors.Count > 0) return Construct(t.Def, list.Items, f, line);
                    // Without them it is an aggregate: defaults first, then the items overwrite
                    // fields in declaration order, and fields without an item keep their defaults.
                    var agg = Construct(t.Def, [], f, line);
                    var fields = ((StructObj)agg.O!).Fields;
                    if (list.Items.Length > fields.Length) throw new SketchException(line, $"too many initializers for '{t.Def.Name}'");
                    for (int i = 0; i < list.Items.Length; i++) fields[i] = Initial(t.Def.Fields[i].Type, list.Items[i], null, f, line);
                    return agg;
                }

                // A plain initializer is converted, which copies a struct value, and without one
                // the constructor arguments are used.
                return init is not null ? Convert(init.Eval(this, f), t, line) : Construct(t.Def!, ctorArgs ?? [], f, line);
            case CKind.Object:
                return init is not null ? init.Eval(this, f) : Val.Obj(CreateObject(t.Name!, EvalArgs(ctorArgs ?? [], f), line));
            case CKind.String:
                if (ctorArgs is { Length: > 0 }) return BuiltinString(EvalArgs(ctorArgs, f));
                // A brace list holding one item is unwrapped, and without an initializer the
                // String starts empty.
                return init is null ? Val.String("") : Convert(init is InitList l1 && l1.Items.Length == 1 ? l1.Items[0].Eval(this, f) : init.Eval(this, f), t, line);
        }

        if (init is InitList l)
        {
            if (l.Items.Length > 1) throw new SketchException(line, "too many initializers for a scalar");
            // {x} initializes a scalar like x, and {} leaves it to zero.
            init = l.Items.Length == 1 ? l.Items[0] : null;
        }

        // A constructor-style scalar such as int x(5) uses its first argument.
        init ??= ctorArgs is { Length: > 0 } ? ctorArgs[0] : null;
        return init is not null ? Convert(init.Eval(this, f), t, line) : Zero(t, f, line);
    }

    /// <summary>
    /// Arrays, structs, objects and Strings with no initializer fall back to Initial, so they get
    /// their own defaults and constructors.
    /// </summary>
    private Val Zero(CType t, Frame f, int line) => t.Kind switch
    {
        CKind.Int => Val.Typed(0, t.T),
        CKind.Float => Val.Float(0, t.T),
        CKind.Ptr => Val.Ptr(null, 0, t.Elem?.ElemCode ?? 0),
        CKind.Void or CKind.Auto => Val.Zero,
        _ => Initial(t, null, null, f, line),
    };

    private Val MakeArray(CType t, Expr? init, Frame f, int line)
    {
        var elem = t.Elem!;
        var arr = new Val[t.Length];
        if (init is InitList list)
        {
            if (list.Items.Length > arr.Length) throw new SketchException(line, "too many initializers for the array");
            // A list shorter than the array is padded with zero values.
            for (int i = 0; i < arr.Length; i++) arr[i] = i < list.Items.Length ? Initial(elem, list.Items[i], null, f, line) : Zero(elem, f, line);
        }
        else if (init is not null && elem.Kind == CKind.Int && init.Eval(this, f) is { Kind: ValKind.Str } sv)
        {
            var s = sv.S;
            // The string must fit without its terminator, so char a[5] = "abc" gives
            // 'a','b','c',0,0, and "abc" exactly fills a[3].
            if (s.Length > arr.Length) throw new SketchException(line, "initializer string is too long for the array");
            for (int i = 0; i < arr.Length; i++) arr[i] = Val.Typed(i < s.Length ? s[i] : 0, elem.T);
        }
        else
        {
            for (int i = 0; i < arr.Length; i++) arr[i] = Zero(elem, f, line);
        }

        // The variable holds a pointer to offset 0 of the new array.
        return Val.Ptr(arr, 0, elem.ElemCode);
    }

    /// <summary>A new instance: fields from their default initializers, then the constructor that fits the arguments.</summary>
    private Val Construct(StructDef def, Expr[] args, Frame caller, int line)
    {
        var obj = new StructObj(def, new Val[def.Fields.Count]);
        var self = new Frame(0, obj);
        // Field defaults are evaluated in a frame without locals whose object is obj, so they can
        // refer to earlier fields.
        for (int i = 0; i < def.Fields.Count; i++) obj.Fields[i] = Initial(def.Fields[i].Type, def.Fields[i].Init, null, self, line);
        if (def.Ctors.Count == 0)
        {
            if (args.Length > def.Fields.Count) throw new SketchException(line, $"no constructor of '{def.Name}' takes {args.Length} argument(s)");
            // Without constructors, positional arguments fill the leading fields in order.
            for (int i = 0; i < args.Length; i++) obj.Fields[i] = Convert(args[i].Eval(this, caller), def.Fields[i].Type, line);
            return Val.Struct(obj);
        }

        var ctor = SketchParser.Pick(def.Ctors, args) ?? throw new SketchException(line, $"no constructor of '{def.Name}' takes {args.Length} argument(s)");
        if (ctor.Body is null) throw new SketchException(line, $"undefined reference to '{def.Name}::{def.Name}'");
        var f = new Frame(ctor.LocalCount, obj);
        BindArgs(ctor, args, caller, f, line);
        // Member initializers run after BindArgs so they can use the parameters, and before the
        // body runs.
        foreach (var (field, initArgs) in ctor.Inits) obj.Fields[field] = Initial(def.Fields[field].Type, null, initArgs, f, line);
        Enter(ctor, f, line);
        return Val.Struct(obj);
    }
}
