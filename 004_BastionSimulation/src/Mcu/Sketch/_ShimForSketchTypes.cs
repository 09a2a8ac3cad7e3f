// TEMPORARY merge shim: lets Mcu.Sketch.cs (ISketchHost) compile on this branch before the sketch
// interpreter branch lands. The lead deletes this file when merging; do not add members here.
namespace Bastion.Simulation.Mcu.Sketch;

public class Val { }
public class Frame { }
public class SketchProgram { }
public class SketchCall { }
