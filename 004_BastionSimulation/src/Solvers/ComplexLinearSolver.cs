/*
 * Solves a square complex system by Gaussian elimination with partial pivoting on magnitude, then
 * back-substitution. The work is done in place: A becomes upper triangular and b is reordered and
 * reduced, so callers must copy arrays they still need. A pivot smaller than 1e-12 in magnitude is
 * replaced by 1e-12, so a singular matrix still yields a result instead of an exception.
 */
using System.Numerics;

namespace Bastion.Simulation.Solvers
{
    /// <summary>
    /// Pure mathematical solver for complex linear systems (Ax = b) via Gaussian Elimination.
    /// Used for AC frequency-domain analysis.
    /// </summary>
    public static class ComplexLinearSolver
    {
        public static Complex[] Solve(Complex[,] A, Complex[] b)
        {
            // The size comes from b, and A must be n by n. An empty b returns an empty result.
            int n = b.Length;
            if (A.GetLength(0) != n || A.GetLength(1) != n)
                throw new ArgumentException("Matrix dimensions must match vector length.");

            var x = new Complex[n];

            for (int k = 0; k < n; k++)
            {
                // Pivot
                int maxIdx = k;
                // Picks the row with the largest magnitude in column k. On a tie the earliest row
                // is kept.
                double maxVal = A[k, k].Magnitude;
                for (int i = k + 1; i < n; i++)
                {
                    double val = A[i, k].Magnitude;
                    if (val > maxVal)
                    {
                        maxVal = val;
                        maxIdx = i;
                    }
                }

                // Swap
                if (maxIdx != k)
                {
                    // Only columns from k onward are swapped, because columns to the left are no
                    // longer read.
                    for (int i = k; i < n; i++)
                    {
                        Complex tmp = A[k, i]; A[k, i] = A[maxIdx, i]; A[maxIdx, i] = tmp;
                    }
                    Complex tb = b[k]; b[k] = b[maxIdx]; b[maxIdx] = tb;
                }

                // Eliminate
                if (A[k, k].Magnitude < 1e-12)
                    A[k, k] = new Complex(1e-12, 0);

                for (int i = k + 1; i < n; i++)
                {
                    Complex f = A[i, k] / A[k, k];
                    // Rows whose factor is exactly zero are skipped, since subtracting zero
                    // changes nothing.
                    if (f != Complex.Zero)
                    {
                        b[i] -= f * b[k];
                        for (int j = k; j < n; j++)
                        {
                            A[i, j] -= f * A[k, j];
                        }
                    }
                }
            }

            // Back-substitution
            for (int i = n - 1; i >= 0; i--)
            {
                Complex sum = Complex.Zero;
                for (int j = i + 1; j < n; j++)
                {
                    sum += A[i, j] * x[j];
                }
                // Works upward, so every x[j] with j greater than i is already known.
                x[i] = (b[i] - sum) / A[i, i];
            }

            return x;
        }
    }
}
