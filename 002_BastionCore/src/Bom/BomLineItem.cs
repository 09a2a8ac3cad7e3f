namespace Bastion.Core.Bom;

/// <summary>
/// One line of a bill of materials: identical parts grouped under their designators.
/// </summary>
public class BomLineItem
{
    public string Designators { get; set; } = string.Empty;
    public List<string> ComponentIds { get; set; } = new();
    public string ComponentName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Footprint { get; set; } = string.Empty;
    public string Mpn { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal ExtendedPrice => UnitPrice * Quantity;
    public string Distributor { get; set; } = string.Empty;
    public int StockQuantity { get; set; }
    public string LifecycleStatus { get; set; } = "Active";
    public string DatasheetUrl { get; set; } = string.Empty;

    /// <summary>True once the price and stock came from a distributor quote rather than the estimate.</summary>
    public bool IsLiveQuoted { get; set; }
}
