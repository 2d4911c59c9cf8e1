/*
 * Finds which stretches of a polyline lie inside a polygon, as distance ranges along the polyline.
 * ClipLineToPolygon walks the segments, asks ClipSegment for the inside fractions of each,
 * converts them to running distances, then sorts, filters and merges them. ClipSegment splits a
 * segment at its crossings with the polygon edges and keeps the pieces whose midpoint IsInside
 * reports as inside.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Support
{
    internal static class PolygonClipper
    {
        public static List<(double Start, double End, double Overlap)> ClipLineToPolygon(
            IReadOnlyList<(double x, double y)> line,
            IReadOnlyList<(double x, double y)> polygon)
        {
            var raw = new List<(double Start, double End)>();
            var length = 0.0;
            for (var i = 1; i < line.Count; i++)
            {
                var start = line[i - 1];
                var end = line[i];
                var segmentLength = Distance(start, end);
                // Near-zero-length segments are skipped and add nothing to the running length.
                if (segmentLength < 1e-9)
                {
                    continue;
                }
                foreach (var interval in ClipSegment(start, end, polygon))
                {
                    // Fractions become distances from the polyline start: for a segment of length
                    // 10 beginning at distance 4, fractions 0.5 to 1 give 9 to 14.
                    raw.Add((length + interval.Start * segmentLength, length + interval.End * segmentLength));
                }
                length += segmentLength;
            }

            var intervals = new List<(double Start, double End)>();
            foreach (var interval in raw.OrderBy(item => item.Start))
            {
                // Pieces shorter than 0.001 are dropped; a piece starting within 1e-6 of the
                // previous end is merged into it, so splits at vertices rejoin.
                if (interval.End - interval.Start < 0.001)
                {
                    continue;
                }
                if (intervals.Count > 0 && interval.Start <= intervals[intervals.Count - 1].End + 1e-6)
                {
                    var previous = intervals[intervals.Count - 1];
                    intervals[intervals.Count - 1] = (previous.Start, Math.Max(previous.End, interval.End));
                    continue;
                }
                intervals.Add(interval);
            }

            // Example: line (0,0),(10,0),(10,10) against the square from (5,-5) to (15,5) gives
            // pieces 5 to 10 and 10 to 15, merged into (5, 15, 10).
            return intervals
                .Select(interval => (interval.Start, interval.End, interval.End - interval.Start))
                .ToList();
        }

        private static List<(double Start, double End)> ClipSegment(
            (double x, double y) start,
            (double x, double y) end,
            IReadOnlyList<(double x, double y)> polygon)
        {
            var result = new List<(double Start, double End)>();
            // Fewer than three vertices enclose no area, so nothing counts as inside.
            if (polygon == null || polygon.Count < 3)
            {
                return result;
            }

            var parameters = new List<double> { 0.0, 1.0 };
            for (var i = 0; i < polygon.Count; i++)
            {
                var polygonStart = polygon[i];
                var polygonEnd = polygon[(i + 1) % polygon.Count];
                var dx = end.x - start.x;
                var dy = end.y - start.y;
                var polygonDx = polygonEnd.x - polygonStart.x;
                var polygonDy = polygonEnd.y - polygonStart.y;
                // Cross product of the two directions; near zero means the edge is parallel to the
                // segment and gives no single crossing point.
                var denominator = dx * polygonDy - dy * polygonDx;
                if (Math.Abs(denominator) < 1e-12)
                {
                    continue;
                }
                var fromStartX = polygonStart.x - start.x;
                var fromStartY = polygonStart.y - start.y;
                var lineParameter = (fromStartX * polygonDy - fromStartY * polygonDx) / denominator;
                var polygonParameter = (fromStartX * dy - fromStartY * dx) / denominator;
                // Only crossings strictly inside the segment and within the edge's own extent
                // split it; the ends 0 and 1 are already in the list.
                if (lineParameter > 1e-9 && lineParameter < 1.0 - 1e-9 &&
                    polygonParameter >= -1e-9 && polygonParameter <= 1.0 + 1e-9)
                {
                    parameters.Add(lineParameter);
                }
            }

            parameters = parameters.Distinct().OrderBy(value => value).ToList();
            for (var i = 1; i < parameters.Count; i++)
            {
                var left = parameters[i - 1];
                var right = parameters[i];
                if (right - left < 1e-9)
                {
                    continue;
                }
                // No crossings lie between two consecutive parameters, so one midpoint test
                // classifies each piece.
                var middle = (left + right) / 2.0;
                var point = (
                    start.x + (end.x - start.x) * middle,
                    start.y + (end.y - start.y) * middle);
                if (IsInside(point, polygon))
                {
                    result.Add((left, right));
                }
            }
            return result;
        }

        private static bool IsInside((double x, double y) point, IReadOnlyList<(double x, double y)> polygon)
        {
            var inside = false;
            // Even-odd ray test: inside flips for each edge that straddles the point's y and meets
            // a rightward horizontal ray from the point.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                if ((a.y > point.y) != (b.y > point.y) &&
                    point.x < (b.x - a.x) * (point.y - a.y) / ((b.y - a.y) + 1e-30) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private static double Distance((double x, double y) left, (double x, double y) right)
        {
            var dx = right.x - left.x;
            var dy = right.y - left.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
