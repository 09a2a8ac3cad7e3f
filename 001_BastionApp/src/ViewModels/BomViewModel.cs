/*
 * Backs a bill-of-materials screen. A schematic is turned into a master list of line items, and a
 * text filter derives the displayed collection and a summary from that list. Quote fetches and AI
 * analysis either change the master list or fill the recommendation and bottleneck collections,
 * then re-run the filter so the view and totals refresh. Quote requests pass through a one-slot
 * semaphore and a request counter, so only the newest queued request does work. Results and
 * failures are reported through StatusMessage, and CSV exports write the currently filtered rows
 * to the desktop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Bom;
using Bastion.Core.Models;

namespace Bastion.App.ViewModels;

public partial class BomViewModel : ObservableObject
{
    private readonly BomManager _bomManager = new();
    private readonly OctopartApiClient _apiClient = new();
    private readonly MultiDistributorSupplyChainClient _supplyChainClient = new();
    private readonly BomOptimizer _optimizer = new();

    /// <summary>
    /// Filtered view bound to the UI. ApplyFilter replaces it wholesale rather than editing it in
    /// place; the only in-place edit is the clear for a null schematic.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BomLineItem> _items = new();
    [ObservableProperty] private BomSummary _summary = new();
    [ObservableProperty] private string _searchFilter = string.Empty;
    /// <summary>
    /// Board count passed to both quoting and the optimizer. Its change handler keeps it at one or
    /// more.
    /// </summary>
    [ObservableProperty] private int _boardQuantityMultiplier = 1;
    [ObservableProperty] private bool _isLoadingQuotes;
    [ObservableProperty] private string _statusMessage = "Ready";

    // AI Optimizer State
    [ObservableProperty] private bool _isOptimizationDrawerOpen;
    [ObservableProperty] private string _optimizationSummaryText = string.Empty;
    public ObservableCollection<OptimizationRecommendation> Recommendations { get; } = new();
    public ObservableCollection<SupplyChainBottleneck> Bottlenecks { get; } = new();

    /// <summary>
    /// Unfiltered master list. Quote enrichment and applied recommendations change these items, and
    /// ApplyFilter rebuilds Items and Summary from them.
    /// </summary>
    private List<BomLineItem> _allItems = new();
    /// <summary>
    /// Lets one quote fetch run at a time; later callers wait instead of overlapping it.
    /// </summary>
    private readonly SemaphoreSlim _quoteLock = new(1, 1);
    /// <summary>
    /// Incremented by each fetch. A fetch that finds the value has moved on knows a newer request
    /// has superseded it.
    /// </summary>
    private int _quoteRequestId;

    /// <summary>
    /// The schematic document whose BOM this view model is currently showing.
    /// </summary>
    public SchematicDocument? CurrentSchematic { get; set; }

    public BomViewModel()
    {
    }

    public void LoadFromSchematic(SchematicDocument schematic)
    {
        CurrentSchematic = schematic;

        // A null schematic clears both lists and the summary instead of generating a BOM.
        if (schematic is null)
        {
            _allItems.Clear();
            Items.Clear();
            Summary = new BomSummary();
            StatusMessage = "No schematic loaded.";
            return;
        }

        _allItems = _bomManager.GenerateBom(schematic);
        // Must run before the status message, which reads the Summary computed here.
        ApplyFilter();
        StatusMessage = $"Loaded {_allItems.Count} line items ({Summary.TotalComponents} total components).";
    }

    partial void OnSearchFilterChanged(string value)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        IEnumerable<BomLineItem> filtered = _allItems;

        if (!string.IsNullOrWhiteSpace(SearchFilter))
        {
            // Matching is a case-insensitive substring test across five fields. For example, the
            // filter " C1 " becomes "c1" and matches designators "C1, C10".
            var q = SearchFilter.Trim().ToLowerInvariant();
            filtered = filtered.Where(i =>
                i.Designators.ToLowerInvariant().Contains(q) ||
                i.ComponentName.ToLowerInvariant().Contains(q) ||
                i.Value.ToLowerInvariant().Contains(q) ||
                i.Mpn.ToLowerInvariant().Contains(q) ||
                i.Footprint.ToLowerInvariant().Contains(q));
        }

        Items = new ObservableCollection<BomLineItem>(filtered);
        // The summary covers all items, not just the filtered ones, so totals stay the same while
        // a filter is typed.
        Summary = _bomManager.CalculateSummary(_allItems);
    }

    partial void OnBoardQuantityMultiplierChanged(int value)
    {
        // Setting the property re-enters this handler with 1, and that call fetches. Returning
        // here stops a fetch with the invalid count: 0 is reset to 1, and then one fetch runs for
        // one board.
        if (value < 1) { BoardQuantityMultiplier = 1; return; }
        // Fire-and-forget: changing the multiplier queues a new fetch behind any fetch already
        // running, and errors are reported through StatusMessage.
        _ = FetchLiveQuotesAsync();
    }

    [RelayCommand]
    public async Task FetchLiveQuotesAsync()
    {
        if (_allItems.Count == 0) return;

        // Trace: calls 1, 2 and 3 arrive while call 1 holds the lock. Call 2 then gets the lock
        // with the counter at 3 and returns, so only calls 1 and 3 reach the API.
        int requestId = ++_quoteRequestId;
        IsLoadingQuotes = true;
        StatusMessage = "Fetching global distributor pricing (DigiKey, Mouser, LCSC, Arrow)...";

        await _quoteLock.WaitAsync();
        try
        {
            // Checked only after the lock is taken, so a request superseded while it waited skips
            // its API call.
            if (requestId != _quoteRequestId) return;
            await _apiClient.EnrichBomWithQuotesAsync(_allItems, BoardQuantityMultiplier);
            ApplyFilter();

            StatusMessage = $"Updated quotes: Est. Board Cost ${Summary.EstimatedTotalCost:F2} (x{BoardQuantityMultiplier} boards)";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Quote update failed: {ex.Message}";
        }
        finally
        {
            _quoteLock.Release();
            // Only the newest request clears the busy flag, so the indicator stays on while a
            // later request is still queued.
            if (requestId == _quoteRequestId) IsLoadingQuotes = false;
        }
    }

    [RelayCommand]
    public async Task OptimizeBomWithAiAsync()
    {
        if (_allItems.Count == 0) return;

        // Shares the busy flag with quote fetching.
        IsLoadingQuotes = true;
        StatusMessage = "AI Agent analyzing global supply chain risk & pin-compatible alternates...";

        try
        {
            var analysis = await _optimizer.AnalyzeBomAsync(_allItems, BoardQuantityMultiplier);

            // These collections are get-only and bound by reference, so they are cleared and
            // refilled in place.
            Bottlenecks.Clear();
            foreach (var b in analysis.Bottlenecks) Bottlenecks.Add(b);

            Recommendations.Clear();
            foreach (var r in analysis.Recommendations) Recommendations.Add(r);

            OptimizationSummaryText = $"Savings Potential: ${analysis.TotalSavings:F2} ({analysis.SavingsPercentage}%) across {analysis.Recommendations.Count} parts. {analysis.Bottlenecks.Count} Supply Chain Risks identified.";
            IsOptimizationDrawerOpen = true;
            StatusMessage = $"AI Procurement Analysis Complete: {OptimizationSummaryText}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Optimization failed: {ex.Message}";
        }
        finally
        {
            IsLoadingQuotes = false;
        }
    }

    [RelayCommand]
    public void ApplyAllRecommendations()
    {
        if (Recommendations.Count == 0) return;

        int appliedCount = 0;
        foreach (var rec in Recommendations)
        {
            // Only the first item with the target MPN is changed. A recommendation whose MPN no
            // longer matches, for example one already replaced, is skipped and not counted.
            var targetItem = _allItems.FirstOrDefault(i => i.Mpn == rec.TargetMpn);
            if (targetItem != null)
            {
                targetItem.Mpn = rec.AlternativeMpn;
                targetItem.ComponentName = rec.AlternativeName;
                targetItem.UnitPrice = rec.OptimizedPrice;
                targetItem.Distributor = rec.RecommendedDistributor;
                appliedCount++;
            }
        }

        // Rebuilds Items and recalculates Summary so the status line reports the new board cost.
        ApplyFilter();
        IsOptimizationDrawerOpen = false;
        StatusMessage = $"✔ Applied {appliedCount} pin-compatible AI optimizations to BOM! New Board Cost: ${Summary.EstimatedTotalCost:F2}";
    }

    [RelayCommand]
    public void CloseOptimizationDrawer()
    {
        IsOptimizationDrawerOpen = false;
    }

    [RelayCommand]
    public void ExportDigiKeyCsv()
    {
        // Exports Items, so only rows passing the current filter are written. The file at this
        // fixed desktop path is overwritten on each export.
        string csv = _bomManager.ExportDigiKeyCsv(Items);
        string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Bastion_DigiKey_BOM.csv");
        try
        {
            System.IO.File.WriteAllText(path, csv);
            StatusMessage = $"Exported DigiKey CSV to: {path}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to export CSV: {ex.Message}";
        }
    }

    [RelayCommand]
    public void ExportMouserCsv()
    {
        // Same flow as the DigiKey export: filtered rows only, fixed file name, and errors go to
        // the status line.
        string csv = _bomManager.ExportMouserCsv(Items);
        string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Bastion_Mouser_BOM.csv");
        try
        {
            System.IO.File.WriteAllText(path, csv);
            StatusMessage = $"Exported Mouser CSV to: {path}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to export CSV: {ex.Message}";
        }
    }

    [RelayCommand]
    public void ExportGenericCsv()
    {
        // Uses the generic column layout but otherwise follows the other exports, including
        // writing only the filtered rows.
        string csv = _bomManager.ExportGenericCsv(Items);
        string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Bastion_Full_BOM.csv");
        try
        {
            System.IO.File.WriteAllText(path, csv);
            StatusMessage = $"Exported Full BOM CSV to: {path}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to export CSV: {ex.Message}";
        }
    }
}
