/*
 * Runs ngspice as a batch subprocess and turns its ASCII raw output into in-memory plots. Locate
 * scans PATH on every call. Simulate writes the deck into a fresh temporary folder, runs it, waits
 * up to the timeout, then passes the raw file to ParseRaw. Success needs a zero exit code, at
 * least one plot and no error-looking line in the combined output. The folder is deleted in the
 * finally block whether the run succeeds, fails or times out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Bastion.Simulation.Spice;

/// <summary>
/// ngspice as a batch subprocess: the deck goes in a temporary folder, "ngspice -b -r out.raw"
/// runs it, and the ASCII raw file (SPICE_ASCIIRAWFILE=1) is read back as one plot per analysis.
/// The executable is looked up on PATH at every call, so installing or removing it takes effect
/// without a restart.
/// </summary>
internal static class NgSpice
{
    /// <summary>One analysis of a raw file: its vectors by lower-case name ("v(n3)", "i(v1_v1)", "time", "frequency").</summary>
    public sealed record Plot(string Name, bool IsComplex, List<string> Names, Dictionary<string, Complex[]> Vectors)
    {
        /// <summary>
        /// Drops the imaginary part; the name must be a key of Vectors, or the dictionary lookup
        /// throws.
        /// </summary>
        public double[] Real(string name) => Vectors[name].Select(c => c.Real).ToArray();
    }

    public sealed record Run(bool Success, string Message, List<Plot> Plots, string Output);

    /// <summary>The ngspice executable on PATH, or null when there is none.</summary>
    public static string? Locate()
    {
        string exe = OperatingSystem.IsWindows() ? "ngspice.exe" : "ngspice";
        // Empty PATH entries are skipped, and the first directory in PATH order that holds the
        // executable wins.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var path = Path.Combine(dir, exe);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    public static Run Simulate(string deck, int timeoutMs = 60_000)
    {
        var exe = Locate();
        if (exe is null) return new Run(false, "ngspice was not found on PATH.", new(), "");
        // Each call gets its own uniquely named folder, so concurrent runs never share deck.cir or
        // out.raw.
        var dir = Directory.CreateTempSubdirectory("bastion-ngspice-");
        try
        {
            File.WriteAllText(Path.Combine(dir.FullName, "deck.cir"), deck);
            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = dir.FullName, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            foreach (var a in new[] { "-b", "-r", "out.raw", "deck.cir" }) psi.ArgumentList.Add(a);
            // Makes ngspice write the raw file as text, which is the only format ParseRaw reads.
            psi.Environment["SPICE_ASCIIRAWFILE"] = "1";
            using var p = Process.Start(psi)!;
            // Closing standard input means any read ngspice makes from it ends at once instead of
            // blocking.
            p.StandardInput.Close();
            // Both pipes are drained asynchronously before WaitForExit, so a full output buffer
            // cannot stall ngspice until the timeout.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                p.Kill(entireProcessTree: true);
                return new Run(false, $"ngspice did not finish within {timeoutMs / 1000} s.", new(), "");
            }
            string output = stdout.Result + stderr.Result;
            var raw = Path.Combine(dir.FullName, "out.raw");
            var plots = File.Exists(raw) ? ParseRaw(File.ReadAllLines(raw)) : new List<Plot>();
            // "rror" catches both "Error" and "error"; any such line, or one with "too small",
            // fails the run even when the exit code is 0.
            var errors = output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("rror", StringComparison.Ordinal) || l.Contains("too small", StringComparison.Ordinal)).ToList();
            bool ok = p.ExitCode == 0 && plots.Count > 0 && errors.Count == 0;
            string message = ok ? $"ngspice ran {plots.Count} analysis(es): {string.Join(", ", plots.Select(x => x.Name))}."
                : errors.Count > 0 ? string.Join(" ", errors.Distinct()) : $"ngspice exited with code {p.ExitCode} and no results.";
            return new Run(ok, message, plots, output);
        }
        finally
        {
            // Only IOException is swallowed, so a file still locked during cleanup does not
            // replace the result; other exceptions propagate.
            try { dir.Delete(true); } catch (IOException) { }
        }
    }

    /// <summary>Reads an ASCII raw file: a header per plot, then per point its index and one value (re or re,im) per variable.</summary>
    public static List<Plot> ParseRaw(IReadOnlyList<string> lines)
    {
        var plots = new List<Plot>();
        string name = "";
        bool complex = false;
        int count = 0, points = 0;
        var names = new List<string>();
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            // The text after the first colon, trimmed; for example "No. Points: 3" gives "3".
            string Field() => line[(line.IndexOf(':') + 1)..].Trim();
            // A new Plotname starts a fresh name list, while Flags, the variable count and the
            // point count keep their old values until their own header lines overwrite them.
            if (line.StartsWith("Plotname:")) { name = Field(); names = new(); }
            else if (line.StartsWith("Flags:")) complex = Field().Contains("complex");
            else if (line.StartsWith("No. Variables:")) count = int.Parse(Field(), CultureInfo.InvariantCulture);
            else if (line.StartsWith("No. Points:")) points = int.Parse(Field(), CultureInfo.InvariantCulture);
            else if (line.StartsWith("Variables:"))
                for (int k = 0; k < count; k++)
                    names.Add(lines[++i].Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries)[1].ToLowerInvariant());
            else if (line.StartsWith("Values:"))
            {
                var columns = names.Select(_ => new Complex[points]).ToArray();
                var tokens = new List<string>();
                // Each point is its index followed by one token per variable, possibly spread over
                // several lines; with 2 variables and 3 points, 9 tokens are collected.
                while (tokens.Count < points * (count + 1) && i + 1 < lines.Count)
                    tokens.AddRange(lines[++i].Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries));
                for (int p = 0; p < points; p++)
                    for (int k = 0; k < count; k++)
                    {
                        // Offset 1 skips the point index; with count 2, point 1, variable 0 is
                        // token 4. A complex value reads "re,im", while a real one has no comma
                        // and gets 0 as its imaginary part.
                        var parts = tokens[p * (count + 1) + 1 + k].Split(',');
                        double re = double.Parse(parts[0], CultureInfo.InvariantCulture);
                        double im = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
                        columns[k][p] = new Complex(re, im);
                    }
                var vectors = new Dictionary<string, Complex[]>();
                for (int k = 0; k < count; k++) vectors[names[k]] = columns[k];
                plots.Add(new Plot(name, complex, names, vectors));
            }
        }
        return plots;
    }
}
