using System;

namespace Bastion.Simulation.Verification
{
    /// <summary>
    /// Encapsulates the result of a single physics verification check.
    /// </summary>
    /// <param name="Category">The subsystem being tested.</param>
    /// <param name="Name">The descriptive name of the test case.</param>
    /// <param name="Law">The theoretical law or equation being verified.</param>
    /// <param name="Expected">The expected value.</param>
    /// <param name="Measured">The value measured during simulation.</param>
    /// <param name="Tolerance">The acceptable relative deviation, or the absolute deviation when the expected value is near zero.</param>
    /// <param name="Unit">The SI unit of the measurement.</param>
    /// <param name="Error">Any exception message if the test failed to run.</param>
    public sealed record PhysicsCheck(
        string Category,
        string Name,
        string Law,
        double Expected,
        double Measured,
        double Tolerance,
        string Unit,
        string? Error = null)
    {
        /// <summary>
        /// Tolerance is relative unless |Expected| is at most 1e-9, where it becomes absolute. For
        /// example, expected 10 with tolerance 0.01 allows 0.1.
        /// </summary>
        public double AllowedError => Math.Abs(Expected) > 1e-9 ? Math.Abs(Expected) * Tolerance : Tolerance;
        
        public double ActualError => Math.Abs(Measured - Expected);
        
        /// <summary>
        /// A run error fails the check whatever the values. A NaN measurement is rejected
        /// explicitly.
        /// </summary>
        public bool Passed => Error == null && !double.IsNaN(Measured) && ActualError <= AllowedError;

        /// <summary>
        /// Below 1e-12 a percentage would divide by nearly zero, so the absolute error is shown
        /// without a percent sign. For example, expected 10 and measured 10.2 gives "2 %". The
        /// cutoff is smaller than AllowedError's 1e-9.
        /// </summary>
        public string RelativeError => Math.Abs(Expected) > 1e-12 
            ? $"{ActualError / Math.Abs(Expected) * 100:0.###} %" 
            : $"{ActualError:0.###}";
    }
}
