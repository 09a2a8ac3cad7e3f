/*
 * Static helpers and small value holders for the main view model: a min/max box that grows point
 * by point, lookups of component parameters keyed by id and name, and one shared instance of
 * simple selectors over power-rating reports, nets and strings.
 */
using System.Timers;
using Avalonia;
using Avalonia.Media;
using Bastion.App.Services;
using Bastion.Core.Models;
using Bastion.Simulation;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Engine;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Timer = System.Timers.Timer;

namespace Bastion.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Timer interval for ~22 FPS (45 ms) on Linux.</summary>
    public static double LinuxFrameBudgetMilliseconds { get; set; } = 45;

    // Discrete time-slider positions, log-spaced.
    private static readonly double[] SpeedValues = [0.012, 0.1, 1.0, 10.0, 100.0];

    /// <summary>
    /// Each call widens the box just enough to contain (x, y), so the first point only sets the box
    /// if the minimums start at or above every coordinate and the maximums at or below.
    /// </summary>
    private static void ExtendBounds(double x, double y, ref Bounds bounds)
    {
        bounds.minX = Math.Min(bounds.minX, x);
        bounds.maxX = Math.Max(bounds.maxX, x);
        bounds.minY = Math.Min(bounds.minY, y);
        bounds.maxY = Math.Max(bounds.maxY, y);
    }

    /// <summary>
    /// The key is the id, a dot, then the name, so "R1" and "gain" read "R1.gain"; a missing key
    /// yields the fallback.
    /// </summary>
    private static double GetParameter(string name, double fallback, ref ParameterValues values, ref ComponentKey component) =>
        !values.Values.TryGetValue(component.Id + "." + name, out var v) ? fallback : v;

    /// <summary>
    /// Builds the same key as GetParameter, so true means GetParameter returns the stored value
    /// rather than its fallback.
    /// </summary>
    private static bool HasParameter(string name, ref ParameterValues values, ref ComponentKey component) =>
        values.Values.ContainsKey(component.Id + "." + name);

    [Serializable]
    private sealed class Callbacks
    {
        public static readonly Callbacks Instance = new();

        internal bool IsReverse(PowerRatingReport p) => p.Level == RatingLevel.Reverse;

        internal bool IsReverseForMessage(PowerRatingReport p) => p.Level == RatingLevel.Reverse;

        internal string ComponentIdOf(PowerRatingReport o) => o.ComponentId;

        internal string Identity(string x) => x;

        internal string MessageOf(PowerRatingReport o) => o.Message;

        internal IEnumerable<WireSegment> SegmentsOf(Net n) => n.Segments;
    }

    private struct Bounds
    {
        public double minX;
        public double maxX;
        public double minY;
        public double maxY;
    }

    private struct ParameterValues
    {
        public Dictionary<string, double> Values;
    }

    private struct ComponentKey
    {
        public string Id;
    }
}
