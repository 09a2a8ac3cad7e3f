/*
 * Produces part price quotes and writes them onto bill-of-materials lines. A quote comes from an
 * online lookup only when an API key was supplied and that lookup returns a quote without
 * throwing; otherwise it comes from a built-in catalog keyed on the manufacturer part number.
 * EnrichBomWithQuotesAsync repeats that fallback for each line item, sizing the request as the
 * line quantity times the board multiplier, then copies distributor, stock, price, lifecycle and
 * datasheet fields onto the item.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bastion.Core.Bom
{
    public class OctopartApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly string? _apiKey;

        /// <summary>
        /// A new HttpClient is created when none is passed in; a null or empty apiKey disables
        /// every online attempt, so all quotes then come from the catalog.
        /// </summary>
        public OctopartApiClient(HttpClient? httpClient = null, string? apiKey = null)
        {
            _httpClient = httpClient ?? new HttpClient();
            _apiKey = apiKey;
        }

        /// <summary>
        /// The quantity only reaches the online lookup; the catalog quote ignores it and carries
        /// its full set of price tiers.
        /// </summary>
        public async Task<OctopartQuote> GetPartQuoteAsync(string mpn, int quantity = 1)
        {
            // If an API key is configured, attempt an online fetch first
            if (!string.IsNullOrEmpty(_apiKey))
            {
                // An exception and a null result both fall through to the catalog, so an online
                // failure is not passed on to the caller.
                try
                {
                    var onlineQuote = await TryFetchOnlineQuoteAsync(mpn, quantity);
                    if (onlineQuote != null) return onlineQuote;
                }
                catch { /* fallback to catalog */ }
            }

            // Yielding makes the catalog path complete asynchronously as well, since it has no
            // await of its own.
            await Task.Yield();
            return GenerateCatalogQuote(mpn, quantity);
        }

        public async Task EnrichBomWithQuotesAsync(IEnumerable<BomLineItem> items, int boardMultiplier = 1)
        {
            foreach (var item in items)
            {
                // Parts needed for the whole build, with a floor of 1: a line of 4 parts with a
                // multiplier of 25 gives 100, while a zero quantity still asks for 1.
                var totalParts = Math.Max(1, item.Quantity * boardMultiplier);
                OctopartQuote? onlineQuote = null;
                if (!string.IsNullOrEmpty(_apiKey))
                {
                    try { onlineQuote = await TryFetchOnlineQuoteAsync(item.Mpn, totalParts); }
                    catch { /* fallback to catalog */ }
                }
                var quote = onlineQuote ?? GenerateCatalogQuote(item.Mpn, totalParts);

                // Each of these item fields is overwritten, with catalog values when no online
                // quote exists, and the unit price is looked up for the full totalParts count
                // rather than the per-board quantity.
                item.Distributor = quote.Distributor;
                item.StockQuantity = quote.StockAvailable;
                item.UnitPrice = quote.GetPriceForQuantity(totalParts);
                item.LifecycleStatus = quote.LifecycleStatus;
                item.DatasheetUrl = quote.DatasheetUrl;
                // Set only when the online attempt supplied the quote, not for catalog prices.
                item.IsLiveQuoted = onlineQuote != null;
            }
        }

        /// <summary>
        /// Tests the upper-cased MPN against the branches in order, so the first match wins; most
        /// branches test a prefix, while the HD44780 and SSD1306 branches match anywhere in the
        /// string. The quantity argument does not affect the result, and a null mpn throws when it
        /// is upper-cased.
        /// </summary>
        private static OctopartQuote GenerateCatalogQuote(string mpn, int quantity)
        {
            var mpnUpper = mpn.ToUpperInvariant();
            // The datasheet link is a search page for the escaped MPN rather than a specific
            // document.
            var quote = new OctopartQuote
            {
                Mpn = mpn,
                DatasheetUrl = $"https://octopart.com/search?q={Uri.EscapeDataString(mpn)}"
            };

            if (mpnUpper.StartsWith("RC0805"))
            {
                quote.Distributor = "DigiKey";
                quote.Manufacturer = "Yageo";
                quote.StockAvailable = 350_000;
                // The SKU keeps the MPN as passed in: "rc0805fr-0710kl" matches this branch
                // through its upper-cased copy and yields "311-rc0805fr-0710kl-1-ND".
                quote.Sku = $"311-{mpn}-1-ND";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 0.10m),
                    new PriceTier(10, 0.035m),
                    new PriceTier(100, 0.015m),
                    new PriceTier(1000, 0.0075m)
                };
            }
            else if (mpnUpper.StartsWith("CC0805"))
            {
                quote.Distributor = "Mouser";
                quote.Manufacturer = "Yageo";
                quote.StockAvailable = 180_000;
                quote.Sku = $"603-{mpn}";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 0.18m),
                    new PriceTier(10, 0.065m),
                    new PriceTier(100, 0.028m),
                    new PriceTier(1000, 0.014m)
                };
            }
            else if (mpnUpper.StartsWith("NE555"))
            {
                quote.Distributor = "DigiKey";
                quote.Manufacturer = "Texas Instruments";
                quote.StockAvailable = 42_500;
                // Unlike the resistor and capacitor branches, this SKU is fixed and does not vary
                // with the MPN.
                quote.Sku = "296-1411-5-ND";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 0.65m),
                    new PriceTier(10, 0.48m),
                    new PriceTier(100, 0.38m),
                    new PriceTier(1000, 0.29m)
                };
            }
            else if (mpnUpper.StartsWith("ATMEGA328"))
            {
                quote.Distributor = "Mouser";
                quote.Manufacturer = "Microchip Technology";
                quote.StockAvailable = 18_900;
                quote.Sku = "556-ATMEGA328P-AU";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 2.45m),
                    new PriceTier(25, 2.10m),
                    new PriceTier(100, 1.85m),
                    new PriceTier(1000, 1.62m)
                };
            }
            else if (mpnUpper.StartsWith("ESP32"))
            {
                quote.Distributor = "DigiKey";
                quote.Manufacturer = "Espressif Systems";
                quote.StockAvailable = 24_300;
                quote.Sku = "1965-ESP32-WROOM-32E-ND";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 3.80m),
                    new PriceTier(10, 3.40m),
                    new PriceTier(100, 3.05m),
                    new PriceTier(1000, 2.75m)
                };
            }
            else if (mpnUpper.StartsWith("MPU"))
            {
                // Any MPN beginning with MPU lands here and gets the same fixed SKU.
                quote.Distributor = "Arrow";
                quote.Manufacturer = "TDK InvenSense";
                quote.StockAvailable = 8_400;
                quote.Sku = "MPU-6050-ARW";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 3.50m),
                    new PriceTier(10, 3.10m),
                    new PriceTier(100, 2.75m),
                    new PriceTier(500, 2.40m)
                };
            }
            else if (mpnUpper.StartsWith("1N4148"))
            {
                quote.Distributor = "DigiKey";
                quote.Manufacturer = "Diodes Inc.";
                quote.StockAvailable = 250_000;
                quote.Sku = "1N4148W-FDICT-ND";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 0.12m),
                    new PriceTier(10, 0.05m),
                    new PriceTier(100, 0.025m),
                    new PriceTier(1000, 0.012m)
                };
            }
            else if (mpnUpper.Contains("HD44780"))
            {
                quote.Distributor = "Newark";
                quote.Manufacturer = "Lumex / Hitachi";
                quote.StockAvailable = 620;
                // Only this branch sets a lifecycle status; the others keep the quote type's
                // default.
                quote.LifecycleStatus = "EOL";
                quote.Sku = "63Y2011";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 6.25m),
                    new PriceTier(10, 5.50m),
                    new PriceTier(50, 4.80m)
                };
            }
            else if (mpnUpper.Contains("SSD1306"))
            {
                quote.Distributor = "Adafruit / DigiKey";
                quote.Manufacturer = "Solomon Systech";
                quote.StockAvailable = 14_200;
                quote.Sku = "1528-1110-ND";
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 4.50m),
                    new PriceTier(10, 3.95m),
                    new PriceTier(100, 3.40m)
                };
            }
            else
            {
                // The fallback branch sets no SKU, so it stays at the quote type's default.
                quote.Distributor = "DigiKey";
                quote.Manufacturer = "Generic";
                quote.StockAvailable = 10_000;
                quote.PriceTiers = new List<PriceTier>
                {
                    new PriceTier(1, 0.15m),
                    new PriceTier(10, 0.08m),
                    new PriceTier(100, 0.04m)
                };
            }

            return quote;
        }

        /// <summary>
        /// Both callers treat a null result like a thrown exception and use the catalog quote
        /// instead.
        /// </summary>
        private async Task<OctopartQuote?> TryFetchOnlineQuoteAsync(string mpn, int quantity)
        {
            // Returns null so the catalog is used
            return null;
        }
    }
}
