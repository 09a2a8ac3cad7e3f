/*
 * Turns a sketch's token list into function, statement and expression trees for SketchProgram.
 * ParseProgram runs in three steps: PreScan registers every class and enum name as a type,
 * ParseTopLevel repeats until the End token, and Link binds calls and bare function names once
 * every function is known. The parser's state is a single cursor _p into the tokens, plus the
 * global, scope, type and prototype tables; _cls and _fn mark the class and function being parsed.
 * Variables get numbered slots as they are declared: globals and statics in one numbering, locals
 * per function. Method bodies inside a class are skipped on first reading and parsed afterwards by
 * moving the cursor back. Constant expressions are evaluated during parsing and replaced by their
 * values, with _impure showing whether an expression touched storage or made a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// Recursive-descent parser for the C/C++ subset Arduino sketches use. Names are resolved while
/// parsing, as a C compiler does (a variable must be declared before use); functions may be used
/// before their definition, as the Arduino builder's generated prototypes allow, and are bound by
/// <see cref="Link"/> once the whole sketch is read.
/// </summary>
internal sealed class SketchParser
{
    /// <summary>
    /// Const entries carry their value in VarInfo.Const, and their Index is unused (0).
    /// </summary>
    private enum VarKind { Local, Global, Field, Const }

    private sealed record VarInfo(VarKind Kind, int Index, CType Type, Val Const = default);

    /// <summary>
    /// Words that ParseType steps over or folds into the base type. Because unsigned, signed, long
    /// and short are included, "unsigned x" and "long n" are recognised as declarations.
    /// </summary>
    private static readonly HashSet<string> Qualifiers =
    [
        "const", "constexpr", "static", "volatile", "inline", "extern", "register", "PROGMEM", "mutable",
        "virtual", "explicit", "IRAM_ATTR", "ICACHE_RAM_ATTR", "typename", "unsigned", "signed", "long", "short",
    ];

    private static readonly HashSet<string> BaseTypeNames =
    [
        "void", "bool", "boolean", "char", "byte", "int", "float", "double", "size_t", "word", "int8_t", "uint8_t",
        "int16_t", "uint16_t", "int32_t", "uint32_t", "int64_t", "uint64_t", "String", "auto", "Servo", "SPISettings",
    ];

    private static readonly HashSet<string> AssignOps = ["=", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "<<=", ">>="];

    /// <summary>
    /// Board pin names such as A0, D13, GPIO2 or PB5. This is the last check before a name becomes
    /// a function reference.
    /// </summary>
    private static readonly Regex PinNameRx = new(@"^(A\d{1,2}|D\d{1,2}|GPIO\d{1,2}|GP\d{1,2}|P[A-L]\d{1,2}|SDA|SCL|MOSI|MISO|SCK|SS|LED_BUILTIN)$", RegexOptions.Compiled);

    private readonly List<Token> _t;
    private readonly SketchProgram _it;
    /// <summary>
    /// Cursor into _t. Peek clamps to the last token, so looking past the end keeps returning it.
    /// </summary>
    private int _p;

    /// <summary>
    /// Global variables, enumerators (bare and as Name::member) and static members, all keyed by
    /// the name the sketch writes.
    /// </summary>
    private readonly Dictionary<string, VarInfo> _globals = new(StringComparer.Ordinal);
    /// <summary>
    /// Block scopes of the function being parsed, innermost last; the list is empty outside any
    /// function.
    /// </summary>
    private readonly List<Dictionary<string, VarInfo>> _scopes = [];
    private readonly Dictionary<string, CType> _types = new(StringComparer.Ordinal);
    /// <summary>
    /// Parameter lists of prototypes, keyed "name/count", so that a later definition can take their
    /// default values.
    /// </summary>
    private readonly Dictionary<string, List<SketchParam>> _prototypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Calls by plain name, collected for Link to resolve against overloads or built-ins.
    /// </summary>
    private readonly List<Call> _calls = [];
    /// <summary>
    /// Bare names that matched nothing, such as a function passed as a callback; Link requires each
    /// to be a defined function.
    /// </summary>
    private readonly List<FuncRef> _refs = [];
    /// <summary>
    /// Next local slot in the current function. Slots are not reused when a block closes, so the
    /// final value is the frame size.
    /// </summary>
    private int _locals;
    /// <summary>
    /// Class whose body is being parsed; field names and bare method calls resolve through it.
    /// </summary>
    private StructDef? _cls;
    private SketchFunction? _fn;

    /// <summary>Counts nodes that read storage or call out, so a constant expression can be told apart.</summary>
    private int _impure;

    public SketchParser(List<Token> tokens, SketchProgram it)
    {
        _t = tokens;
        _it = it;
    }

    /// <summary>
    /// Every overload of a sketch function, in the order they are defined.
    /// </summary>
    public Dictionary<string, List<SketchFunction>> Functions { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Global declarations in source order.
    /// </summary>
    public List<Stmt> GlobalInits { get; } = [];

    /// <summary>
    /// Slots used by globals, including static members and function-local statics.
    /// </summary>
    public int GlobalCount { get; private set; }

    /// <summary>
    /// Sequence number for function-local statics; VarInit receives -1 for every other variable.
    /// </summary>
    public int StaticCount { get; private set; }

    private Token Cur => _t[_p];

    private Token Peek(int k = 1) => _t[Math.Min(_p + k, _t.Count - 1)];

    /// <summary>
    /// Keywords arrive as identifier tokens, so one test serves both keywords and punctuation.
    /// </summary>
    private static bool IsWord(Token t, string s) => t.Text == s && t.Kind is TokKind.Ident or TokKind.Punct;

    private bool Is(string s) => IsWord(Cur, s);

    /// <summary>
    /// "::" is tokenized as two ':' tokens, and "-&gt;" as '-' followed by '&gt;'.
    /// </summary>
    private bool IsScope => Is(":") && IsWord(Peek(), ":");

    private bool IsArrow => Is("-") && IsWord(Peek(), ">");

    private bool Accept(string s)
    {
        if (!Is(s)) return false;
        _p++;
        return true;
    }

    private SketchException Error(string message) => new(Cur.Line, message);

    private string Shown => Cur.Kind == TokKind.End ? "end of input" : $"'{Cur.Text}'";

    private void Expect(string s)
    {
        if (Accept(s)) return;
        // A missing ';' or ')' belongs to the line it was left off, not to the next token's line.
        int line = s is ";" or ")" && _p > 0 ? _t[_p - 1].Line : Cur.Line;
        throw new SketchException(line, $"expected '{s}' before {Shown}");
    }

    private string Ident()
    {
        if (Cur.Kind != TokKind.Ident) throw Error($"expected a name before {Shown}");
        return _t[_p++].Text;
    }

    private byte IntCode => _it.IntCode;

    /// <summary>
    /// Profiles with an int of 16 bits or fewer use a 32-bit double; all others use a 64-bit
    /// double.
    /// </summary>
    private byte DoubleBits => (byte)(_it.Profile.IntBits <= 16 ? 32 : 64);

    public void ParseProgram()
    {
        // Must run first, so that a parameter or variable can use a class declared further down.
        PreScan();
        while (Cur.Kind != TokKind.End)
        {
            ParseTopLevel();
        }

        Link();
    }

    /// <summary>Class and enum names are types from the start, so a function may take a class declared below it.</summary>
    private void PreScan()
    {
        // Looks only at pairs of identifiers; a struct or class name is registered with an empty
        // StructDef, which ParseClass later fills in.
        for (int i = 0; i + 1 < _t.Count; i++)
        {
            var w = _t[i].Text;
            if (_t[i].Kind != TokKind.Ident || _t[i + 1].Kind != TokKind.Ident) continue;
            // Skips "enum class X" and "enum struct X", so that X is not registered as a struct.
            bool afterEnum = i > 0 && _t[i - 1].Text == "enum";
            // The first registration wins; later mentions of the same name leave the entry alone.
            if ((w is "struct" or "class") && !afterEnum && !_types.ContainsKey(_t[i + 1].Text))
            {
                _types[_t[i + 1].Text] = new CType { Kind = CKind.Struct, Def = new StructDef(_t[i + 1].Text) };
            }
            else if (w == "enum" && _t[i + 1].Text is not ("class" or "struct"))
            {
                // Plain "enum Name" becomes the profile's int type; the scoped forms take the name
                // from the next token.
                _types[_t[i + 1].Text] = CType.Int(IntCode);
            }
            else if (w == "enum" && i + 2 < _t.Count && _t[i + 2].Kind == TokKind.Ident)
            {
                _types[_t[i + 2].Text] = CType.Int(IntCode);
            }
        }
    }

    // ---------------------------------------------------------------- types

    private bool IsTypeName(string w) =>
        BaseTypeNames.Contains(w) || _types.ContainsKey(w) || _it.IsLibraryType(w);

    private bool IsTypeStartAt(int k)
    {
        var t = Peek(k);
        if (t.Kind != TokKind.Ident) return false;
        if (Qualifiers.Contains(t.Text) || IsTypeName(t.Text)) return true;
        // An elaborated name such as "struct Point" counts as a type only if Point is already
        // known.
        return t.Text is "struct" or "class" or "enum" && IsTypeName(Peek(k + 1).Text);
    }

    /// <summary>Reads qualifiers and one base type: <c>static const unsigned long</c>, <c>Point</c>, <c>LiquidCrystal_I2C</c>.</summary>
    private CType ParseType(out bool isStatic, out bool isConst)
    {
        isStatic = isConst = false;
        bool unsigned = false, signed = false, shorty = false;
        int longs = 0;
        string? name = null;
        while (Cur.Kind == TokKind.Ident)
        {
            var w = Cur.Text;
            // __attribute__((...)) is skipped wherever it appears among the type words.
            if (w == "__attribute__")
            {
                _p++;
                SkipBalanced("(", ")");
                continue;
            }

            // Once a base type name has been read, only const, volatile or PROGMEM may follow, so
            // "int const x" parses and "Point p" stops before p.
            if (name is not null && w is not ("const" or "volatile" or "PROGMEM")) break;
            switch (w)
            {
                case "static": isStatic = true; break;
                case "const" or "constexpr": isConst = true; break;
                case "unsigned": unsigned = true; break;
                case "signed": signed = true; break;
                case "long": longs++; break;
                case "short": shorty = true; break;
                case "struct" or "class" or "enum" or "typename":
                    break;
                default:
                    if (Qualifiers.Contains(w)) break;
                    // A second type name, or an identifier that is not a type, ends the type; the
                    // cursor is left on it for the declarator.
                    if (name is not null || !IsTypeName(w)) goto done;
                    name = w;
                    break;
            }

            _p++;
        }

    done:
        if (name is null)
        {
            // Bare "unsigned", "long" or "short" stand for int; a name-less type with none of
            // these is an error.
            if (!unsigned && !signed && longs == 0 && !shorty) throw Error($"{Shown} does not name a type");
            name = "int";
        }

        byte u = unsigned ? IntT.Unsigned : (byte)0;
        // For int: short gives 16 bits, one long gives 32, two give 64, and otherwise the
        // profile's int. The unsigned flag is then added, so "unsigned long" becomes unsigned
        // 32-bit. For char, unsigned and signed choose U8 or I8, and plain char keeps its own
        // type.
        return name switch
        {
            "int" => CType.Int((byte)((shorty ? IntT.I16 : longs == 1 ? IntT.I32 : longs >= 2 ? IntT.I64 : IntCode & 0x3F) | u)),
            "char" => CType.Int(unsigned ? IntT.U8 : signed ? IntT.I8 : IntT.Char),
            "float" => CType.Float(32),
            "double" => CType.Float(DoubleBits),
            "bool" or "boolean" => CType.Int(IntT.Bool),
            "byte" or "uint8_t" => CType.Int(IntT.U8),
            "int8_t" => CType.Int(IntT.I8),
            "int16_t" => CType.Int(IntT.I16),
            "uint16_t" or "word" => CType.Int(IntT.U16),
            "int32_t" => CType.Int(IntT.I32),
            "uint32_t" => CType.Int(IntT.U32),
            "int64_t" => CType.Int(IntT.I64),
            "uint64_t" => CType.Int(IntT.U64),
            "size_t" => CType.Int(_it.Profile.IntBits <= 16 ? IntT.U16 : IntT.U32),
            "void" => CType.Void,
            "String" => CType.String,
            "auto" => CType.Auto,
            _ when _types.TryGetValue(name, out var t) => t,
            _ => new CType { Kind = CKind.Object, Name = name },
        };
    }

    /// <summary>A type in a cast or sizeof: base type plus stars.</summary>
    private CType ParseTypeName()
    {
        // Each '*' wraps the type in one more pointer level; const between the stars is read and
        // dropped.
        var t = ParseType(out _, out _);
        while (Accept("*") || Accept("const")) t = _t[_p - 1].Text == "*" ? CType.PtrTo(t) : t;
        return t;
    }

    /// <summary>Pointer stars, a reference mark, the name and array bounds.</summary>
    private (string Name, CType Type, bool IsRef, bool IsFunctionPointer) ParseDeclarator(CType type, bool isParam)
    {
        // Stars and '&' may come in any order with const and volatile between them; '&' only sets
        // the reference flag.
        bool isRef = false;
        while (true)
        {
            if (Accept("*")) type = CType.PtrTo(type);
            else if (Accept("&")) isRef = true;
            else if (!Accept("const") && !Accept("volatile")) break;
        }

        // "(*name)" marks a function pointer. It gets the Auto type, which the expression parser
        // later treats as callable.
        if (Is("(") && IsWord(Peek(), "*"))
        {
            // A function pointer, void (*callback)(int): the parameter list is skipped; the value is called as it is.
            _p += 2;
            var fname = Ident();
            Expect(")");
            SkipBalanced("(", ")");
            return (fname, CType.Auto, false, true);
        }

        // A parameter may be unnamed, as in "void f(int)"; it then gets an empty name.
        string name = isParam && Cur.Kind != TokKind.Ident ? "" : Ident();
        var dims = new List<int>();
        while (Accept("["))
        {
            if (Accept("]"))
            {
                // An empty bound is stored as 0; FixArrayLength later takes the length from the
                // initializer.
                dims.Add(0);
                continue;
            }

            // Bounds must be constant expressions, such as literals, folded consts or enumerators.
            dims.Add((int)ConstantOf(ParseExpr(), "array size").L);
            Expect("]");
        }

        while (Accept("PROGMEM") || Accept("__attribute__") && SkipBalanced("(", ")"))
        {
        }

        // Dimensions wrap from the last inward: "int a[2][3]" becomes an array of 2 arrays of 3
        // ints. For a parameter, the first dimension decays to a pointer.
        for (int i = dims.Count - 1; i >= 0; i--)
        {
            type = isParam && i == 0 ? CType.PtrTo(type) : CType.ArrayOf(type, dims[i]);
        }

        return (name, type, isRef, false);
    }

    /// <summary>
    /// Returns true only so that it can be used inside the condition at the PROGMEM loop; it leaves
    /// the cursor just past the matching close token.
    /// </summary>
    private bool SkipBalanced(string open, string close)
    {
        Expect(open);
        for (int depth = 1; depth > 0; _p++)
        {
            if (Cur.Kind == TokKind.End) throw Error($"expected '{close}' before end of input");
            if (Is(open)) depth++;
            else if (Is(close)) depth--;
        }

        return true;
    }

    /// <summary>
    /// Evaluates at parse time in an empty frame. Any failure other than a SketchException, for
    /// example reading a variable, is reported as "not a constant".
    /// </summary>
    private Val ConstantOf(Expr e, string what)
    {
        try
        {
            return e.Eval(_it, new Frame(0, null));
        }
        catch (Exception ex) when (ex is not SketchException)
        {
            throw new SketchException(e.Line, $"{what} is not a constant");
        }
    }

    // ---------------------------------------------------------------- top level

    private void ParseTopLevel()
    {
        // Stray semicolons at top level are ignored.
        if (Accept(";")) return;
        if (Is("typedef"))
        {
            ParseTypedef();
            return;
        }

        if (Is("template")) throw Error("templates are not supported");
        // using-directives and namespace aliases (no '{' after the name) are skipped up to their
        // ';'.
        if (Is("using") || Is("namespace") && Peek(2).Text != "{")
        {
            while (!Accept(";")) _p++;
            return;
        }

        // extern "C": a braced block is parsed as ordinary top-level code; a single declaration
        // after it is read on the next call.
        if (Is("extern") && Peek().Kind == TokKind.String)
        {
            _p += 2;
            if (Accept("{")) ParseUntilClose();
            return;
        }

        // The body of a namespace is parsed as top-level code, so its names are not qualified.
        if (Is("namespace"))
        {
            _p += 2;
            Expect("{");
            ParseUntilClose();
            return;
        }

        // Only "struct Name {" or "struct Name : Base" is a definition; "Name::" is left to the
        // out-of-class method path below.
        if ((Is("struct") || Is("class")) && Peek().Kind == TokKind.Ident && (IsWord(Peek(2), "{") || IsWord(Peek(2), ":") && !IsWord(Peek(3), ":")))
        {
            var def = ParseClass();
            ParseTrailingDeclarators(new CType { Kind = CKind.Struct, Def = def });
            return;
        }

        // Covers enum {, enum Name {, enum class Name {, and the forms with ": type".
        if (Is("enum") && (IsWord(Peek(), "{") || IsWord(Peek(2), "{") || IsWord(Peek(3), "{") || IsWord(Peek(2), ":") || IsWord(Peek(3), ":")))
        {
            var t = ParseEnum();
            ParseTrailingDeclarators(t);
            return;
        }

        if (!IsTypeStartAt(0))
        {
            // An identifier followed by '(' at top level is most likely a call, so the error says
            // so.
            throw Error(Cur.Kind == TokKind.Ident && IsWord(Peek(), "(")
                ? $"expected a declaration before '{Cur.Text}': statements belong inside a function"
                : $"{Shown} does not name a type");
        }

        int line = Cur.Line;
        var type = ParseType(out bool isStatic, out bool isConst);

        // Class::Class(...) or Class::~Class(): the "type" read was the class qualifier.
        if (type.Kind == CKind.Struct && IsScope)
        {
            // For a constructor the type just read is the class itself, because a constructor has
            // no return type.
            _p += 2;
            if (Accept("~"))
            {
                Ident();
                SkipFunctionRest();
                return;
            }

            ParseOutOfClassMethod(type.Def!, Ident(), CType.Void, line);
            return;
        }

        while (true)
        {
            var (name, t, isRef, _) = ParseDeclarator(type, false);
            // In "Type Class::method(", the declarator's name was the class name, so the real name
            // follows the "::".
            if (IsScope && _types.TryGetValue(name, out var owner) && owner.Def is { } def)
            {
                _p += 2;
                ParseOutOfClassMethod(def, Ident(), t, line);
                return;
            }

            // '(' followed by ')' or by a type makes a function; "Servo s(9)" stays a variable
            // with constructor arguments, while "Point p()" becomes a function.
            if (Is("(") && (IsWord(Peek(), ")") || IsTypeStartAt(1)))
            {
                ParseFunction(name, t, line);
                return;
            }

            // Each variable in a comma list gets its own entry in GlobalInits.
            GlobalInits.Add(DeclareVariable(name, t, isRef, isStatic, isConst, global: true, line));
            if (Accept(",")) continue;
            Expect(";");
            return;
        }
    }

    /// <summary>
    /// Parses top-level items until the closing brace, failing if the input ends first.
    /// </summary>
    private void ParseUntilClose()
    {
        while (!Accept("}"))
        {
            if (Cur.Kind == TokKind.End) throw Error("expected '}' before end of input");
            ParseTopLevel();
        }
    }

    /// <summary>
    /// Handles "struct P {...} a, b;". Outside a function the variables are globals; this includes
    /// enums declared inside a class body.
    /// </summary>
    private void ParseTrailingDeclarators(CType type)
    {
        int line = Cur.Line;
        while (!Accept(";"))
        {
            var (name, t, isRef, _) = ParseDeclarator(type, false);
            var decl = DeclareVariable(name, t, isRef, false, false, global: _fn is null, line);
            if (_fn is null) GlobalInits.Add(decl);
            Accept(",");
        }
    }

    /// <summary>
    /// Each declarator name becomes a type alias; array and pointer parts are included, so "typedef
    /// int Row[4]" names an array type.
    /// </summary>
    private void ParseTypedef()
    {
        Expect("typedef");
        CType type;
        if ((Is("struct") || Is("class")) && (IsWord(Peek(), "{") || IsWord(Peek(2), "{")))
        {
            type = new CType { Kind = CKind.Struct, Def = ParseClass() };
        }
        else if (Is("enum") && (IsWord(Peek(), "{") || IsWord(Peek(2), "{")))
        {
            type = ParseEnum();
        }
        else
        {
            type = ParseType(out _, out _);
        }

        do
        {
            var (name, t, _, _) = ParseDeclarator(type, false);
            _types[name] = t;
        }
        while (Accept(","));
        Expect(";");
    }

    private CType ParseEnum()
    {
        Expect("enum");
        // Scoped enums register their enumerators only in qualified form.
        bool scoped = Accept("class") || Accept("struct");
        string? name = Cur.Kind == TokKind.Ident ? Ident() : null;
        // An underlying type is read and ignored; every enum has the profile's int type.
        if (Accept(":")) ParseType(out _, out _);
        var type = CType.Int(IntCode);
        if (name is not null) _types[name] = type;
        Expect("{");
        long next = 0;
        while (!Accept("}"))
        {
            var member = Ident();
            // Values continue from the last one: enum {A, B = 5, C} gives 0, 5, 6.
            if (Accept("=")) next = ConstantOf(ParseCond(), "enumerator value").L;
            var value = Val.Typed(next++, IntCode);
            if (name is not null) _globals[name + "::" + member] = new VarInfo(VarKind.Const, 0, type, value);
            // Unscoped and anonymous enumerators are also visible by their bare name.
            if (!scoped || name is null) _globals[member] = new VarInfo(VarKind.Const, 0, type, value);
            // A trailing comma before '}' is allowed.
            if (!Accept(","))
            {
                Expect("}");
                break;
            }
        }

        return type;
    }

    // ---------------------------------------------------------------- classes

    private StructDef ParseClass()
    {
        _p++; // struct / class
        string name = Cur.Kind == TokKind.Ident ? Ident() : $"<anonymous@{Cur.Line}>";
        // Reuses the StructDef from PreScan, so types written before the definition refer to the
        // same, now filled-in, class.
        if (!_types.TryGetValue(name, out var type) || type.Def is null)
        {
            type = new CType { Kind = CKind.Struct, Def = new StructDef(name) };
            _types[name] = type;
        }

        var def = type.Def!;
        // Access specifiers and virtual are skipped; only one base is read.
        if (Accept(":"))
        {
            while (Accept("public") || Accept("private") || Accept("protected") || Accept("virtual"))
            {
            }

            var baseName = Ident();
            if (!_types.TryGetValue(baseName, out var bt) || bt.Def is null) throw Error($"'{baseName}' is not a class");
            // Base fields come first, so their indexes are the same in the derived class. Method
            // lists are copied per name, so an override does not change the base's list.
            def.Fields.AddRange(bt.Def.Fields);
            foreach (var (m, list) in bt.Def.Methods) def.Methods[m] = [.. list];
        }

        Expect("{");
        var outer = _cls;
        _cls = def;
        var bodies = new List<(SketchFunction Fn, int At)>();
        while (!Accept("}"))
        {
            if (Cur.Kind == TokKind.End) throw Error("expected '}' before end of input");
            if (Accept(";")) continue;
            if ((Is("public") || Is("private") || Is("protected")) && IsWord(Peek(), ":"))
            {
                _p += 2;
                continue;
            }

            if (Is("enum"))
            {
                ParseTrailingDeclarators(ParseEnum());
                continue;
            }

            if (Is("typedef"))
            {
                ParseTypedef();
                continue;
            }

            if (Is("friend")) throw Error("friend declarations are not supported");
            int line = Cur.Line;
            if (Accept("~"))
            {
                Ident();
                SkipFunctionRest();
                continue;
            }

            // The class's own name followed by '(' is a constructor.
            if (Is(def.Name) && IsWord(Peek(), "("))
            {
                _p++;
                bodies.AddRange(ParseMethodDecl(def, def.Name, CType.Void, ctor: true, line));
                continue;
            }

            var type0 = ParseType(out bool isStatic, out bool isConst);
            bool method = false;
            while (true)
            {
                if (Is("operator")) throw Error("operator overloading is not supported");
                var (fname, ft, isRef, _) = ParseDeclarator(type0, false);
                if (Is("("))
                {
                    bodies.AddRange(ParseMethodDecl(def, fname, ft, ctor: false, line));
                    method = true;
                    break;
                }

                // A static member is declared as a global, so its bare name also enters _globals.
                if (isStatic)
                {
                    // A static member is one global, reachable as Class::name and by its bare name inside the class.
                    var decl = DeclareVariable(fname, ft, isRef, false, isConst, global: true, line);
                    GlobalInits.Add(decl);
                    // Adds the qualified key Class::name for the same global slot.
                    _globals[def.Name + "::" + fname] = _globals[fname];
                }
                else
                {
                    Expr? init = null;
                    // Field initializers are stored as expressions and not evaluated here.
                    if (Accept("=")) init = Is("{") ? ParseInitList() : ParseAssign();
                    else if (Is("{")) init = ParseInitList();
                    def.Fields.Add((fname, FixArrayLength(ft, init), init));
                }

                if (!Accept(",")) break;
            }

            // A method declaration ends inside ParseMethodDecl, so no ';' is expected after it.
            if (!method) Expect(";");
        }

        // Marked complete before the stored bodies are parsed, so that each method can use members
        // declared after it.
        def.Complete = true;
        foreach (var (fn, at) in bodies) ParseBodyAt(fn, at);
        _cls = outer;
        return def;
    }

    /// <summary>Reads a method's parameters; its body is parsed after the class, when every member is known.</summary>
    private List<(SketchFunction, int)> ParseMethodDecl(StructDef def, string name, CType returns, bool ctor, int line)
    {
        // Trailing const, override and noexcept are accepted and ignored.
        var ps = ParseParams();
        while (Accept("const") || Accept("override") || Accept("noexcept"))
        {
        }

        // A definition with the same name and parameter count as an earlier bodiless declaration
        // fills that declaration in instead of adding an overload.
        var fn = FindDeclared(def, name, ctor, ps.Count) ?? AddMethod(def, name, returns, ps, ctor, line);
        // "= 0", "= default" and similar forms are skipped to ';' and leave the method without a
        // body.
        if (Accept("="))
        {
            while (!Accept(";")) _p++;
            return [];
        }

        if (Accept(";")) return [];
        // Remembers where the member initializer list or the body starts; both are skipped now and
        // parsed by ParseBodyAt later.
        int at = _p;
        if (Is(":"))
        {
            while (!Is("{")) _p++;
        }

        SkipBalanced("{", "}");
        return [(fn, at)];
    }

    /// <summary>
    /// Only matches methods declared by this class, still without a body, with the same parameter
    /// count.
    /// </summary>
    private static SketchFunction? FindDeclared(StructDef def, string name, bool ctor, int count)
    {
        var list = ctor ? def.Ctors : def.Methods.GetValueOrDefault(name);
        return list?.FirstOrDefault(f => f.Params.Count == count && f.Body is null && f.Owner == def);
    }

    private static SketchFunction AddMethod(StructDef def, string name, CType returns, List<SketchParam> ps, bool ctor, int line)
    {
        var fn = new SketchFunction(name, returns, ps, line) { Owner = def };
        if (ctor)
        {
            def.Ctors.Add(fn);
        }
        else
        {
            if (!def.Methods.TryGetValue(name, out var list)) def.Methods[name] = list = [];
            // A redefinition in a derived class replaces the inherited one with the same parameter count.
            list.RemoveAll(m => m.Owner != def && m.Params.Count == ps.Count);
            list.Add(fn);
        }

        return fn;
    }

    private void ParseOutOfClassMethod(StructDef def, string name, CType returns, int line)
    {
        // A method named after its class is a constructor.
        bool ctor = name == def.Name;
        var ps = ParseParams();
        while (Accept("const") || Accept("override"))
        {
        }

        var fn = FindDeclared(def, name, ctor, ps.Count) ?? AddMethod(def, name, returns, ps, ctor, line);
        for (int i = 0; i < ps.Count && i < fn.Params.Count; i++)
        {
            // The definition names the parameters; the declaration in the class keeps the defaults.
            fn.Params[i] = ps[i] with { Default = fn.Params[i].Default ?? ps[i].Default };
        }

        // A bare declaration outside the class adds no body.
        if (Accept(";")) return;
        var outer = _cls;
        _cls = def;
        // Parsed in place: the body starts at the cursor, with _cls set so that fields resolve.
        ParseBodyAt(fn, _p);
        _cls = outer;
    }

    private void ParseBodyAt(SketchFunction fn, int at)
    {
        // For a stored body the cursor is put back where it was afterwards; for a body parsed in
        // place it stays past the body.
        int back = _p;
        _p = at;
        BeginFunction(fn);
        // Member initializer list: each entry takes parentheses or braces, and an entry whose name
        // is not a field of the owner is parsed but not kept.
        if (Accept(":"))
        {
            do
            {
                var field = Ident();
                int index = fn.Owner!.FieldIndex(field);
                Expr[] args = Is("{") ? ParseInitList().Items : ParseArgs();
                if (index >= 0) fn.Inits.Add((index, args));
            }
            while (Accept(","));
        }

        fn.Body = ParseBlock();
        EndFunction(fn);
        if (_p < back) _p = back;
    }

    private void SkipFunctionRest()
    {
        // Skips the parameter list, then either ';' or a braced body.
        SkipBalanced("(", ")");
        if (!Accept(";")) SkipBalanced("{", "}");
    }

    // ---------------------------------------------------------------- functions

    private List<SketchParam> ParseParams()
    {
        Expect("(");
        var ps = new List<SketchParam>();
        if (Accept(")")) return ps;
        // "(void)" means no parameters.
        if (Is("void") && IsWord(Peek(), ")"))
        {
            _p += 2;
            return ps;
        }

        do
        {
            var type = ParseType(out _, out _);
            var (name, t, isRef, _) = ParseDeclarator(type, true);
            Expr? def = Accept("=") ? ParseAssign() : null;
            ps.Add(new SketchParam(name, t, isRef, def));
        }
        while (Accept(","));
        Expect(")");
        return ps;
    }

    private void ParseFunction(string name, CType returns, int line)
    {
        var ps = ParseParams();
        if (Accept(";"))
        {
            // A prototype only records its parameters; the function is created by its definition.
            _prototypes[name + "/" + ps.Count] = ps;
            return;
        }

        if (_prototypes.TryGetValue(name + "/" + ps.Count, out var proto))
        {
            // Defaults written on the prototype carry over to the definition unless the definition
            // gives its own.
            for (int i = 0; i < ps.Count; i++) ps[i] = ps[i] with { Default = ps[i].Default ?? proto[i].Default };
        }

        var fn = new SketchFunction(name, returns, ps, line);
        // Every definition is added, so overloads with the same name sit side by side.
        if (!Functions.TryGetValue(name, out var list)) Functions[name] = list = [];
        list.Add(fn);
        BeginFunction(fn);
        fn.Body = ParseBlock();
        EndFunction(fn);
    }

    private void BeginFunction(SketchFunction fn)
    {
        _fn = fn;
        _locals = 0;
        _scopes.Clear();
        _scopes.Add(new Dictionary<string, VarInfo>(StringComparer.Ordinal));
        foreach (var p in fn.Params)
        {
            // Parameters take local slots 0..n−1 in the outermost scope.
            _scopes[0][p.Name] = new VarInfo(VarKind.Local, _locals++, p.Type);
        }
    }

    private void EndFunction(SketchFunction fn)
    {
        // The frame size is the number of slots ever handed out in the function.
        fn.LocalCount = _locals;
        _scopes.Clear();
        _fn = null;
    }

    // ---------------------------------------------------------------- variables

    private static CType FixArrayLength(CType t, Expr? init)
    {
        // Only arrays of unknown length with an initializer change: int a[] = {1, 2, 3} gets 3,
        // char s[] = "hi" gets 3 including the terminator, and any other initializer gives 0.
        if (t.Kind != CKind.Array || t.Length != 0 || init is null) return t;
        int n = init switch
        {
            InitList l => l.Items.Length,
            Lit { Value.Kind: ValKind.Str } s => s.Value.S.Length + 1,
            _ => 0,
        };
        return CType.ArrayOf(t.Elem!, n);
    }

    private Stmt DeclareVariable(string name, CType t, bool isRef, bool isStatic, bool isConst, bool global, int line)
    {
        Expr? init = null;
        Expr[]? ctorArgs = null;
        // A snapshot taken before the initializer is parsed; the count stays the same only if the
        // initializer neither touched storage nor made a call.
        int impure = _impure;
        if (Accept("="))
        {
            init = Is("{") ? ParseInitList() : ParseAssign();
        }
        else if (Is("{"))
        {
            init = ParseInitList();
        }
        else if (Is("("))
        {
            // "Type name(args)" passes the arguments to the constructor.
            ctorArgs = ParseArgs();
        }

        t = FixArrayLength(t, init);
        if (t.Kind == CKind.Void) throw new SketchException(line, $"variable '{name}' declared void");
        // auto takes the initializer's type when it is known, and otherwise stays Auto.
        if (t.Kind == CKind.Auto && init is not null && init.Type is { } inferred) t = inferred;

        // A const scalar with a constant initializer is folded, so it can size arrays and label cases.
        if (isConst && !isRef && init is not null && init is not InitList && _impure == impure && t.IsNumber)
        {
            var value = _it.Convert(ConstantOf(init, "initializer"), t, line);
            Register(name, new VarInfo(VarKind.Const, 0, t, value), global);
            // A folded constant takes no slot and produces an empty statement.
            return new Block([]);
        }

        // Static locals live in global slots, so they keep their value between calls.
        bool inGlobal = global || isStatic;
        int slot = inGlobal ? GlobalCount++ : _locals++;
        var info = new VarInfo(inGlobal ? VarKind.Global : VarKind.Local, slot, t);
        // Function-local statics also get a sequence number; every other variable gets -1.
        var v = new VarInit(slot, inGlobal, t, init, ctorArgs, isRef, isStatic && !global ? StaticCount++ : -1, line);
        Register(name, info, global);
        return new Decl([v]) { Line = line };
    }

    private void Register(string name, VarInfo info, bool global)
    {
        // A static local is registered in its block's scope even though its slot is global.
        if (global || _scopes.Count == 0) _globals[name] = info;
        else _scopes[^1][name] = info;
    }

    private InitList ParseInitList()
    {
        int line = Cur.Line;
        Expect("{");
        var items = new List<Expr>();
        while (!Accept("}"))
        {
            // Nested braces become nested lists, as in {{1, 2}, {3, 4}}.
            items.Add(Is("{") ? ParseInitList() : ParseAssign());
            if (!Accept(","))
            {
                Expect("}");
                break;
            }
        }

        return new InitList([.. items]) { Line = line };
    }

    // ---------------------------------------------------------------- statements

    private Block ParseBlock()
    {
        Expect("{");
        // Each block opens a scope that is removed at its '}'; the slots taken inside stay
        // allocated.
        _scopes.Add(new Dictionary<string, VarInfo>(StringComparer.Ordinal));
        var items = new List<Stmt>();
        while (!Accept("}"))
        {
            if (Cur.Kind == TokKind.End) throw Error("expected '}' before end of input");
            items.Add(ParseStatement());
        }

        _scopes.RemoveAt(_scopes.Count - 1);
        return new Block([.. items]);
    }

    private Stmt ParseStatement()
    {
        int line = Cur.Line;
        if (Is("{")) return ParseBlock();
        // A lone ';' becomes an empty block.
        if (Accept(";")) return new Block([]);
        if (Cur.Kind == TokKind.Ident)
        {
            switch (Cur.Text)
            {
                case "if":
                {
                    _p++;
                    Expect("(");
                    var test = ParseExpr();
                    Expect(")");
                    var yes = ParseScoped();
                    // An else always attaches to the nearest if, because the inner statement parse
                    // consumes it first.
                    var no = Accept("else") ? ParseScoped() : null;
                    return new If(test, yes, no) { Line = line };
                }
                case "while":
                {
                    _p++;
                    Expect("(");
                    var test = ParseExpr();
                    Expect(")");
                    // The final flag is true for while and for, and false only for do-while.
                    return new Loop(null, test, null, ParseScoped(), true) { Line = line };
                }
                case "do":
                {
                    _p++;
                    var body = ParseScoped();
                    Expect("while");
                    Expect("(");
                    var test = ParseExpr();
                    Expect(")");
                    Expect(";");
                    return new Loop(null, test, null, body, false) { Line = line };
                }
                case "for":
                    return ParseFor(line);
                case "switch":
                    return ParseSwitch(line);
                case "return":
                {
                    _p++;
                    var value = Is(";") ? null : ParseExpr();
                    Expect(";");
                    // The return carries the enclosing function's return type, which is null
                    // outside a function.
                    return new Jump(Flow.Return, value, _fn?.Returns) { Line = line };
                }
                case "break" or "continue":
                {
                    var flow = Cur.Text == "break" ? Flow.Break : Flow.Continue;
                    _p++;
                    Expect(";");
                    return new Jump(flow, null, null) { Line = line };
                }
                case "goto":
                    throw Error("goto is not supported");
                case "case" or "default":
                    throw Error($"'{Cur.Text}' label not within a switch statement");
            }

            // Statements starting with a keyword are handled above; a declaration is tried before
            // falling back to an expression.
            if (IsDeclStart()) return ParseLocalDecl(line);
        }

        var e = ParseExpr();
        Expect(";");
        return new ExprStmt(e) { Line = line };
    }

    /// <summary>The body of an if or loop gets its own scope even without braces.</summary>
    private Stmt ParseScoped()
    {
        _scopes.Add(new Dictionary<string, VarInfo>(StringComparer.Ordinal));
        var s = ParseStatement();
        _scopes.RemoveAt(_scopes.Count - 1);
        return s;
    }

    private bool IsDeclStart()
    {
        if (!IsTypeStartAt(0)) return false;
        if (Qualifiers.Contains(Cur.Text)) return true;
        var next = Peek();
        // A type name followed by '(', '.', or '::' starts an expression such as int(x) or
        // Class::member, not a declaration; a leading qualifier always means a declaration.
        return !(IsWord(next, "(") || IsWord(next, ".") || IsWord(next, ":") && IsWord(Peek(2), ":"));
    }

    private Stmt ParseLocalDecl(int line)
    {
        // Classes may only be defined at top level.
        if ((Is("struct") || Is("class")) && IsWord(Peek(2), "{")) throw Error("a class must be declared outside functions");
        var type = ParseType(out bool isStatic, out bool isConst);
        var decls = new List<Stmt>();
        do
        {
            var (name, t, isRef, _) = ParseDeclarator(type, false);
            // '(' followed by ')' or a type after a local name would be a nested function, which
            // is rejected.
            if (Is("(") && (IsWord(Peek(), ")") || IsTypeStartAt(1))) throw Error("a function must be defined outside other functions");
            decls.Add(DeclareVariable(name, t, isRef, isStatic, isConst, global: false, line));
        }
        while (Accept(","));
        Expect(";");
        return decls.Count == 1 ? decls[0] : new Block([.. decls]);
    }

    private Stmt ParseFor(int line)
    {
        _p++;
        Expect("(");
        // This scope wraps the init part, so a loop variable is visible in the test, step and body
        // and disappears after the loop.
        _scopes.Add(new Dictionary<string, VarInfo>(StringComparer.Ordinal));
        Stmt? init = null;
        if (!Accept(";"))
        {
            if (IsDeclStart())
            {
                init = ParseLocalDecl(line);
            }
            else
            {
                init = new ExprStmt(ParseExpr()) { Line = line };
                Expect(";");
            }
        }

        // After "for (int x" a ':' means a range-based loop, which is rejected.
        if (Is(":")) throw Error("range-based for loops are not supported");
        var test = Is(";") ? null : ParseExpr();
        Expect(";");
        var step = Is(")") ? null : ParseExpr();
        Expect(")");
        var body = ParseScoped();
        _scopes.RemoveAt(_scopes.Count - 1);
        return new Loop(init, test, step, body, true) { Line = line };
    }

    private Stmt ParseSwitch(int line)
    {
        _p++;
        Expect("(");
        var value = ParseExpr();
        Expect(")");
        Expect("{");
        _scopes.Add(new Dictionary<string, VarInfo>(StringComparer.Ordinal));
        // Each label records its expression (null for default) and the index of the first
        // statement after it. The statements form one flat list with one scope, so execution falls
        // through from label to label.
        var labels = new List<(Expr?, int)>();
        var items = new List<Stmt>();
        while (!Accept("}"))
        {
            if (Cur.Kind == TokKind.End) throw Error("expected '}' before end of input");
            if (Accept("case"))
            {
                // A case value is read with ParseCond, so a comma cannot appear in it.
                labels.Add((ParseCond(), items.Count));
                Expect(":");
            }
            else if (Accept("default"))
            {
                Expect(":");
                labels.Add((null, items.Count));
            }
            else
            {
                items.Add(ParseStatement());
            }
        }

        _scopes.RemoveAt(_scopes.Count - 1);
        return new Switch(value, labels, [.. items]) { Line = line };
    }

    // ---------------------------------------------------------------- expressions

    private Expr ParseExpr()
    {
        var e = ParseAssign();
        while (Accept(","))
        {
            // The comma operator builds left-nested nodes: a, b, c becomes ((a, b), c).
            e = new Comma(e, ParseAssign()) { Line = e.Line };
        }

        return e;
    }

    private Expr ParseAssign()
    {
        int line = Cur.Line;
        var left = ParseCond();
        // The right side recurses into ParseAssign, so a = b = c assigns right to left.
        if (Cur.Kind == TokKind.Punct && AssignOps.Contains(Cur.Text))
        {
            var op = _t[_p++].Text;
            // Only plain '=' accepts a braced list on the right.
            var right = op == "=" && Is("{") ? ParseInitList() : ParseAssign();
            // An unknown name on the left is reported as undeclared rather than as not being an
            // lvalue.
            if (left is FuncRef unknown && !Functions.ContainsKey(unknown.Name)) throw new SketchException(line, $"'{unknown.Name}' was not declared in this scope");
            if (left is not LExpr target) throw new SketchException(line, "lvalue required as left operand of assignment");
            _impure++;
            return new Assign(target, op, right) { Line = line, Type = target.Type };
        }

        return left;
    }

    private Expr ParseCond()
    {
        var test = ParseBinary(1);
        if (!Accept("?")) return test;
        // The middle part may contain commas; the node's type is taken from the middle branch.
        var yes = ParseExpr();
        Expect(":");
        var no = ParseAssign();
        return new Cond(test, yes, no) { Line = test.Line, Type = yes.Type };
    }

    /// <summary>
    /// Higher numbers bind tighter; 0 means the token is not a binary operator and ends the loop in
    /// ParseBinary.
    /// </summary>
    private static int Precedence(string op) => op switch
    {
        "||" => 1,
        "&&" => 2,
        "|" => 3,
        "^" => 4,
        "&" => 5,
        "==" or "!=" => 6,
        "<" or ">" or "<=" or ">=" => 7,
        "<<" or ">>" => 8,
        "+" or "-" => 9,
        "*" or "/" or "%" => 10,
        _ => 0,
    };

    private Expr ParseBinary(int min)
    {
        var left = ParseUnary();
        // Precedence climbing: the right side is parsed at p + 1, so operators of equal precedence
        // group to the left, and a − b − c becomes (a − b) − c.
        while (Cur.Kind == TokKind.Punct && Precedence(Cur.Text) is var p && p >= min && p > 0)
        {
            int line = Cur.Line;
            var op = _t[_p++].Text;
            var right = ParseBinary(p + 1);
            // && and || get their own Logical node, which has no type.
            left = op is "&&" or "||"
                ? new Logical(op == "&&", left, right) { Line = line }
                : new Binary(op, left, right) { Line = line, Type = ResultType(op, left.Type, right.Type) };
        }

        return left;
    }

    /// <summary>Only what sizeof and auto need: arithmetic keeps a floating type, comparisons give int.</summary>
    private CType? ResultType(string op, CType? a, CType? b)
    {
        // Comparisons give int. A float operand makes the result float, using the wider width when
        // both are float (32 and 64 give 64). Otherwise String wins, two ints take their common
        // type, and anything else is unknown.
        if (op is "==" or "!=" or "<" or ">" or "<=" or ">=") return CType.Int(IntCode);
        if (a?.Kind == CKind.Float || b?.Kind == CKind.Float) return CType.Float(a?.Kind == CKind.Float && b?.Kind == CKind.Float ? Math.Max(a.T, b.T) : a?.Kind == CKind.Float ? a.T : b!.T);
        if (a?.Kind == CKind.String || b?.Kind == CKind.String) return CType.String;
        return a is { Kind: CKind.Int } && b is { Kind: CKind.Int } ? CType.Int(_it.Common(a.T, b.T)) : null;
    }

    private Expr ParseUnary()
    {
        int line = Cur.Line;
        if (Cur.Kind == TokKind.Punct)
        {
            switch (Cur.Text)
            {
                case "++" or "--":
                {
                    // Prefix increment and decrement need an lvalue, checked here at parse time.
                    bool inc = _t[_p++].Text == "++";
                    var target = ParseUnary() as LExpr ?? throw new SketchException(line, "lvalue required as increment operand");
                    _impure++;
                    return new IncDec(target, inc, prefix: true) { Line = line, Type = target.Type };
                }
                case "+" or "-" or "!" or "~":
                {
                    var op = _t[_p++].Text;
                    var operand = ParseUnary();
                    // '!' always gives int; the other unary operators keep the operand's type.
                    var type = op == "!" ? CType.Int(IntCode) : operand.Type;
                    return new Unary(op, operand) { Line = line, Type = type };
                }
                case "*":
                {
                    _p++;
                    var operand = ParseUnary();
                    _impure++;
                    // A dereference reads storage, so it makes the expression impure.
                    return new Deref(operand) { Line = line, Type = operand.Type?.Elem };
                }
                case "&":
                {
                    _p++;
                    var operand = ParseUnary();
                    return new AddrOf(operand) { Line = line, Type = operand.Type is { } ot ? CType.PtrTo(ot) : null };
                }
                // '(' followed by a type is a cast unless the token after the first type word is
                // '(' or '.', as in (String(x)) or (Serial.read()).
                case "(" when IsTypeStartAt(1) && !IsWord(Peek(2), "(") && !IsWord(Peek(2), "."):
                {
                    _p++;
                    var to = ParseTypeName();
                    Expect(")");
                    var operand = ParseUnary();
                    return new Cast(to, operand) { Line = line, Type = to };
                }
            }
        }

        if (Is("sizeof"))
        {
            _p++;
            CType? t;
            if (Is("(") && IsTypeStartAt(1))
            {
                _p++;
                t = ParseTypeName();
                Expect(")");
            }
            else
            {
                // sizeof does not evaluate its operand, so its reads do not count and sizeof(arr)
                // can still fold a constant.
                int impure = _impure;
                t = ParseUnary().Type;
                _impure = impure;
            }

            if (t is null || t.Kind is CKind.Void or CKind.Auto) throw new SketchException(line, "sizeof of an expression whose type is not known");
            // The result has a size_t-like type: U16 on profiles with an int of 16 bits or fewer,
            // U32 otherwise.
            var st = CType.Int(_it.Profile.IntBits <= 16 ? IntT.U16 : IntT.U32);
            return new Lit(Val.Typed(t.Size(_it.Profile.IntBits), st.T)) { Line = line, Type = st };
        }

        return ParsePostfix(ParsePrimary());
    }

    private Expr ParsePostfix(Expr e)
    {
        while (true)
        {
            int line = Cur.Line;
            if (Accept("["))
            {
                var index = ParseExpr();
                Expect("]");
                _impure++;
                // Indexing an array or pointer gives its element type, and indexing a String gives
                // char; anything else is unknown.
                var et = e.Type?.Kind is CKind.Array or CKind.Ptr ? e.Type.Elem : e.Type?.Kind == CKind.String ? CType.Int(IntT.Char) : null;
                e = new Index(e, index) { Line = line, Type = et };
            }
            else if (Is(".") || IsArrow)
            {
                // a->b is parsed as (*a).b.
                if (IsArrow)
                {
                    _p++;
                    e = new Deref(e) { Line = line, Type = e.Type?.Elem };
                }

                _p++;
                var name = Ident();
                _impure++;
                if (Is("("))
                {
                    // Methods of built-in objects are checked during parsing, so a misspelt Serial
                    // method fails before the sketch runs.
                    if (e is BuiltinObject bo && !SketchProgram.BuiltinObjectHas(ObjectName(bo), name))
                    {
                        throw new SketchException(line, $"'{ObjectName(bo)}' has no member named '{name}'");
                    }

                    var args = ParseArgs();
                    e = new MethodCall(e, name, args) { Line = line, Type = MethodType(e.Type, name) };
                }
                else
                {
                    CType? ft = null;
                    // A field access on a known class is typed from the field; otherwise the type
                    // stays unknown.
                    if (e.Type?.Def is { } def && def.FieldIndex(name) is var fi && fi >= 0) ft = def.Fields[fi].Type;
                    e = new Member(e, name) { Line = line, Type = ft };
                }
            }
            else if ((Is("++") || Is("--")) && e is LExpr target)
            {
                // Postfix ++ and -- only apply to lvalues.
                bool inc = _t[_p++].Text == "++";
                _impure++;
                e = new IncDec(target, inc, prefix: false) { Line = line, Type = target.Type };
            }
            else
            {
                return e;
            }
        }
    }

    private static string ObjectName(BuiltinObject bo) => bo.Type!.Name!;

    private static CType? MethodType(CType? receiver, string name)
    {
        // A class method's type is the first overload's return type. For String only a few methods
        // are typed; everything else is unknown.
        if (receiver?.Def is { } def && def.Methods.TryGetValue(name, out var list) && list.Count > 0) return list[0].Returns;
        if (receiver?.Kind == CKind.String) return name is "length" or "indexOf" or "lastIndexOf" or "toInt" ? CType.Int(IntT.I32) : name is "substring" or "c_str" ? CType.String : null;
        return null;
    }

    private Expr[] ParseArgs()
    {
        Expect("(");
        var args = new List<Expr>();
        if (Accept(")")) return [];
        do
        {
            // A braced list may be passed directly as an argument.
            args.Add(Is("{") ? ParseInitList() : ParseAssign());
        }
        while (Accept(","));
        Expect(")");
        return [.. args];
    }

    private Expr ParsePrimary()
    {
        var tok = Cur;
        int line = tok.Line;
        switch (tok.Kind)
        {
            case TokKind.Int:
                _p++;
                var it = IntLiteralType(tok);
                return new Lit(Val.Typed(tok.IntValue, it)) { Line = line, Type = CType.Int(it) };
            case TokKind.Float:
                _p++;
                // Every floating literal is given the double width for the profile.
                return new Lit(Val.Float(tok.FloatValue, DoubleBits)) { Line = line, Type = CType.Float(DoubleBits) };
            case TokKind.Char:
                _p++;
                return new Lit(Val.Typed(tok.IntValue, IntT.Char)) { Line = line, Type = CType.Int(IntT.Char) };
            case TokKind.String:
            {
                // Adjacent string literals are joined: "ab" "cd" becomes "abcd", typed as char[5].
                var sb = new StringBuilder();
                while (Cur.Kind == TokKind.String) sb.Append(_t[_p++].Text);
                return new Lit(Val.Str(sb.ToString())) { Line = line, Type = CType.ArrayOf(CType.Int(IntT.Char), sb.Length + 1) };
            }
            case TokKind.End:
                throw Error("expected an expression before end of input");
        }

        if (Accept("("))
        {
            var e = ParseExpr();
            Expect(")");
            return e;
        }

        // A braced list can appear as an expression, for example after return.
        if (Is("{")) return ParseInitList();
        if (tok.Kind != TokKind.Ident) throw Error($"expected an expression before {Shown}");

        // A type name followed by '(' is a conversion or a temporary: int(x), String(n, HEX), Point(1, 2).
        if (IsTypeStartAt(0) && !Qualifiers.Contains(tok.Text) && IsWord(Peek(), "(") && tok.Text != "String")
        {
            var t = ParseType(out _, out _);
            var args = ParseArgs();
            _impure++;
            if (t.IsNumber)
            {
                // A numeric conversion takes exactly one value and becomes a Cast.
                if (args.Length != 1) throw new SketchException(line, $"'{tok.Text}()' takes one value");
                return new Cast(t, args[0]) { Line = line, Type = t };
            }

            return new Construct(t, args) { Line = line, Type = t };
        }

        _p++;
        string name = tok.Text;
        // std::x is treated as plain x, while any other A::b is looked up under the joined key
        // "A::b", as enumerators and static members are registered.
        if (IsScope)
        {
            _p += 2;
            var member = Ident();
            name = name == "std" ? member : name + "::" + member;
        }

        switch (name)
        {
            case "true" or "false":
                return new Lit(Val.Typed(name == "true" ? 1 : 0, IntT.Bool)) { Line = line, Type = CType.Int(IntT.Bool) };
            case "NULL" or "nullptr":
                return new Lit(Val.Ptr(null, 0, 0)) { Line = line };
            case "this":
                return new ThisExpr { Line = line, Type = _cls is null ? null : CType.PtrTo(new CType { Kind = CKind.Struct, Def = _cls }) };
            case "static_cast" or "reinterpret_cast" or "const_cast" or "dynamic_cast":
            {
                Expect("<");
                var to = ParseTypeName();
                Expect(">");
                Expect("(");
                var operand = ParseExpr();
                Expect(")");
                return new Cast(to, operand) { Line = line, Type = to };
            }
        }

        if (Lookup(name) is { } v)
        {
            // Named constants become literals and do not make the expression impure, so their uses
            // can still fold.
            if (v.Kind == VarKind.Const) return new Lit(v.Const) { Line = line, Type = v.Type };
            _impure++;
            LExpr e = v.Kind switch
            {
                VarKind.Local => new LocalVar(v.Index),
                VarKind.Field => new FieldVar(v.Index),
                _ => new GlobalVar(v.Index),
            };
            e.Line = line;
            e.Type = v.Type;
            // A variable of type Auto followed by '(' is a function pointer and is called through
            // its value.
            if (Is("(") && v.Type.Kind == CKind.Auto)
            {
                var call = new Call(name, ParseArgs()) { Line = line, Callee = e };
                return call;
            }

            return e;
        }

        _impure++;
        if (Is("("))
        {
            // Inside a class, a bare call to one of its methods becomes this->method(...).
            if (_cls is not null && _cls.Methods.ContainsKey(name))
            {
                return new MethodCall(new ThisExpr { Line = line }, name, ParseArgs()) { Line = line, Type = _cls.Methods[name][0].Returns };
            }

            // Resolved later by Link, which allows calls to functions defined further down.
            var call = new Call(name, ParseArgs()) { Line = line };
            _calls.Add(call);
            return call;
        }

        if (SketchProgram.IsBuiltinObject(name))
        {
            return new BuiltinObject(name) { Line = line, Type = new CType { Kind = CKind.Object, Name = name } };
        }

        if (SketchProgram.TryBuiltinConstant(name, _it.Profile, out var c) || _it.TryLibraryConstant(name, out c))
        {
            // Undoes the impure count added above, because a built-in or library constant is a
            // literal.
            _impure--;
            return new Lit(c) { Line = line, Type = c.Kind == ValKind.Int ? CType.Int(c.T) : c.Kind == ValKind.Float ? CType.Float(c.T) : null };
        }

        if (PinNameRx.IsMatch(name)) return new PinName(name) { Line = line, Type = CType.Int(IntCode) };

        // A bare name that matches nothing else is taken as a function reference and must exist by
        // Link time.
        var fr = new FuncRef(name) { Line = line, Type = CType.Auto };
        _refs.Add(fr);
        return fr;
    }

    /// <summary>
    /// Lookup order is innermost scope outward, then the current class's fields, then its static
    /// members, then globals; so a local hides a field and a field hides a global.
    /// </summary>
    private VarInfo? Lookup(string name)
    {
        for (int i = _scopes.Count - 1; i >= 0; i--)
        {
            if (_scopes[i].TryGetValue(name, out var v)) return v;
        }

        if (_cls is not null)
        {
            int fi = _cls.FieldIndex(name);
            if (fi >= 0) return new VarInfo(VarKind.Field, fi, _cls.Fields[fi].Type);
            if (_globals.TryGetValue(_cls.Name + "::" + name, out var st)) return st;
        }

        return _globals.GetValueOrDefault(name);
    }

    /// <summary>C's rule: the first of int, long, long long (unsigned too for hex, octal and binary, or with a u suffix) that holds the value.</summary>
    private byte IntLiteralType(Token tok)
    {
        // With a 16-bit int: decimal 40000 does not fit int and becomes I32, while 0xFFFF fits
        // unsigned int. With a u suffix only unsigned types are tried.
        var text = tok.Text.ToLowerInvariant();
        bool u = text.Contains('u');
        int longs = text.Count(ch => ch == 'l');
        // Any literal longer than one character that starts with '0' (octal, hex, binary) may also
        // take unsigned types.
        bool decimalForm = !(text.Length > 1 && text[0] == '0');
        var order = new List<byte>();
        byte intT = (byte)(IntCode & 0x3F);
        if (longs == 0) order.Add(intT);
        if (longs <= 1) order.Add(IntT.I32);
        order.Add(IntT.I64);
        var result = new List<byte>();
        foreach (var t in order)
        {
            if (!u) result.Add(t);
            if (u || !decimalForm) result.Add((byte)(t | IntT.Unsigned));
        }

        long v = tok.IntValue;
        foreach (var t in result)
        {
            if (Fits(v, t)) return t;
        }

        // When no candidate fits, the type falls back to unsigned 64-bit.
        return IntT.U64;
    }

    private static bool Fits(long v, byte t)
    {
        int bits = IntT.Bits(t);
        // A signed 64-bit type takes any non-negative value; the unsigned one takes every value.
        if (bits == 64) return IntT.IsUnsigned(t) || v >= 0;
        return IntT.IsUnsigned(t) ? v >= 0 && v < (1L << bits) : v >= -(1L << (bits - 1)) && v < (1L << (bits - 1));
    }

    // ---------------------------------------------------------------- linking

    private void Link()
    {
        // User functions are checked first and take precedence over a built-in with the same name;
        // built-ins are only checked for argument count.
        foreach (var call in _calls)
        {
            if (Functions.TryGetValue(call.Name, out var list))
            {
                call.Target = Pick(list, call.Args) ?? throw new SketchException(call.Line,
                    $"no matching function for call to '{call.Name}' with {call.Args.Length} argument(s)");
                call.Type = call.Target.Returns;
            }
            else if (SketchProgram.TryBuiltinArity(call.Name, out int min, out int max))
            {
                if (call.Args.Length < min || call.Args.Length > max)
                {
                    throw new SketchException(call.Line, $"{call.Name}() takes {(min == max ? min.ToString() : $"{min} to {max}")} argument(s), not {call.Args.Length}");
                }
            }
            else
            {
                throw new SketchException(call.Line, $"'{call.Name}' was not declared in this scope");
            }
        }

        foreach (var r in _refs)
        {
            // A function named as a value is bound to its first definition.
            r.Target = Functions.TryGetValue(r.Name, out var list) ? list[0]
                : throw new SketchException(r.Line, $"'{r.Name}' was not declared in this scope");
        }
    }

    /// <summary>Overloads are told apart by argument count, then by how well the arguments' known types fit.</summary>
    internal static SketchFunction? Pick(List<SketchFunction> list, Expr[] args)
    {
        // Starting from −1 lets a candidate that scores 0 still win, and a tie keeps the overload
        // defined first. For f(int) and f(float), a float argument scores 1 against 3, so f(float)
        // is chosen.
        SketchFunction? best = null;
        int bestScore = -1;
        foreach (var fn in list)
        {
            // Candidates whose parameter count does not accept the number of arguments are
            // skipped.
            if (!fn.Accepts(args.Length)) continue;
            int score = 0;
            for (int i = 0; i < args.Length; i++)
            {
                score += Fit(fn.Params[i].Type, args[i].Type);
            }

            if (score > bestScore)
            {
                best = fn;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// The score is 3 for the same kind (ints must be the exact same type), 2 when String meets a
    /// char array or char pointer, 1 for any two numbers, and 0 otherwise or when the argument's
    /// type is unknown.
    /// </summary>
    private static int Fit(CType p, CType? a)
    {
        if (a is null) return 0;
        if (p.Kind == a.Kind && (p.Kind != CKind.Int || p.T == a.T)) return 3;
        bool pText = p.Kind == CKind.String || p.Kind == CKind.Ptr && p.Elem?.T == IntT.Char;
        bool aText = a.Kind is CKind.String || a.Kind is CKind.Array or CKind.Ptr && a.Elem?.T == IntT.Char;
        if (pText && aText) return 2;
        return p.IsNumber && a.IsNumber ? 1 : 0;
    }
}
