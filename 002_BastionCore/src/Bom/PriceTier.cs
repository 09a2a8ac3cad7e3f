/*
 * Holds quantity price breaks and a distributor quote whose GetPriceForQuantity picks the unit
 * price for an order size from its tier list.
 */
using System.Collections.Generic;

namespace Bastion.Core.Bom
{
    public record PriceTier(int Quantity, decimal UnitPrice);

    public class OctopartQuote
    {
        public string Mpn { get; set; } = string.Empty;
        public string Distributor { get; set; } = "DigiKey";
        public string Manufacturer { get; set; } = string.Empty;
        public int StockAvailable { get; set; } = 50000;
        public List<PriceTier> PriceTiers { get; set; } = new();
        public string LifecycleStatus { get; set; } = "Active";
        public string Sku { get; set; } = string.Empty;
        public string DatasheetUrl { get; set; } = string.Empty;

        /// <summary>
        /// Uses the last tier, in list order, whose Quantity is at most qty, or else the first
        /// tier. Tiers (1, 0.10) and (100, 0.08) at qty 250 give 0.08. No tiers gives 0.05.
        /// </summary>
        public decimal GetPriceForQuantity(int qty)
        {
            if (PriceTiers == null || PriceTiers.Count == 0) return 0.05m;
            decimal baseRate = PriceTiers[0].UnitPrice;
            foreach (var tier in PriceTiers)
            {
                if (qty >= tier.Quantity)
                {
                    baseRate = tier.UnitPrice;
                }
            }
            return baseRate;
        }
    }
}
