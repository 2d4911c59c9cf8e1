/*
 * Splits drawing shapes into open paths, called centerlines, and closed outlines, called targets,
 * and records the top-left extent of everything read. Each shape is coerced to a curve, then each
 * of its subpaths is turned into a point list by the host. Open subpaths are oriented with
 * PointOrder and measured; closed ones with enough points become targets. The result object widens
 * its bounds through IncludePoints as each usable subpath is seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using SheetMetal.Addon;

namespace Support
{
    internal static class CenterlineExtractor
    {
        public static CenterlineExtractor.ExtractionResult ExtractCenterlines(VGCorelHost host, IEnumerable<Shape> shapes)
        {
            var result = new CenterlineExtractor.ExtractionResult();
            foreach (var source in shapes)
            {
                // Conversion failures are swallowed; the null checks below then skip any shape
                // that still has no curve data.
                try
                {
                    if (source.Type != cdrShapeType.cdrCurveShape)
                    {
                        source.ConvertToCurves();
                    }
                }
                catch
                {
                }
                if (source.Curve == null || source.Curve.SubPaths == null)
                {
                    continue;
                }
                // Subpath indexes run from 1 to Count inclusive, and the same index is used for
                // the closed-flag lookup below.
                for (var subPath = 1; subPath <= source.Curve.SubPaths.Count; subPath++)
                {
                    var points = host.GetShapePolylineMm(source, subPath).ToList();
                    // Subpaths with fewer than two points have no length or direction, so they are
                    // dropped before they can affect the bounds.
                    if (points.Count < 2)
                    {
                        continue;
                    }
                    // Bounds include closed subpaths too, even those later discarded for having
                    // fewer than four points.
                    result.IncludePoints(points);
                    var closed = false;
                    // If the closed flag cannot be read, the subpath is treated as open.
                    try
                    {
                        closed = source.Curve.SubPaths[subPath].Closed;
                    }
                    catch
                    {
                    }
                    if (!closed)
                    {
                        // Orients the path so it starts at its leftmost end, or at the upper end
                        // when both ends share an x within 1e-6; a path from (10,0) to (2,5) is
                        // reversed to run from (2,5) to (10,0).
                        if (!PointOrder.IsBefore(points[0], points[points.Count - 1]))
                        {
                            points.Reverse();
                        }
                        result.Centerlines.Add(new CenterlineExtractor.Centerline
                        {
                            Shape = source,
                            SubPathIndex = subPath,
                            Points = points,
                            LengthMm = MeasureLength(points),
                            BottomMm = points.Min(point => point.Y),
                            LeftMm = points.Min(point => point.X)
                        });
                    }
                    else if (points.Count >= 4)
                    {
                        result.Targets.Add(new CenterlineExtractor.Target { Points = points });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sums straight-segment lengths: (0,0),(3,4),(3,10) gives 5 + 6 = 11, and fewer than two
        /// points give 0.
        /// </summary>
        private static double MeasureLength(IReadOnlyList<(double x, double y)> points)
        {
            var result = 0.0;
            for (var i = 1; i < points.Count; i++)
            {
                var dx = points[i].x - points[i - 1].x;
                var dy = points[i].y - points[i - 1].y;
                result += Math.Sqrt(dx * dx + dy * dy);
            }
            return result;
        }

        internal sealed class Target
        {
            public IReadOnlyList<(double x, double y)> Points { get; set; } = Array.Empty<(double x, double y)>();
        }

        internal sealed class Centerline
        {
            public Shape Shape { get; set; }
            public int SubPathIndex { get; set; }
            public IReadOnlyList<(double x, double y)> Points { get; set; } = Array.Empty<(double x, double y)>();
            public double LengthMm { get; set; }
            public double BottomMm { get; set; }
            public double LeftMm { get; set; }
        }

        internal sealed class ExtractionResult
        {
            public List<CenterlineExtractor.Centerline> Centerlines { get; } = new List<CenterlineExtractor.Centerline>();
            public List<CenterlineExtractor.Target> Targets { get; } = new List<CenterlineExtractor.Target>();
            /// <summary>
            /// Starts at the opposite extremes so the first IncludePoints call replaces them; if no
            /// points are ever included they stay at double.MinValue and double.MaxValue.
            /// </summary>
            public double SourceTopMm { get; private set; } = double.MinValue;
            public double SourceLeftMm { get; private set; } = double.MaxValue;

            internal void IncludePoints(IReadOnlyList<(double x, double y)> points)
            {
                SourceTopMm = Math.Max(SourceTopMm, points.Max(point => point.y));
                SourceLeftMm = Math.Min(SourceLeftMm, points.Min(point => point.x));
            }
        }
    }
}
