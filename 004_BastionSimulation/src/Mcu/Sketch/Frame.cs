namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>A storage cell: one slot of an array. Every variable, element and field lives in one.</summary>
internal readonly record struct Ref(Val[] A, int I);

/// <summary>
/// One call of a sketch function: its locals, the object a method runs on and the value being
/// returned. Globals stay on <see cref="SketchProgram"/>, so a frame is all a call needs of its own.
/// </summary>
public sealed class Frame
{
    internal Frame(int locals, StructObj? self)
    {
        Slots = new Ref[locals];
        This = self;
    }

    /// <summary>Local variables by the index the parser gave them; a reference parameter shares its argument's cell.</summary>
    internal Ref[] Slots { get; }

    internal StructObj? This { get; }

    internal Val Return { get; set; }
}
