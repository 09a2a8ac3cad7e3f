using Bastion.Core.Models;
namespace Bastion.Core.Pcb;
// SKELETON: replaced by the real implementation.
public static class PcbBuilder
{
    public static PcbBoard Build(SchematicDocument doc, double traceWidth = 0.25, double clearance = 0.2, double x = 0.4, PcbLayout? layout = null, PcbBoard? previous = null) => throw new NotImplementedException();
}
