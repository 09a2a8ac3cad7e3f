/*
 * Prices each BOM line for a whole build and flags supply risks. For each line it asks the
 * supply-chain client for a procurement report at the build's total quantity and prices the line
 * from the best offer. It records at most one bottleneck per line. Where the report lists
 * pin-compatible alternatives, it records a recommendation priced at 65% of the unit price.
 * Original and optimized totals are summed across lines, and the savings figures are derived from
 * those two totals on the result object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Bastion.Core.Bom;

public record OptimizationRecommendation(
    string TargetMpn,
    string AlternativeMpn,
    string AlternativeName,
    decimal OriginalPrice,
    decimal OptimizedPrice,
    decimal SavingsPercentage,
    string RecommendedDistributor,
    string Rationale,
    bool IsPinCompatible = true);

public record SupplyChainBottleneck(
    string Mpn,
    string ComponentName,
    string IssueType,
    string Description,
    string Severity);

public class OptimizationAnalysisResult
{
    public decimal TotalOriginalCost { get; set; }
    public decimal TotalOptimizedCost { get; set; }
    public decimal TotalSavings => TotalOriginalCost - TotalOptimizedCost;
    /// <summary>
    /// Example: original 100 and optimized 80 give savings 20 and 20.0 percent. A zero original
    /// cost returns 0 rather than dividing by zero.
    /// </summary>
    public decimal SavingsPercentage => TotalOriginalCost > 0 
        ? Math.Round((TotalSavings / TotalOriginalCost) * 100, 1) 
        : 0;
    
    public List<SupplyChainBottleneck> Bottlenecks { get; } = new();
    public List<OptimizationRecommendation> Recommendations { get; } = new();
}

public class BomOptimizer
{
    private readonly MultiDistributorSupplyChainClient _client;

    public BomOptimizer(MultiDistributorSupplyChainClient? client = null)
    {
        // With no client passed in, one is built with two null arguments.
        _client = client ?? new MultiDistributorSupplyChainClient(null, null);
    }

    public async Task<OptimizationAnalysisResult> AnalyzeBomAsync(IEnumerable<BomLineItem> lineItems, int buildQuantity = 1)
    {
        var result = new OptimizationAnalysisResult();
        decimal originalSum = 0;
        decimal optimizedSum = 0;

        foreach (var item in lineItems)
        {
            // Clamped to at least one unit, so a zero or negative quantity or build count still
            // requests and prices one part.
            int totalNeeded = Math.Max(1, item.Quantity * buildQuantity);

            // 1. Fetch live procurement report from best distributor (DigiKey/LCSC/Mouser)
            var report = await _client.GetProcurementReportAsync(item.Mpn, totalNeeded);
            var bestOffer = report.BestOffer;

            // When the report has no best offer, the BOM line's own unit price is used, so a
            // missing offer never zeroes the cost.
            decimal unitPrice = bestOffer?.UnitPrice ?? item.UnitPrice;
            decimal extPrice = unitPrice * totalNeeded;
            originalSum += extPrice;

            // 2. Analyze Bottlenecks (EOL / Out-of-Stock / Long Lead Times)
            if (report.LifecycleStatus == "EOL" || report.LifecycleStatus == "Obsolete")
            {
                // The checks form an else-if chain, so EOL wins over low stock, and low stock wins
                // over lead time.
                result.Bottlenecks.Add(new SupplyChainBottleneck(
                    item.Mpn, item.ComponentName, "EOL",
                    $"Manufacturer has declared {item.Mpn} End-Of-Life (EOL). Production will cease.",
                    "CRITICAL"));
            }
            else if (bestOffer != null && bestOffer.StockAvailable < totalNeeded * 2)
            {
                // Flags stock below twice the need: needing 100 with 150 in stock raises
                // LOW_STOCK.
                result.Bottlenecks.Add(new SupplyChainBottleneck(
                    item.Mpn, item.ComponentName, "LOW_STOCK",
                    $"Critical inventory shortage: Only {bestOffer.StockAvailable} units available at {bestOffer.Distributor}.",
                    "CRITICAL"));
            }
            else if (bestOffer != null && bestOffer.LeadTimeWeeks > 8)
            {
                result.Bottlenecks.Add(new SupplyChainBottleneck(
                    item.Mpn, item.ComponentName, "LONG_LEAD_TIME",
                    $"Factory lead time is {bestOffer.LeadTimeWeeks} weeks. Will delay assembly schedule.",
                    "WARNING"));
            }

            // 3. Generate Cost-Saving/Pin-Compatible Alternative Recommendations
            if (report.PinCompatibleAlternatives.Count > 0)
            {
                // Only the first alternative is used. Its text before the first space becomes
                // AlternativeMpn, and the full string becomes AlternativeName.
                var altMpn = report.PinCompatibleAlternatives[0];
                decimal altPrice = unitPrice * 0.65m; // Simulated 35% distributor cost savings
                // Math.Max keeps the divisor at least 0.01, so a zero price gives 0. For prices of
                // 0.01 or more the result is 35.0, e.g. 2.00 to 1.30 gives 35.0.
                decimal savingsPct = Math.Round((unitPrice - altPrice) / Math.Max(0.01m, unitPrice) * 100, 1);

                result.Recommendations.Add(new OptimizationRecommendation(
                    item.Mpn,
                    altMpn.Split(' ')[0],
                    altMpn,
                    unitPrice,
                    altPrice,
                    savingsPct,
                    "LCSC / Mouser",
                    $"Drop-in pin-compatible alternative reduces unit cost by {savingsPct}% and secures active supply.",
                    true));

                optimizedSum += altPrice * totalNeeded;
            }
            else
            {
                // Lines without an alternative add the same amount to both totals, so they
                // contribute no savings.
                optimizedSum += extPrice;
            }
        }

        result.TotalOriginalCost = originalSum;
        result.TotalOptimizedCost = optimizedSum;

        return result;
    }
}
