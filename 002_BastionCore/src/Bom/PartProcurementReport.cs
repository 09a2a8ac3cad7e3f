namespace Bastion.Core.Bom;

/// <summary>
/// What the distributors offer for one part number, with its lifecycle and drop-in alternatives.
/// </summary>
public class PartProcurementReport
{
    public string Mpn { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LifecycleStatus { get; set; } = "Active";
    public List<DistributorOffer> Offers { get; set; } = new();
    public List<string> PinCompatibleAlternatives { get; set; } = new();

    /// <summary>The cheapest offer from an authorised distributor with stock, or null when none has any.</summary>
    public DistributorOffer? BestOffer =>
        Offers.Where(o => o.IsAuthorized && o.StockAvailable > 0).OrderBy(o => o.UnitPrice).FirstOrDefault();
}
