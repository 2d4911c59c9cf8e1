/*
 * Turns edge tuples into a normalized closed contour, then merges runs of gently turning edges.
 * BuildEdges fixes the winding to a non-positive signed area and rotates the list to a canonical
 * first edge. That gives repeatable input to SimplifyEdges, which starts merging at the first
 * corner it finds. The turn angle at each edge's start is what SimplifyEdges compares against its
 * threshold.
 */
using System.Collections.Generic;
using System.Linq;

namespace Support
{
    sealed class PolyEdge
    {
        public (double X, double Y) Start { get; set; }
        public (double X, double Y) End { get; set; }
        public double LengthMm { get; set; }
        public double StartTurnAngleDeg { get; set; }
        public double EndTurnAngleDeg { get; set; }
    }

    static class EdgeContour
    {
        public static List<PolyEdge> BuildEdges(List<(
            (double X, double Y) Start,
            (double X, double Y) End,
            double LengthMm,
            double StartTurnAngleDeg,
            double EndTurnAngleDeg)> source)
        {
            var edges = source
                .Select(edge => new PolyEdge
                {
                    Start = edge.Start,
                    End = edge.End,
                    LengthMm = edge.LengthMm,
                    StartTurnAngleDeg = edge.StartTurnAngleDeg,
                    EndTurnAngleDeg = edge.EndTurnAngleDeg
                })
                .ToList();

            // Shoelace sum (twice the signed area); only its sign is used. A positive sum means
            // counterclockwise order with Y up. The list is then reversed and each edge flipped,
            // with its turn angles swapped along with its endpoints.
            double area = edges.Sum(edge => edge.Start.X * edge.End.Y - edge.End.X * edge.Start.Y);
            if (area > 0.0)
            {
                edges = edges
                    .AsEnumerable()
                    .Reverse()
                    .Select(edge => new PolyEdge
                    {
                        Start = edge.End,
                        End = edge.Start,
                        LengthMm = edge.LengthMm,
                        StartTurnAngleDeg = edge.EndTurnAngleDeg,
                        EndTurnAngleDeg = edge.StartTurnAngleDeg
                    })
                    .ToList();
            }

            // Picks the edge whose start has the smallest X, with ties within 1e-6 going to the
            // larger Y; for starts (0,0) and (0,5) the edge at (0,5) wins. An empty list skips
            // this loop and the Range below, so no modulo by zero occurs.
            int start = 0;
            for (int i = 1; i < edges.Count; i++)
            {
                if (edges[i].Start.X < edges[start].Start.X - 1e-6 ||
                    (System.Math.Abs(edges[i].Start.X - edges[start].Start.X) <= 1e-6 &&
                     edges[i].Start.Y > edges[start].Start.Y))
                {
                    start = i;
                }
            }

            return Enumerable.Range(0, edges.Count)
                .Select(offset => edges[(start + offset) % edges.Count])
                .ToList();
        }

        /// <summary>
        /// Edges whose StartTurnAngleDeg reaches thresholdDeg are corners; every other edge is
        /// counted in nonCornerCount and folded into the corner edge before it. With fewer than
        /// three edges the same list comes back unchanged and the count stays 0.
        /// </summary>
        public static List<PolyEdge> SimplifyEdges(List<PolyEdge> edges, double thresholdDeg, out int nonCornerCount)
        {
            nonCornerCount = 0;
            if (edges.Count < 3)
            {
                return edges;
            }

            bool[] isCorner = new bool[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                isCorner[i] = edges[i].StartTurnAngleDeg >= thresholdDeg;
                if (!isCorner[i])
                {
                    nonCornerCount++;
                }
            }

            // With no corner at all, the whole contour collapses to one edge from the first start
            // to the last end, with the summed length.
            int firstCorner = System.Array.FindIndex(isCorner, corner => corner);
            if (firstCorner < 0)
            {
                return new List<PolyEdge>
                {
                    new PolyEdge
                    {
                        Start = edges[0].Start,
                        End = edges[edges.Count - 1].End,
                        LengthMm = edges.Sum(edge => edge.LengthMm),
                        StartTurnAngleDeg = edges[0].StartTurnAngleDeg,
                        EndTurnAngleDeg = edges[edges.Count - 1].EndTurnAngleDeg
                    }
                };
            }

            // Walks around once from the first corner, wrapping past the end, so non-corner edges
            // before firstCorner join the last corner's run. With four edges and corners at 0 and
            // 2, the result is edge 0 merged with 1 and edge 2 merged with 3. The Count check
            // bounds the number of iterations.
            var merged = new List<PolyEdge>();
            int cursor = firstCorner;
            do
            {
                PolyEdge current = new PolyEdge
                {
                    Start = edges[cursor].Start,
                    LengthMm = edges[cursor].LengthMm
                };

                int next = (cursor + 1) % edges.Count;
                while (!isCorner[next] && next != firstCorner)
                {
                    current.LengthMm += edges[next].LengthMm;
                    current.End = edges[next].End;
                    next = (next + 1) % edges.Count;
                }
                // When no edge was merged in, the edge keeps its own end point.
                if (next == (cursor + 1) % edges.Count)
                {
                    current.End = edges[cursor].End;
                }

                merged.Add(current);
                cursor = next;
            }
            while (cursor != firstCorner && merged.Count <= edges.Count);

            return merged;
        }
    }
}
