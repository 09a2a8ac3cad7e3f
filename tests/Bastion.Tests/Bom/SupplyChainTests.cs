/*
 * Exercises the multi-distributor part lookup client and the file-backed distributor settings
 * store. The search test builds the client with no arguments, so its expected results come from
 * whatever data the client answers with by default. The settings test saves to a real file in a
 * temporary folder and deletes the folder afterwards.
 */
using Bastion.Core.Bom;

namespace Bastion.Tests.Bom;

public class SupplyChainTests
{
    [Fact]
    public async Task Search_ReturnsOffers_AndBestIsCheapestAuthorisedInStock()
    {
        var client = new MultiDistributorSupplyChainClient();

        var reports = await client.SearchPartsAsync("555 timer");

        // The query is expected to return these three reports in this order; the first has three
        // offers, and LCSC's at 0.085 is chosen as the best.
        Assert.Equal(new[] { "NE555P", "TLC555CP", "LMC555CN" }, reports.Select(r => r.Mpn));
        Assert.Equal(3, reports[0].Offers.Count);
        Assert.Equal(("LCSC", 0.085m), (reports[0].BestOffer!.Distributor, reports[0].BestOffer!.UnitPrice));

        // Newark is cheaper for the EOL LCD but not authorised, so DigiKey wins.
        var lcd = await client.GetProcurementReportAsync("HD44780U");
        Assert.Equal("DigiKey", lcd.BestOffer!.Distributor);
    }

    [Fact]
    public void ConfigService_SavedSettingsLoadBack()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "distributor_config.json");
            // A second service opened on the same path reads the file back, so matching values
            // show that the API key and the priority list, with its order kept, survive the save.
            var saved = new DistributorConfigService(path);
            saved.Settings.MouserApiKey = "mouser-key";
            saved.Settings.PreferredDistributorPriority = new() { "LCSC", "DigiKey" };
            saved.Save();

            var loaded = new DistributorConfigService(path).Settings;

            Assert.Equal("mouser-key", loaded.MouserApiKey);
            Assert.Equal(new[] { "LCSC", "DigiKey" }, loaded.PreferredDistributorPriority);
        }
        finally { dir.Delete(true); }
    }
}
