/*
 * Backs a distributor part-search dialog: the search command fetches up to ten part reports
 * through the supply-chain client, lists them and selects the first. Changing the selected report
 * or the distributor filter rebuilds FilteredOffers from that report's offers. Another command
 * probes four distributors in turn and summarises them in ConnectionStatus, and choosing a part
 * raises the import event before the close event.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using Bastion.Core.Bom;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels
{
    public partial class DistributorSearchViewModel : ObservableObject
    {
        /// <summary>
        /// Either the client passed to the constructor or a default instance; every search and
        /// connection test goes through it.
        /// </summary>
        private readonly MultiDistributorSupplyChainClient _client;

        [ObservableProperty] private string _searchQuery = "NE555";
        [ObservableProperty] private string _selectedFilter = "All Distributors";
        
        /// <summary>
        /// Choices for SelectedFilter; the first entry is the literal that UpdateFilteredOffers
        /// treats as no filtering, so both places must keep the same text.
        /// </summary>
        public ObservableCollection<string> DistributorFilters { get; } = new ObservableCollection<string>
        {
            "All Distributors", "DigiKey", "Mouser", "LCSC", "Nexar / Octopart", "Newark / Farnell"
        };

        [ObservableProperty] private int _quantity = 1;
        [ObservableProperty] private bool _isSearching;
        [ObservableProperty] private string _statusMessage = "Ready to search global distributor inventory.";
        [ObservableProperty] private string _connectionStatus = "API Mode: Hybrid (Live Keys + Verified CAD Database Fallback)";

        public ObservableCollection<PartProcurementReport> SearchResults { get; } = new ObservableCollection<PartProcurementReport>();
        public ObservableCollection<DistributorOffer> FilteredOffers { get; } = new ObservableCollection<DistributorOffer>();

        [ObservableProperty] private PartProcurementReport? _selectedReport;

        public event Action? RequestClose;
        public event Action<PartProcurementReport>? PartSelectedForImport;

        public DistributorSearchViewModel(MultiDistributorSupplyChainClient? client = null)
        {
            _client = client ?? new MultiDistributorSupplyChainClient();
        }

        /// <summary>
        /// Generated hook for SelectedFilter changes, so the visible offers follow the filter
        /// without a separate refresh call.
        /// </summary>
        partial void OnSelectedFilterChanged(string value)
        {
            UpdateFilteredOffers();
        }

        partial void OnSelectedReportChanged(PartProcurementReport? value)
        {
            UpdateFilteredOffers();
        }

        private void UpdateFilteredOffers()
        {
            FilteredOffers.Clear();
            if (SelectedReport == null) return;

            foreach (var offer in SelectedReport.Offers)
            {
                // An offer passes if the filter is All Distributors, or its distributor equals the
                // filter ignoring case, or the filter starts with Nexar and the offer is from
                // DigiKey or Mouser (exact case). For example, Nexar / Octopart also keeps DigiKey
                // and Mouser offers, while Mouser keeps only Mouser offers.
                if (SelectedFilter == "All Distributors" || 
                    offer.Distributor.Equals(SelectedFilter, System.StringComparison.OrdinalIgnoreCase) ||
                    (SelectedFilter.StartsWith("Nexar") && (offer.Distributor == "DigiKey" || offer.Distributor == "Mouser")))
                {
                    FilteredOffers.Add(offer);
                }
            }
        }

        [RelayCommand]
        public async Task SearchAsync()
        {
            // A blank or whitespace query does nothing, leaving results and status as they were.
            if (string.IsNullOrWhiteSpace(SearchQuery)) return;

            IsSearching = true;
            StatusMessage = $"Searching global distributors for '{SearchQuery}'...";
            // Old results and offers are cleared before awaiting, so stale entries are not shown
            // while the new search runs.
            SearchResults.Clear();
            FilteredOffers.Clear();

            try
            {
                var reports = await _client.SearchPartsAsync(SearchQuery, maxResults: 10);
                foreach (var report in reports)
                {
                    SearchResults.Add(report);
                }

                if (SearchResults.Count > 0)
                {
                    // Assigning a new first report fires OnSelectedReportChanged, which fills
                    // FilteredOffers for it.
                    SelectedReport = SearchResults[0];
                    StatusMessage = $"Found {SearchResults.Count} matching part families with live offers.";
                }
                else
                {
                    StatusMessage = "No matching parts found. Try searching by generic identifier (e.g. 555, STM32, 0805).";
                }
            }
            catch (System.Exception ex)
            {
                // A failure from the client is shown as a status message rather than rethrown.
                StatusMessage = $"Search error: {ex.Message}";
            }
            finally
            {
                IsSearching = false;
            }
        }

        [RelayCommand]
        public async Task TestConnectionsAsync()
        {
            StatusMessage = "Testing distributor API endpoints...";
            // The four probes run one after another, each awaited before the next starts.
            var resDk = await _client.TestDistributorConnectionAsync("DigiKey");
            var resMs = await _client.TestDistributorConnectionAsync("Mouser");
            var resLc = await _client.TestDistributorConnectionAsync("LCSC");
            var resNx = await _client.TestDistributorConnectionAsync("Nexar");

            ConnectionStatus = $"DigiKey: {(resDk.Success ? "OK" : "Err")} | Mouser: {(resMs.Success ? "OK" : "Err")} | LCSC: {(resLc.Success ? "OK" : "Err")} | Nexar: {(resNx.Success ? "OK" : "Err")}";
            StatusMessage = "✓ Distributor API verification completed.";
        }

        [RelayCommand]
        public void SelectPartForImport()
        {
            // With no selected report the command does nothing; otherwise the import handler
            // receives the report before the close request is raised.
            if (SelectedReport != null)
            {
                PartSelectedForImport?.Invoke(SelectedReport);
                RequestClose?.Invoke();
            }
        }

        [RelayCommand]
        public void Close() => RequestClose?.Invoke();
    }
}
