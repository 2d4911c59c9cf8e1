using System;
using System.Collections.Generic;
using System.Linq;

namespace Support
{
    /// <summary>Helpers voor dubbele weld-segmenten (exact en bijna-overlap/deelgelijk).</summary>
    internal static class SegmentMerger
    {
        /// <summary>
        /// Intersecteert twee <b>collineaire</b> segmenten; retourneert het overlappende deel of null.
        /// </summary>
        public static ((double, double), (double, double))? IntersectCollinearEdges(
            ((double, double) A, (double, double) B) left,
            ((double, double) A, (double, double) B) right,
            double epsilonMm)
        {
            double dxL = left.B.Item1 - left.A.Item1;
            double dyL = left.B.Item2 - left.A.Item2;
            double dxR = right.B.Item1 - right.A.Item1;
            double dyR = right.B.Item2 - right.A.Item2;
            double lenL = Math.Sqrt(dxL * dxL + dyL * dyL);
            double lenR = Math.Sqrt(dxR * dxR + dyR * dyR);
            // Edges shorter than the tolerance have no usable direction and yield no overlap.
            if (lenL < epsilonMm || lenR < epsilonMm)
            {
                return null;
            }

            double ux = dxL / lenL;
            double uy = dyL / lenL;

            double px = dxR / lenR;
            double py = dyR / lenR;

            // This compares the sine of the angle between the unit directions, so about 1.15
            // degrees still counts as parallel, regardless of length.
            const double parallelTol = 0.02;
            if (Math.Abs(ux * py - uy * px) > parallelTol)
            {
                return null;
            }

            double sx = right.A.Item1 - left.A.Item1;
            double sy = right.A.Item2 - left.A.Item2;
            // Perpendicular distance of the right start point from the left line; only this point
            // is tested, the direction check covers the rest.
            double cross = Math.Abs(sx * uy - sy * ux);
            if (cross > epsilonMm)
            {
                return null;
            }

            double tR0 = sx * ux + sy * uy;
            double tR1 = (right.B.Item1 - left.A.Item1) * ux + (right.B.Item2 - left.A.Item2) * uy;
            // Projections are clamped to the left edge, so the result always lies on it. Example:
            // left (0,0)-(10,0), right (12,0)-(4,0) gives t 4 to 10.
            double tMin = Math.Max(0, Math.Min(tR0, tR1));
            double tMax = Math.Min(lenL, Math.Max(tR0, tR1));

            // Overlaps that only touch or are shorter than the tolerance count as none.
            if (tMax - tMin < epsilonMm)
            {
                return null;
            }

            return (
                (left.A.Item1 + ux * tMin, left.A.Item2 + uy * tMin),
                (left.A.Item1 + ux * tMax, left.A.Item2 + uy * tMax));
        }

        /// <summary>
        /// Dedupliceert segmenten die gelijk of bijna identiek zijn (in beide richtingen), ook bij licht uiteenlopende coördinaten.
        /// </summary>
        public static List<((double, double), (double, double))> DeduplicateWeldEdges(
            IEnumerable<((double, double), (double, double))> edges,
            double epsilonMm)
        {
            var unique = new List<((double, double), (double, double))>();
            foreach (var edge in edges)
            {
                // A match in either direction counts as a duplicate; the first edge seen is kept,
                // so input order decides which survives. The check is quadratic in the edge count.
                bool dup = unique.Any(existing =>
                    (PointDistanceMm(existing.Item1, edge.Item1) <= epsilonMm
                        && PointDistanceMm(existing.Item2, edge.Item2) <= epsilonMm)
                    || (PointDistanceMm(existing.Item1, edge.Item2) <= epsilonMm
                        && PointDistanceMm(existing.Item2, edge.Item1) <= epsilonMm));
                if (!dup)
                {
                    unique.Add(edge);
                }
            }

            return unique;
        }

        /// <summary>
        /// Voegt collineaire segmenten samen die elkaar raken of overlappen binnen de tolerantie, zodat één naad die uit meerdere paren gevonden is één segment wordt.
        /// </summary>
        public static List<((double, double), (double, double))> MergeSegments(
            IEnumerable<((double, double), (double, double))> segments,
            double epsilonMm)
        {
            var merged = new List<((double, double), (double, double))>(segments);
            // Each join shortens the list by one, so the passes end; a join can make a segment
            // reach one it did not reach before, which is why the scan starts over.
            for (bool joined = true; joined;)
            {
                joined = false;
                for (int i = 0; i < merged.Count && !joined; i++)
                {
                    for (int j = i + 1; j < merged.Count && !joined; j++)
                    {
                        var union = JoinCollinear(merged[i], merged[j], epsilonMm);
                        if (union.HasValue)
                        {
                            merged[i] = union.Value;
                            merged.RemoveAt(j);
                            joined = true;
                        }
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// The span of both segments along the first one's line, or null when they are not
        /// collinear within the tolerance or a gap larger than the tolerance lies between them.
        /// </summary>
        private static ((double, double), (double, double))? JoinCollinear(
            ((double, double) A, (double, double) B) left,
            ((double, double) A, (double, double) B) right,
            double epsilonMm)
        {
            double lenL = PointDistanceMm(left.A, left.B);
            if (lenL < epsilonMm)
            {
                return null;
            }

            double ux = (left.B.Item1 - left.A.Item1) / lenL;
            double uy = (left.B.Item2 - left.A.Item2) / lenL;
            // Both ends of the right segment must lie on the left line.
            double crossA = (right.A.Item1 - left.A.Item1) * uy - (right.A.Item2 - left.A.Item2) * ux;
            double crossB = (right.B.Item1 - left.A.Item1) * uy - (right.B.Item2 - left.A.Item2) * ux;
            if (Math.Abs(crossA) > epsilonMm || Math.Abs(crossB) > epsilonMm)
            {
                return null;
            }

            double tR0 = (right.A.Item1 - left.A.Item1) * ux + (right.A.Item2 - left.A.Item2) * uy;
            double tR1 = (right.B.Item1 - left.A.Item1) * ux + (right.B.Item2 - left.A.Item2) * uy;
            if (Math.Min(tR0, tR1) > lenL + epsilonMm || Math.Max(tR0, tR1) < -epsilonMm)
            {
                return null;
            }

            double tMin = Math.Min(0, Math.Min(tR0, tR1));
            double tMax = Math.Max(lenL, Math.Max(tR0, tR1));
            return (
                (left.A.Item1 + ux * tMin, left.A.Item2 + uy * tMin),
                (left.A.Item1 + ux * tMax, left.A.Item2 + uy * tMax));
        }

        private static double PointDistanceMm((double X, double Y) left, (double X, double Y) right)
        {
            double dx = right.X - left.X;
            double dy = right.Y - left.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
