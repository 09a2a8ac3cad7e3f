namespace Bastion.Core.Bom;

/// <summary>
/// One distributor's offer for a part: stock, minimum order, lead time, packaging and price.
/// </summary>
public record DistributorOffer(
    string Distributor,
    string Sku,
    int StockAvailable,
    int Moq,
    int LeadTimeWeeks,
    PackagingType Packaging,
    decimal UnitPrice,
    string Currency,
    bool IsAuthorized,
    string ProductUrl);
