/*
 * Gives bodies to SketchProgram's partial library hooks, forwarding each to SketchLibraries, so
 * library type names, constants and object construction resolve instead of being reported as
 * unknown.
 */
namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>Binds the library types of <see cref="SketchLibraries"/> into the interpreter's hooks.</summary>
public sealed partial class SketchProgram
{
    static partial void FindLibraryType(string name, ref bool isType) => isType = SketchLibraries.IsObjectType(name);

    static partial void FindLibraryConstant(string name, ref Val value, ref bool found) => found = SketchLibraries.TryConstant(name, out value);

    /// <summary>
    /// CreateObject reaches this only for types other than Servo and SPISettings; a null result
    /// becomes a "does not name a type" error.
    /// </summary>
    static partial void CreateLibraryObject(string type, Val[] args, SketchProgram it, int line, ref ISketchObject? created) =>
        created = SketchLibraries.Create(type, args, it, line);
}
