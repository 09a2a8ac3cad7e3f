/*
 * Holds library part templates and turns them into placed parts. A ComponentDefinition carries a
 * part's catalog data, default size, pin templates and default parameters. CreateInstance builds a
 * ComponentInstance from it, giving the instance its own parameter dictionary and one PinInstance
 * per PinDefinition, in list order. Pin positions are relative to the part, and the importer
 * treats a set of pins that all sit at (0,0) as not yet laid out.
 */
using Bastion.Core.Models;

namespace Bastion.Core.Library;

public class PinDefinition
{
    public string PinId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ElectricalType ElectricalType { get; set; }
    public Point2D RelativePosition { get; set; } = new Point2D(0, 0);

    public PinDefinition() { }

    /// <summary>
    /// x and y default to 0; if every pin of a package is left there, NormalizePackage lays the
    /// pins out itself.
    /// </summary>
    public PinDefinition(string pinId, string name, ElectricalType electricalType, double x = 0, double y = 0)
    {
        PinId = pinId;
        Name = name;
        ElectricalType = electricalType;
        RelativePosition = new Point2D(x, y);
    }
}

public class ComponentDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = "Passives & Discretes";
    public string SubCategory { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public string Prefix { get; set; } = "U";
    public string? SpiceModel { get; set; }
    public SymbolType Symbol { get; set; } = SymbolType.GenericIc;
    public double Width { get; set; } = 40;
    public double Height { get; set; } = 40;
    public List<PinDefinition> Pins { get; set; } = new List<PinDefinition>();
    public Dictionary<string, object> DefaultParameters { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// The parameters go into a new dictionary, so adding or replacing keys on the instance leaves
    /// DefaultParameters untouched. ShowInternalLabel is set only for parts with fewer than six
    /// pins: 5 pins gives true, 6 gives false.
    /// </summary>
    public ComponentInstance CreateInstance(string id, Point2D position, int rotation = 0)
    {
        var instance = new ComponentInstance
        {
            Id = id,
            DefinitionId = Id,
            Name = Name,
            Value = DefaultValue,
            Position = position,
            Rotation = rotation,
            Parameters = new Dictionary<string, object>(DefaultParameters),
            ShowInternalLabel = Pins.Count < 6
        };

        foreach (var pDef in Pins)
        {
            instance.Pins.Add(new PinInstance
            {
                PinId = pDef.PinId,
                Name = pDef.Name,
                ElectricalType = pDef.ElectricalType,
                RelativePosition = pDef.RelativePosition
            });
        }

        return instance;
    }
}
