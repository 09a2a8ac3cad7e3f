namespace Bastion.Core.Bom;

/// <summary>
/// Totals of a bill of materials, shown above the BOM table.
/// </summary>
public class BomSummary
{
    public int TotalLineItems { get; set; }
    public int TotalComponents { get; set; }
    public decimal EstimatedTotalCost { get; set; }
    public int EolCount { get; set; }
    public string Currency { get; set; } = "USD";
}
