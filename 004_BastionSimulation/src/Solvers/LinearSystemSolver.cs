/*
 * Solves a real square system in place by Gaussian elimination with partial pivoting, then
 * back-substitution. A and b are overwritten, so callers must copy them to keep them. Near-zero
 * pivots are replaced by 1e-12 instead of raising an error.
 */
using System;

namespace Bastion.Simulation.Solvers
{
    /// <summary>
    /// Pure mathematical solver for dense linear systems (Ax = b) via Gaussian Elimination with Partial Pivoting.
    /// </summary>
    public static class LinearSystemSolver
    {
        /// <summary>
        /// Solves the system Ax = b in place. Returns the solution vector x.
        /// </summary>
        public static double[] Solve(double[,] A, double[] b)
        {
            int n = b.Length;
            if (A.GetLength(0) != n || A.GetLength(1) != n)
                throw new ArgumentException("Matrix dimensions must match vector length.");

            var x = new double[n];

            // Example: A = [[1,2],[3,4]] and b = [5,6]. The pivot swaps the rows, f = 1/3, the
            // second row becomes [0, 2/3] with b = 3, so x1 = 4.5 and x0 = -4.
            for (int k = 0; k < n; k++)
            {
                // Find pivot
                int maxIdx = k;
                // Picks the row with the largest absolute value in column k. The earliest row wins
                // a tie.
                double maxVal = Math.Abs(A[k, k]);
                for (int i = k + 1; i < n; i++)
                {
                    double val = Math.Abs(A[i, k]);
                    if (val > maxVal)
                    {
                        maxVal = val;
                        maxIdx = i;
                    }
                }

                // Swap rows
                if (maxIdx != k)
                {
                    // Columns left of k are no longer read, so the swap starts at k.
                    for (int i = k; i < n; i++)
                    {
                        double tmpA = A[k, i]; A[k, i] = A[maxIdx, i]; A[maxIdx, i] = tmpA;
                    }
                    double tmpB = b[k]; b[k] = b[maxIdx]; b[maxIdx] = tmpB;
                }

                // Eliminate
                if (Math.Abs(A[k, k]) < 1e-12)
                {
                    A[k, k] = 1e-12; // Prevent singularity
                }

                for (int i = k + 1; i < n; i++)
                {
                    // Unlike the complex solver, rows with a zero factor are still updated.
                    double f = A[i, k] / A[k, k];
                    b[i] -= f * b[k];
                    for (int j = k; j < n; j++)
                    {
                        A[i, j] -= f * A[k, j];
                    }
                }
            }

            // Back-substitution
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = 0;
                for (int j = i + 1; j < n; j++)
                {
                    sum += A[i, j] * x[j];
                }
                // Divides by the diagonal entry, which elimination has kept at least 1e-12 in
                // absolute value.
                x[i] = (b[i] - sum) / A[i, i];
            }

            return x;
        }
    }
}
