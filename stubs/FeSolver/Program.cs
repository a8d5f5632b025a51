// Stand-in for the finite element solver, a host program that can't be had here. It solves the
// linear statics of the truss elements (ELTYP 10) only: three translations a node, one solution
// for each load case found in BNLOAD. Usage: FeSolver model.fem result.sin
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static System.FormattableString;

namespace FeSolver {
    public static class Program {
        public static Int32 Main(String[] args) {
            try {
                File.WriteAllLines(args[1], Analyse(args[0]));
                return 0;
            }
            catch (Exception e) {
                Console.Error.WriteLine("FeSolver: " + e.Message);
                return 1;
            }
        }

        private static List<String> Analyse(String modelFile) {
            var records = new List<(String Name, List<Double> Fields)>();
            foreach (String line in File.ReadAllLines(modelFile)) {
                if (line.Length > 0 && line[0] != ' ') {
                    records.Add((line.Substring(0, Math.Min(8, line.Length)).Trim(),
                     new List<Double>()));
                }
                records[records.Count - 1].Fields.AddRange(line.Substring(Math.Min(8, line.Length))
                 .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                 .Select(field => Double.Parse(field, CultureInfo.InvariantCulture)));
            }
            ILookup<String, List<Double>> fields =
             records.ToLookup(record => record.Name, record => record.Fields);
            List<List<Double>> nodes = fields["GCOORD"].ToList();
            Func<Double, Int32> firstDof = node => 3 * nodes.FindIndex(f => f[0] == node);
            var fixedDof = new Boolean[3 * nodes.Count];
            foreach (List<Double> f in fields["BNBCD"]) {
                for (Int32 d = 0; d < Math.Min(3, f[1]); d++) {
                    fixedDof[firstDof(f[0]) + d] |= f[2 + d] == 1;
                }
            }
            var loads = new SortedDictionary<Double, Double[]>();
            foreach (List<Double> f in fields["BNLOAD"]) {
                if (!loads.ContainsKey(f[0])) {
                    loads[f[0]] = new Double[fixedDof.Length];
                }
                for (Int32 d = 0; d < Math.Min(3, f[5]); d++) {
                    loads[f[0]][firstDof(f[4]) + d] += f[6 + d];
                }
            }
            var stiffness = new Double[fixedDof.Length, fixedDof.Length];
            var trusses = new List<(Double Number, Int32 A, Int32 B, Double[] Direction,
             Double Factor)>();
            foreach (List<Double> f in fields["GELMNT1"].Where(f => f[2] == 10)) {
                Int32 a = firstDof(f[4]), b = firstDof(f[5]);
                Double[] direction = Enumerable.Range(1, 3)
                 .Select(d => nodes[b / 3][d] - nodes[a / 3][d]).ToArray();
                Double length = Math.Sqrt(direction.Sum(d => d * d));
                List<Double> reference = fields["GELREF1"].First(r => r[0] == f[1]);
                Double factor = fields["MISOSEL"].First(m => m[0] == reference[1])[1]
                 * fields["GBEAMG"].First(g => g[0] == reference[8])[2] / length;
                direction = direction.Select(d => d / length).ToArray();
                trusses.Add((f[1], a, b, direction, factor));
                for (Int32 i = 0; i < 3; i++) {
                    for (Int32 j = 0; j < 3; j++) {
                        Double k = factor * direction[i] * direction[j];
                        stiffness[a + i, a + j] += k;
                        stiffness[b + i, b + j] += k;
                        stiffness[a + i, b + j] -= k;
                        stiffness[b + i, a + j] -= k;
                    }
                }
            }
            var result = new List<String>();
            foreach (var (loadCase, load) in loads) {
                Double[] u = Solve(stiffness, load, fixedDof, loadCase);
                result.AddRange(nodes.Select((node, n) => Invariant(
                 $"NODDISP {loadCase} {node[0]} {u[3 * n]} {u[3 * n + 1]} {u[3 * n + 2]}")));
                foreach (var (number, a, b, direction, factor) in trusses) {
                    Double elongation = Enumerable.Range(0, 3)
                     .Sum(d => (u[b + d] - u[a + d]) * direction[d]);
                    result.Add(Invariant($"ELFORCE {loadCase} {number} {factor * elongation}"));
                }
            }
            return result;
        }

        /// <summary>
        /// Gaussian elimination on the free degrees of freedom; the fixed ones stay at nought.
        /// </summary>
        private static Double[] Solve(Double[,] stiffness, Double[] load, Boolean[] fixedDof,
         Double loadCase) {
            List<Int32> free = Enumerable.Range(0, load.Length).Where(i => !fixedDof[i]).ToList();
            Double largestDiagonal = free.Select(i => Math.Abs(stiffness[i, i])).DefaultIfEmpty().Max();
            Int32 n = free.Count;
            var a = new Double[n, n];
            Double[] x = free.Select(i => load[i]).ToArray();
            for (Int32 i = 0; i < n; i++) {
                for (Int32 j = 0; j < n; j++) {
                    a[i, j] = stiffness[free[i], free[j]];
                }
            }
            for (Int32 p = 0; p < n; p++) {
                if (Math.Abs(a[p, p]) <= 1E-10 * largestDiagonal) {
                    throw new InvalidOperationException(
                     Invariant($"singular system, the model is a mechanism, in load case {loadCase}"));
                }
                for (Int32 i = p + 1; i < n; i++) {
                    Double m = a[i, p] / a[p, p];
                    for (Int32 j = p; j < n; j++) {
                        a[i, j] -= m * a[p, j];
                    }
                    x[i] -= m * x[p];
                }
            }
            var u = new Double[load.Length];
            for (Int32 i = n - 1; i >= 0; i--) {
                for (Int32 j = i + 1; j < n; j++) {
                    x[i] -= a[i, j] * x[j];
                }
                x[i] /= a[i, i];
                u[free[i]] = x[i];
            }
            return u;
        }
    }
}
