/*
 * Computes sheet-metal bend allowance and bend deduction from radius, K-factor, thickness and
 * angle, lays bent legs out flat along X, and builds flat flange layouts around a base outline.
 * Axis-aligned rectangles are recognised by corner tests and get exact outlines from corners
 * sorted into xMin, xMax, yBot and yTop. Other polygons are turned counter-clockwise, and each
 * edge's outward normal is sorted into left, right, top or bottom by ClassifySide so that a
 * BendMode's side mask can choose it. Every flange entry point fills a FlangeUnfoldResult with an
 * outline, extra flange polygons and short bend-mark ticks, then sizes it by the bounding box of
 * those points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SheetMetal.Core.Bending
{
    /// <summary>
    /// None of its methods keeps state between calls or changes its input lists; results are always
    /// built in new lists.
    /// </summary>
    public static class BendCalculator
    {
        /// <summary>
        /// Arc length along the neutral axis: the angle in degrees is converted to radians and
        /// multiplied by the radius plus k times t. For r = 2, k = 0.4, t = 1.5 and 90°, alpha ≈
        /// 1.5708 and the result is 1.5708 × 2.6 ≈ 4.084. A zero angle gives zero.
        /// </summary>
        public static double BendAllowance(double r, double k, double t, double angleDeg)
        {
            double alpha = angleDeg * Math.PI / 180.0;
            return alpha * (r + k * t);
        }
        /// <summary>
        /// Twice the outside setback (r + t)·tan(alpha/2), minus the allowance. With the numbers
        /// above this is 2 × 3.5 × tan(45°) − 4.084 = 7 − 4.084 ≈ 2.916. The tangent term rises
        /// steeply as the angle nears 180°.
        /// </summary>
        public static double BendDeduction(double r, double k, double t, double angleDeg)
        {
            double bA = BendAllowance(r, k, t, angleDeg);
            double alpha = angleDeg * Math.PI / 180.0;
            return 2.0 * (r + t) * Math.Tan(alpha / 2.0) - bA;
        }
        /// <summary>
        /// Subtracts the deduction once, for the single bend between the two legs: 50 + 30 − 2.916
        /// = 77.084.
        /// </summary>
        public static double FlatLength(double leg1, double leg2, double bendDeduction)
        {
            return leg1 + leg2 - bendDeduction;
        }
        /// <summary>
        /// Half of the bend deduction computed from the same four inputs, so a deduction of 2.916
        /// gives 1.458.
        /// </summary>
        public static double HalfCompensation(double r, double k, double t, double angleDeg)
        {
            return BendDeduction(r, k, t, angleDeg) / 2.0;
        }
        /// <summary>
        /// Returns the straight distance between each pair of consecutive points, so n points give
        /// n − 1 lengths. The last point is not joined back to the first, and fewer than two points
        /// give an empty list. For example, (0,0), (30,40), (30,70) give [50, 30].
        /// </summary>
        public static List<double> LegLengths(IReadOnlyList<(double X, double Y)> pointsMm)
        {
            var list = new List<double>();
            for (int i = 1; i < pointsMm.Count; i++)
            {
                var dx = pointsMm[i].X - pointsMm[i - 1].X;
                var dy = pointsMm[i].Y - pointsMm[i - 1].Y;
                list.Add(Math.Sqrt(dx * dx + dy * dy));
            }
            return list;
        }
        /// <summary>
        /// Flat strip filled by ComputeUnfold, with legs and bend zones laid end to end along the X
        /// axis starting at the origin.
        /// </summary>
        public class UnfoldResult
        {
            public int BendCount { get; set; }
            public double BendAllowance { get; set; }
            public double TotalFlatLength { get; set; }
            public List<double> LegLengths { get; set; } = new List<double>();
            /// <summary>
            /// X of the middle of each bend zone, with one entry per bend.
            /// </summary>
            public List<double> BendLineLocalX { get; set; } = new List<double>();
            /// <summary>
            /// Points on y = 0 at the end of each leg and each bend zone. They mark boundaries
            /// along the strip rather than an enclosed outline.
            /// </summary>
            public List<(double X, double Y)> FlatPolyline { get; set; } = new List<(double, double)>();
        }
        /// <summary>
        /// Walks the legs from left to right, advancing x by each leg and, between legs, by the
        /// bend allowance, so the total is the sum of the legs plus one allowance per bend. Legs
        /// [50, 30] with allowance 4 give polyline points at 0, 50, 54 and 84, one bend line at 52
        /// and a total of 84. An empty list gives only (0, 0), zero bends and zero length.
        /// </summary>
        public static UnfoldResult ComputeUnfold(IReadOnlyList<double> legLengths, double bendAllowance)
        {
            var result = new UnfoldResult
            {
                LegLengths = new List<double>(legLengths),
                BendCount = Math.Max(0, legLengths.Count - 1),
                BendAllowance = bendAllowance
            };
            double x = 0;
            result.FlatPolyline.Add((0, 0));
            for (int i = 0; i < legLengths.Count; i++)
            {
                x += legLengths[i];
                result.FlatPolyline.Add((x, 0));
                // No bend zone follows the last leg.
                if (i < legLengths.Count - 1)
                {
                    // The centre of the zone is recorded before x moves past it, so it lies half
                    // an allowance beyond the leg end.
                    result.BendLineLocalX.Add(x + bendAllowance / 2.0);
                    x += bendAllowance;
                    result.FlatPolyline.Add((x, 0));
                }
            }
            result.TotalFlatLength = x;
            return result;
        }
        /// <summary>
        /// Result shared by every flange unfold. Outline holds one closed outline when the shape is
        /// built as a single piece. Flanges holds separate polygons: per-edge tabs, secondary tabs,
        /// or the Pillar copy. BendMarks holds short tick segments, each starting on a bend line.
        /// </summary>
        public class FlangeUnfoldResult
        {
            /// <summary>
            /// Three points are the fewest that enclose an area. The two-argument FlangeUnfold
            /// leaves Outline empty for non-rectangles and returns only quads.
            /// </summary>
            public bool HasSingleOutline => Outline.Count >= 3;
            /// <summary>
            /// Among these methods, only FlangeUnfoldByLines sets this to true; the others leave it
            /// false.
            /// </summary>
            public bool KeepOriginal { get; set; }
            public double FlangeWidthMm { get; set; }
            /// <summary>
            /// Width and height of the axis-aligned bounding box over the produced points. They
            /// stay zero when nothing is produced.
            /// </summary>
            public double FlatWidthMm { get; set; }
            public double FlatHeightMm { get; set; }
            public List<(double X, double Y)> Outline { get; set; } = new List<(double, double)>();
            public List<List<(double X, double Y)>> Flanges { get; set; } = new List<List<(double, double)>>();
            public List<((double X, double Y) P1, (double X, double Y) P2)> BendMarks { get; set; } = new List<((double, double), (double, double))>();
        }
        public static bool IsAxisAlignedRectangle(IReadOnlyList<(double X, double Y)> poly)
        {
            // Requires exactly four vertices in traversal order. The same corners listed out of
            // order create diagonal edges and fail the axis test.
            if (poly.Count != 4) return false;
            for (int i = 0; i < 4; i++)
            {
                var a = poly[i];
                // Indices wrap with % 4, so the last corner is tested with the closing edge back
                // to the first vertex.
                var b = poly[(i + 1) % 4];
                var c = poly[(i + 2) % 4];
                double dx1 = b.X - a.X, dy1 = b.Y - a.Y;
                double dx2 = c.X - b.X, dy2 = c.Y - b.Y;
                // Each corner is tested by the dot product of its two adjacent edges; 1e-3 is an
                // absolute tolerance in mm² and does not scale with edge length. Each edge must
                // also be horizontal or vertical within 1e-3 mm, so a rotated rectangle fails.
                if (Math.Abs(dx1 * dx2 + dy1 * dy2) > 1e-3) return false;
                if (Math.Abs(dx1) > 1e-3 && Math.Abs(dy1) > 1e-3) return false;
            }
            return true;
        }
        /// <summary>
        /// Cross outline with the same flange width on all four sides.
        /// </summary>
        private static List<(double X, double Y)> RectangleCrossOutline(IReadOnlyList<(double X, double Y)> rect, double w)
        {
            return RectangleCrossOutlineSplit(rect, w, w, w, w);
        }
        /// <summary>
        /// Builds a 12-vertex counter-clockwise cross: the rectangle plus one tab per side. Each
        /// tab is as wide as its side and as deep as its own width, so the four corners stay
        /// notched. For a 100 × 50 rectangle at the origin with all widths 10, it starts (0, −10),
        /// (100, −10), (100, 0), (110, 0) and ends (−10, 0), (0, 0).
        /// </summary>
        private static List<(double X, double Y)> RectangleCrossOutlineSplit(
            IReadOnlyList<(double X, double Y)> rect,
            double wL, double wR, double wT, double wB)
        {
            // Sorting by Y and then X puts the two bottom corners first, left before right,
            // followed by the two top corners. p0, p1 and p2 are enough to read xMin, xMax, yBot
            // and yTop.
            var pts = rect.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
            var p0 = pts[0];
            var p1 = pts[1];
            var p2 = pts[2];
            var p3 = pts[3];
            if (p1.X < p0.X) { var t = p1; p1 = p0; p0 = t; }
            if (p3.X < p2.X) { var t = p3; p3 = p2; p2 = t; }
            double xMin = p0.X;
            double yBot = p0.Y;
            double xMax = p1.X;
            double yTop = p2.Y;
            return new List<(double X, double Y)>
            {
                (xMin, yBot - wB),
                (xMax, yBot - wB), (xMax, yBot),
                (xMax + wR, yBot),
                (xMax + wR, yTop),
                (xMax, yTop),
                (xMax, yTop + wT),
                (xMin, yTop + wT), (xMin, yTop),
                (xMin - wL, yTop),
                (xMin - wL, yBot), (xMin, yBot)
            };
        }

        /// <summary>
        /// Drops each point that lies within 1e-9 of the previously kept point in both X and Y. It
        /// then drops trailing points that repeat the first, so a zero-width chamfer leaves no
        /// doubled vertex. For example, [(0,0), (0,0), (5,0), (0,0)] becomes [(0,0), (5,0)].
        /// </summary>
        private static List<(double X, double Y)> DedupePolygon(IReadOnlyList<(double X, double Y)> pts)
        {
            var o = new List<(double X, double Y)>();
            foreach (var p in pts)
            {
                if (o.Count == 0 || Math.Abs(o[o.Count - 1].X - p.X) >= 1e-9 || Math.Abs(o[o.Count - 1].Y - p.Y) >= 1e-9)
                    o.Add(p);
            }

            // The Count > 1 guard keeps one point when every point is the same.
            while (o.Count > 1 && Math.Abs(o[0].X - o[o.Count - 1].X) < 1e-9 && Math.Abs(o[0].Y - o[o.Count - 1].Y) < 1e-9)
                o.RemoveAt(o.Count - 1);

            return o;
        }
        /// <summary>
        /// Four-sided outline in which each flange may carry a secondary: sLR on the left and
        /// right, sTB on the top and bottom. With chamfer, each secondary extends its tab outward
        /// by its width and is narrowed by that same width at each end, which gives 45° cuts. A
        /// side whose secondary is zero yields points that coincide with their neighbours, and
        /// DedupePolygon removes them.
        /// </summary>
        private static List<(double X, double Y)> FourSidesFlangeOutline(
            IReadOnlyList<(double X, double Y)> rect, double w, double sLR, double sTB, bool chamfer)
        {
            var pts = rect.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
            var p0 = pts[0];
            var p1 = pts[1];
            var p2 = pts[2];
            var p3 = pts[3];
            if (p1.X < p0.X) { var t = p1; p1 = p0; p0 = t; }
            if (p3.X < p2.X) { var t = p3; p3 = p2; p2 = t; }
            double xMin = p0.X;
            double yBot = p0.Y;
            double xMax = p1.X;
            double yTop = p2.Y;

            // When both secondaries are zero or negative, the plain cross is used.
            if (sLR <= 0 && sTB <= 0) return RectangleCrossOutline(rect, w);
            // Without chamfer, the secondaries only deepen each tab. For w = 10 and sLR = 5, the
            // left tab reaches xMin − 15.
            if (!chamfer) return RectangleCrossOutlineSplit(rect, w + sLR, w + sLR, w + sTB, w + sTB);

            return DedupePolygon(new List<(double X, double Y)>
            {
                (xMin - w - sLR, yBot + sLR),
                (xMin - w, yBot),
                (xMin, yBot),
                (xMin, yBot - w),
                (xMin + sTB, yBot - w - sTB),
                (xMax - sTB, yBot - w - sTB),
                (xMax, yBot - w),
                (xMax, yBot),
                (xMax + w, yBot),
                (xMax + w + sLR, yBot + sLR),
                (xMax + w + sLR, yTop - sLR),
                (xMax + w, yTop),
                (xMax, yTop),
                (xMax, yTop + w),
                (xMax - sTB, yTop + w + sTB),
                (xMin + sTB, yTop + w + sTB),
                (xMin, yTop + w),
                (xMin, yTop),
                (xMin - w, yTop),
                (xMin - w - sLR, yTop - sLR)
            });
        }
        /// <summary>
        /// Simple flange layout. It first strips repeated closing vertices. An axis-aligned
        /// rectangle then gets a cross outline with all four tabs, while any other polygon gets one
        /// separate quad per edge in Flanges and an empty Outline. Fewer than three remaining
        /// vertices return a result with zero size and no geometry.
        /// </summary>
        public static FlangeUnfoldResult FlangeUnfold(IReadOnlyList<(double X, double Y)> basePolygonMm, double flangeWidthMm)
        {
            var r = new FlangeUnfoldResult { FlangeWidthMm = flangeWidthMm };
            var basePoly = basePolygonMm.ToList();
            while (basePoly.Count > 1 && basePoly[0] == basePoly[basePoly.Count - 1]) basePoly.RemoveAt(basePoly.Count - 1);
            int n = basePoly.Count;
            if (n < 3) return r;

            if (IsAxisAlignedRectangle(basePoly))
            {
                r.Outline = RectangleCrossOutline(basePoly, flangeWidthMm);
            }
            else
            {
                // The centre used here is the vertex average, not the area centroid.
                double cx = 0, cy = 0;
                foreach (var p in basePoly) { cx += p.X; cy += p.Y; }
                cx /= n; cy /= n;
                for (int i = 0; i < n; i++)
                {
                    var p = basePoly[i];
                    var q = basePoly[(i + 1) % n];
                    double mx = (p.X + q.X) / 2, my = (p.Y + q.Y) / 2;
                    // Each flange is pushed along the direction from the centre to the edge
                    // midpoint rather than along the edge normal, so on a non-symmetric polygon
                    // the quad is a parallelogram. For the triangle (0,0), (6,0), (0,6), the
                    // centre is (2,2), and the first edge's midpoint (3,0) gives the direction (1,
                    // −2)/√5.
                    double ox = mx - cx, oy = my - cy;
                    double len = Math.Sqrt(ox * ox + oy * oy);
                    // An edge whose midpoint sits on the centre has no direction and gets no
                    // flange.
                    if (len < 1e-9) continue;
                    ox /= len; oy /= len;
                    r.Flanges.Add(new List<(double, double)>
                    {
                        (p.X, p.Y),
                        (q.X, q.Y),
                        (q.X + ox * flangeWidthMm, q.Y + oy * flangeWidthMm),
                        (p.X + ox * flangeWidthMm, p.Y + oy * flangeWidthMm)
                    });
                }
            }

            // The bounding box is taken over whichever set was filled.
            var pts = r.Outline.Count > 0 ? r.Outline.ToList() : r.Flanges.SelectMany(f => f).ToList();
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
            double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            r.FlatWidthMm = maxX - minX;
            r.FlatHeightMm = maxY - minY;
            return r;
        }

        /// <summary>
        /// Side mask indexed in the order ClassifySide returns: 0 left, 1 right, 2 top, 3 bottom.
        /// PromoFourSides, Pillar and any unlisted mode all get all four sides.
        /// </summary>
        static bool[] ModeSides(BendMode mode)
        {
            switch (mode)
            {
                case BendMode.Left: return new[] { true, false, false, false };
                case BendMode.Right: return new[] { false, true, false, false };
                case BendMode.Top: return new[] { false, false, true, false };
                case BendMode.Bottom: return new[] { false, false, false, true };
                case BendMode.LeftRight: return new[] { true, true, false, false };
                case BendMode.TopBottom: return new[] { false, false, true, true };
                case BendMode.ThreeSides: return new[] { true, true, true, false };
                case BendMode.FourSides:
                case BendMode.PromoFourSides: return new[] { true, true, true, true };
                default: return new[] { true, true, true, true };
            }
        }

        /// <summary>
        /// Shoelace sum, halved. It is positive when the vertices run counter-clockwise with Y
        /// pointing up, and zero for empty or collinear input.
        /// </summary>
        static double PolygonSignedArea(IReadOnlyList<(double X, double Y)> poly)
        {
            int n = poly.Count;
            double area = 0;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                area += a.X * b.Y - b.X * a.Y;
            }
            return area / 2.0;
        }

        /// <summary>
        /// Same as the overload below, with one secondary width used for every side.
        /// </summary>
        public static FlangeUnfoldResult FlangeUnfoldByLines(IReadOnlyList<((double X, double Y) P1, (double X, double Y) P2, bool Selected)> segments, double flangeWidthMm, double secondaryWidthMm, BendMode mode, bool chamfer = false)
        {
            return FlangeUnfoldByLines(segments, flangeWidthMm, secondaryWidthMm, secondaryWidthMm, mode, chamfer);
        }

        /// <summary>
        /// Adds flanges beside chosen segments of a loop. Each selected segment whose outward side
        /// is enabled by the mode gets a quad of depth flangeWidthMm along its outward normal,
        /// optionally a secondary quad beyond it, and ticks at both ends of each bend line. Nothing
        /// goes into Outline; every polygon goes into Flanges.
        /// </summary>
        public static FlangeUnfoldResult FlangeUnfoldByLines(IReadOnlyList<((double X, double Y) P1, (double X, double Y) P2, bool Selected)> segments, double flangeWidthMm, double secondaryLeftRightMm, double secondaryTopBottomMm, BendMode mode, bool chamfer = false)
        {
            var r = new FlangeUnfoldResult { FlangeWidthMm = flangeWidthMm, KeepOriginal = true };
            var segList = segments.ToList();
            // The segments are read as a closed loop in order, so the area of their start points
            // gives the loop's direction.
            var ptsForArea = segList.Select(e => e.P1).ToList();
            if (PolygonSignedArea(ptsForArea) < 0)
                segList = segList.AsEnumerable().Reverse().Select(e => (e.P2, e.P1, e.Selected)).ToList();
            bool[] sides = ModeSides(mode);
            double w = flangeWidthMm;
            var allPts = new List<(double X, double Y)>();

            foreach (var seg in segList)
            {
                if (!seg.Selected) continue;
                var p1 = seg.P1;
                var p2 = seg.P2;
                double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                double nx = dy / len, ny = -dx / len;
                int side = ClassifySide(nx, ny);
                // Segments whose normal falls on a side the mode does not flange are skipped, even
                // when selected.
                if (!sides[side]) continue;
                double ux = dx / len, uy = dy / len;
                var fp = new List<(double, double)>
                {
                    (p1.X, p1.Y),
                    (p2.X, p2.Y),
                    (p2.X + nx * w, p2.Y + ny * w),
                    (p1.X + nx * w, p1.Y + ny * w)
                };
                r.Flanges.Add(fp);
                allPts.AddRange(fp);
                // Left and right segments take the left/right secondary; top and bottom segments
                // take the top/bottom one.
                double sec = side == 0 || side == 1 ? secondaryLeftRightMm : secondaryTopBottomMm;
                // PromoFourSides draws secondaries only on top and bottom segments, and a zero or
                // negative width draws none.
                bool drawSecondary = sec > 0 && (mode != BendMode.PromoFourSides || (side != 0 && side != 1));
                if (drawSecondary)
                {
                    List<(double, double)> sp;
                    // The chamfered secondary narrows by sec at each end, which gives 45° corners.
                    // With p1 = (0,0), p2 = (100,0), a bottom normal, w = 20 and sec = 5, it is
                    // (0,−20), (100,−20), (95,−25), (5,−25).
                    if (chamfer)
                    {
                        sp = new List<(double, double)>
                        {
                            (p1.X + nx * w, p1.Y + ny * w),
                            (p2.X + nx * w, p2.Y + ny * w),
                            (p2.X + nx * (w + sec) - ux * sec, p2.Y + ny * (w + sec) - uy * sec),
                            (p1.X + nx * (w + sec) + ux * sec, p1.Y + ny * (w + sec) + uy * sec)
                        };
                    }
                    else
                    {
                        sp = new List<(double, double)>
                        {
                            (p1.X + nx * w, p1.Y + ny * w),
                            (p2.X + nx * w, p2.Y + ny * w),
                            (p2.X + nx * (w + sec), p2.Y + ny * (w + sec)),
                            (p1.X + nx * (w + sec), p1.Y + ny * (w + sec))
                        };
                    }
                    r.Flanges.Add(sp);
                    allPts.AddRange(sp);
                }
                
                // Ticks are 10 long but never longer than half the segment, so the two ticks on
                // one bend line cannot pass each other.
                double m = Math.Min(10, len / 2);
                r.BendMarks.Add((p1, (p1.X + ux * m, p1.Y + uy * m)));
                r.BendMarks.Add((p2, (p2.X - ux * m, p2.Y - uy * m)));
                
                // The secondary's bend line is the flange's outer edge, at depth w, and it gets
                // its own pair of ticks.
                if (drawSecondary)
                {
                    (double X, double Y) p1b = (p1.X + nx * w, p1.Y + ny * w);
                    (double X, double Y) p2b = (p2.X + nx * w, p2.Y + ny * w);
                    r.BendMarks.Add((p1b, (p1b.X + ux * m, p1b.Y + uy * m)));
                    r.BendMarks.Add((p2b, (p2b.X - ux * m, p2b.Y - uy * m)));
                }
            }

            // With nothing flanged, the size stays zero.
            if (allPts.Count > 0)
            {
                double minX = allPts.Min(p => p.X), maxX = allPts.Max(p => p.X);
                double minY = allPts.Min(p => p.Y), maxY = allPts.Max(p => p.Y);
                r.FlatWidthMm = maxX - minX;
                r.FlatHeightMm = maxY - minY;
            }
            return r;
        }

        /// <summary>
        /// Same as the overload below, with one secondary used for both axes.
        /// </summary>
        public static FlangeUnfoldResult FlangeUnfold(IReadOnlyList<(double X, double Y)> basePolygonMm, double flangeWidthMm, double secondaryWidthMm, BendMode mode, bool chamfer = false)
        {
            return FlangeUnfold(basePolygonMm, flangeWidthMm, secondaryWidthMm, secondaryWidthMm, mode, chamfer);
        }

        /// <summary>
        /// Mode-aware flange layout. A rectangle gets its outline from FourSidesFlangeOutline for
        /// four-sided modes and from RectangleFlangeOutline for the rest, plus bend marks from
        /// ComputeBendMarks. Other polygons use the mode's side mask with IrregularFlangeOutline
        /// and IrregularBendMarks, which take neither secondary widths nor chamfer. Pillar instead
        /// builds a right-flanged outline and a shifted copy.
        /// </summary>
        public static FlangeUnfoldResult FlangeUnfold(IReadOnlyList<(double X, double Y)> basePolygonMm, double flangeWidthMm, double secondaryLeftRightMm, double secondaryTopBottomMm, BendMode mode, bool chamfer = false)
        {
            var r = new FlangeUnfoldResult { FlangeWidthMm = flangeWidthMm };
            var basePoly = basePolygonMm.ToList();
            while (basePoly.Count > 1 && basePoly[0] == basePoly[basePoly.Count - 1]) basePoly.RemoveAt(basePoly.Count - 1);
            if (basePoly.Count < 3) return r;

            if (IsAxisAlignedRectangle(basePoly))
            {
                // Left and right flanges take the left/right secondary, top and bottom flanges the
                // top/bottom one, in the outline as in the bend marks.
                double sLR = secondaryLeftRightMm;
                double sTB = secondaryTopBottomMm;
                if (mode == BendMode.FourSides || mode == BendMode.PromoFourSides)
                {
                    // FourSides and PromoFourSides produce the same rectangle outline here.
                    r.Outline = FourSidesFlangeOutline(basePoly, flangeWidthMm, sLR, sTB, chamfer);
                }
                else
                {
                    r.Outline = RectangleFlangeOutline(basePoly, flangeWidthMm, sLR, sTB, mode, chamfer);
                }
                r.BendMarks = ComputeBendMarks(basePoly, mode, flangeWidthMm, sLR, sTB);
            }
            else
            {
                bool[] sides;
                switch (mode)
                {
                    case BendMode.Left: sides = new[] { true, false, false, false }; break;
                    case BendMode.Right: sides = new[] { false, true, false, false }; break;
                    case BendMode.Top: sides = new[] { false, false, true, false }; break;
                    case BendMode.Bottom: sides = new[] { false, false, false, true }; break;
                    case BendMode.LeftRight: sides = new[] { true, true, false, false }; break;
                    case BendMode.TopBottom: sides = new[] { false, false, true, true }; break;
                    case BendMode.ThreeSides: sides = new[] { true, true, true, false }; break;
                    case BendMode.FourSides:
                    case BendMode.PromoFourSides: sides = new[] { true, true, true, true }; break;
                    // Pillar puts the right-flanged outline in Outline and a copy in Flanges. The
                    // copy is shifted right by the outline's own width plus w, which leaves a gap
                    // of w. If the flanged outline spans x 0 to 120 with w = 20, the shift is 140
                    // and the copy spans 140 to 260.
                    case BendMode.Pillar:
                        var pOut = IrregularFlangeOutline(basePoly, flangeWidthMm, new[] { false, true, false, false });
                        double minX = pOut.Min(p => p.X);
                        double maxX = pOut.Max(p => p.X);
                        double shift = maxX - minX + flangeWidthMm;
                        var pClone = pOut.Select(p => (p.X + shift, p.Y)).ToList();
                        r.Outline = pOut;
                        r.Flanges = new List<List<(double, double)>> { pClone };
                        
                        var pMarksBase = IrregularBendMarks(basePoly, flangeWidthMm, new[] { false, true, false, false });
                        // Marks are shifted by the same amount so that each copy keeps its own
                        // ticks.
                        var pMarksClone = pMarksBase.Select(m => ((m.P1.X + shift, m.P1.Y), (m.P2.X + shift, m.P2.Y))).ToList();
                        r.BendMarks = pMarksBase.Concat(pMarksClone).ToList();
                        // A null sides marks that Pillar has already filled Outline, Flanges and
                        // BendMarks.
                        sides = null;
                        break;
                    default: sides = new[] { true, true, true, true }; break;
                }
                if (sides != null)
                {
                    r.Outline = IrregularFlangeOutline(basePoly, flangeWidthMm, sides);
                    r.BendMarks = IrregularBendMarks(basePoly, flangeWidthMm, sides);
                }
            }

            // The bounding box covers both the outline and every extra polygon, so Pillar's copy
            // counts toward the width.
            var pts = r.Outline.Count > 0 ? r.Outline.ToList() : new List<(double X, double Y)>();
            pts.AddRange(r.Flanges.SelectMany(f => f));
            if (pts.Count == 0) return r;
            double minX2 = pts.Min(p => p.X);
            double maxX2 = pts.Max(p => p.X);
            double minY2 = pts.Min(p => p.Y);
            double maxY2 = pts.Max(p => p.Y);
            r.FlatWidthMm = maxX2 - minX2;
            r.FlatHeightMm = maxY2 - minY2;
            return r;
        }
        /// <summary>
        /// Outline for a rectangle flanged on the sides a mode selects. A zero or negative
        /// secondary gives plain flanges of depth w, and a positive one adds depth s. With chamfer,
        /// the two ends of each secondary are cut at 45° by s.
        /// </summary>
        static List<(double X, double Y)> RectangleFlangeOutline(IReadOnlyList<(double X, double Y)> rect, double w, double s, double sTB, BendMode mode, bool chamfer = false)
        {
            var pts = rect.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
            var p0 = pts[0];
            var p1 = pts[1];
            var p2 = pts[2];
            var p3 = pts[3];
            if (p1.X < p0.X) { var t = p1; p1 = p0; p0 = t; }
            if (p3.X < p2.X) { var t = p3; p3 = p2; p2 = t; }
            double xMin = p0.X;
            double yBot = p0.Y;
            double xMax = p1.X;
            double yTop = p2.Y;
            // s is the secondary of the flanged sides: the top/bottom one when only top or bottom
            // is flanged. ThreeSides takes sTB for its top flange.
            if (mode == BendMode.Top || mode == BendMode.Bottom || mode == BendMode.TopBottom) s = sTB;

            switch (mode)
            {
                case BendMode.LeftRight:
                    // Left and right tabs span the rectangle's full height, so the outline stays a
                    // rectangle. For example, 100 × 50 with w = 10 becomes x −10 to 110.
                    if (s <= 0) return new List<(double, double)> { (xMin - w, yBot), (xMax + w, yBot), (xMax + w, yTop), (xMin - w, yTop) };
                    // Chamfer keeps each flange at full height and cuts only the secondary's
                    // corners. On the left, the outline runs from (xMin − w, yBot) out to (xMin −
                    // w − s, yBot + s).
                    if (chamfer) return new List<(double X, double Y)>
                    {
                        (xMin - w - s, yBot + s),
                        (xMin - w, yBot),
                        (xMax + w, yBot),
                        (xMax + w + s, yBot + s),
                        (xMax + w + s, yTop - s),
                        (xMax + w, yTop),
                        (xMin - w, yTop),
                        (xMin - w - s, yTop - s)
                    };
                    return new List<(double, double)> { (xMin - w - s, yBot), (xMax + w + s, yBot), (xMax + w + s, yTop), (xMin - w - s, yTop) };
                case BendMode.TopBottom:
                    // Top and bottom tabs span the full width, so the outline runs from yBot − w
                    // to yTop + w.
                    if (s <= 0) return new List<(double, double)> { (xMin, yBot - w), (xMax, yBot - w), (xMax, yTop + w), (xMin, yTop + w) };
                    if (chamfer) return new List<(double X, double Y)>
                    {
                        (xMin, yBot - w),
                        (xMin + s, yBot - w - s),
                        (xMax - s, yBot - w - s),
                        (xMax, yBot - w),
                        (xMax, yTop + w),
                        (xMax - s, yTop + w + s),
                        (xMin + s, yTop + w + s),
                        (xMin, yTop + w)
                    };
                    return new List<(double, double)> { (xMin, yBot - w - s), (xMax, yBot - w - s), (xMax, yTop + w + s), (xMin, yTop + w + s) };
                case BendMode.Left:
                    // Only the left side grows; the other three edges stay on the rectangle.
                    if (s <= 0) return new List<(double, double)> { (xMin - w, yBot), (xMax, yBot), (xMax, yTop), (xMin - w, yTop) };
                    if (chamfer) return new List<(double X, double Y)>
                    {
                        (xMin - w - s, yBot + s),
                        (xMin - w, yBot),
                        (xMax, yBot),
                        (xMax, yTop),
                        (xMin - w, yTop),
                        (xMin - w - s, yTop - s)
                    };
                    return new List<(double, double)> { (xMin - w - s, yBot), (xMax, yBot), (xMax, yTop), (xMin - w - s, yTop) };
                case BendMode.Right:
                    if (s <= 0) return new List<(double, double)> { (xMin, yBot), (xMax + w, yBot), (xMax + w, yTop), (xMin, yTop) };
                    if (chamfer) return new List<(double X, double Y)>
                    {
                        (xMin, yBot),
                        (xMax + w, yBot),
                        (xMax + w + s, yBot + s),
                        (xMax + w + s, yTop - s),
                        (xMax + w, yTop),
                        (xMin, yTop)
                    };
                    return new List<(double, double)> { (xMin, yBot), (xMax + w + s, yBot), (xMax + w + s, yTop), (xMin, yTop) };
                case BendMode.Top:
                    if (s <= 0) return new List<(double, double)> { (xMin, yBot), (xMax, yBot), (xMax, yTop + w), (xMin, yTop + w) };
                    if (chamfer) return new List<(double X, double Y)>
                    {
                        (xMin, yBot),
                        (xMax, yBot),
                        (xMax, yTop + w),
                        (xMax - s, yTop + w + s),
                        (xMin + s, yTop + w + s),
                        (xMin, yTop + w)
                    };
                    return new List<(double, double)> { (xMin, yBot), (xMax, yBot), (xMax, yTop + w + s), (xMin, yTop + w + s) };
                case BendMode.Bottom:
                    if (s <= 0) return new List<(double, double)> { (xMin, yBot - w), (xMax, yBot - w), (xMax, yTop), (xMin, yTop) };
                    if (chamfer) return new List<(double X, double Y)>
                    {
                        (xMin, yBot - w),
                        (xMin + s, yBot - w - s),
                        (xMax - s, yBot - w - s),
                        (xMax, yBot - w),
                        (xMax, yTop),
                        (xMin, yTop)
                    };
                    return new List<(double, double)> { (xMin, yBot - w - s), (xMax, yBot - w - s), (xMax, yTop), (xMin, yTop) };
                // Two lengths of width plus w laid side by side along X from xMin, with no
                // separate flange polygons. Width 100 and w = 20 give x 0 to 240, and
                // ComputeBendMarks puts its bend lines at 100, 120 and 220.
                case BendMode.Pillar:
                    double len = xMax - xMin + w;
                    return new List<(double, double)> { (xMin, yBot), (xMin + 2 * len, yBot), (xMin + 2 * len, yTop), (xMin, yTop) };
                // Left and right tabs run the full height and use s. The top tab is notched at the
                // corners and uses sTB, and there is no bottom flange.
                case BendMode.ThreeSides:
                    if (s <= 0 && sTB <= 0) return new List<(double, double)>
                    {
                        (xMin - w, yBot),
                        (xMax + w, yBot),
                        (xMax + w, yTop),
                        (xMax, yTop),
                        (xMax, yTop + w),
                        (xMin, yTop + w),
                        (xMin, yTop),
                        (xMin - w, yTop)
                    };
                    // DedupePolygon removes the doubled points left when one of the two
                    // secondaries is zero.
                    if (chamfer) return DedupePolygon(new List<(double X, double Y)>
                    {
                        (xMin - w - s, yBot + s),
                        (xMin - w, yBot),
                        (xMax + w, yBot),
                        (xMax + w + s, yBot + s),
                        (xMax + w + s, yTop - s),
                        (xMax + w, yTop),
                        (xMax, yTop),
                        (xMax, yTop + w),
                        (xMax - sTB, yTop + w + sTB),
                        (xMin + sTB, yTop + w + sTB),
                        (xMin, yTop + w),
                        (xMin, yTop),
                        (xMin - w, yTop),
                        (xMin - w - s, yTop - s)
                    });
                    return new List<(double, double)>
                    {
                        (xMin - w - s, yBot),
                        (xMax + w + s, yBot),
                        (xMax + w + s, yTop),
                        (xMax, yTop),
                        (xMax, yTop + w + sTB),
                        (xMin, yTop + w + sTB),
                        (xMin, yTop),
                        (xMin - w - s, yTop)
                    };
                // Every mode not listed above lands here and gets all four flanges, with s as the
                // secondary on every side.
                default:
                    if (s <= 0) return RectangleCrossOutline(rect, w);
                    // Same twenty points as FourSidesFlangeOutline's chamfer path with sLR = sTB =
                    // s.
                    if (chamfer) return new List<(double X, double Y)>
                    {
                        (xMin - w - s, yBot + s),
                        (xMin - w, yBot),
                        (xMin, yBot),
                        (xMin, yBot - w),
                        (xMin + s, yBot - w - s),
                        (xMax - s, yBot - w - s),
                        (xMax, yBot - w),
                        (xMax, yBot),
                        (xMax + w, yBot),
                        (xMax + w + s, yBot + s),
                        (xMax + w + s, yTop - s),
                        (xMax + w, yTop),
                        (xMax, yTop),
                        (xMax, yTop + w),
                        (xMax - s, yTop + w + s),
                        (xMin + s, yTop + w + s),
                        (xMin, yTop + w),
                        (xMin, yTop),
                        (xMin - w, yTop),
                        (xMin - w - s, yTop - s)
                    };
                    return RectangleCrossOutlineSplit(rect, w + s, w + s, w + s, w + s);
            }
        }

        /// <summary>
        /// Short ticks along every bend line of a rectangle, each starting at one end of the line
        /// and pointing inward along it. Left and right flanges get vertical lines at xMin and
        /// xMax, bottom and top flanges get horizontal lines at yBot and yTop. A second line w
        /// further out is added where that axis has a secondary. A zero or negative mark length
        /// falls back to 10.
        /// </summary>
        static List<((double X, double Y) P1, (double X, double Y) P2)> ComputeBendMarks(
            IReadOnlyList<(double X, double Y)> rect,
            BendMode mode,
            double flangeWidthMm,
            double secondaryLeftRightMm,
            double secondaryTopBottomMm,
            double markLenMm = 10)
        {
            var out_ = new List<((double, double), (double, double))>();
            if (markLenMm <= 0) markLenMm = 10;

            var pts = rect.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
            var p0 = pts[0];
            var p1 = pts[1];
            var p2 = pts[2];
            var p3 = pts[3];
            if (p1.X < p0.X) { var t = p1; p1 = p0; p0 = t; }
            if (p3.X < p2.X) { var t = p3; p3 = p2; p2 = t; }

            double xMin = p0.X;
            double yBot = p0.Y;
            double xMax = p1.X;
            double yTop = p2.Y;

            double w = flangeWidthMm;
            double sLR = secondaryLeftRightMm;
            double sTB = secondaryTopBottomMm;

            bool hasSLR = sLR > 0;
            bool hasSTB = sTB > 0;

            // Pillar's bend lines are vertical at xMax, xMax + w and xMin + 2·width + w, matching
            // RectangleFlangeOutline's Pillar strip; secondaries are ignored.
            if (mode == BendMode.Pillar)
            {
                double l = xMax - xMin;
                double x1 = xMax;
                double x2 = xMax + w;
                double x3 = xMin + 2 * l + w;
                out_.Add(((x1, yTop), (x1, yTop - markLenMm)));
                out_.Add(((x2, yTop), (x2, yTop - markLenMm)));
                out_.Add(((x3, yTop), (x3, yTop - markLenMm)));
                out_.Add(((x1, yBot), (x1, yBot + markLenMm)));
                out_.Add(((x2, yBot), (x2, yBot + markLenMm)));
                out_.Add(((x3, yBot), (x3, yBot + markLenMm)));
                return out_;
            }

            bool hasL = (mode == BendMode.Left || mode == BendMode.LeftRight || mode == BendMode.ThreeSides || mode == BendMode.FourSides || mode == BendMode.PromoFourSides);
            bool hasR = (mode == BendMode.Right || mode == BendMode.LeftRight || mode == BendMode.ThreeSides || mode == BendMode.FourSides || mode == BendMode.PromoFourSides);
            bool hasT = (mode == BendMode.Top || mode == BendMode.TopBottom || mode == BendMode.ThreeSides || mode == BendMode.FourSides || mode == BendMode.PromoFourSides);
            // Bottom is not marked for ThreeSides, which has no bottom flange.
            bool hasB = (mode == BendMode.Bottom || mode == BendMode.TopBottom || mode == BendMode.FourSides || mode == BendMode.PromoFourSides);

            if (hasL)
            {
                out_.Add(((xMin, yBot), (xMin, yBot + markLenMm)));
                out_.Add(((xMin, yTop), (xMin, yTop - markLenMm)));
            }
            if (hasR)
            {
                out_.Add(((xMax, yBot), (xMax, yBot + markLenMm)));
                out_.Add(((xMax, yTop), (xMax, yTop - markLenMm)));
            }
            if (hasT)
            {
                out_.Add(((xMin, yTop), (xMin + markLenMm, yTop)));
                out_.Add(((xMax, yTop), (xMax - markLenMm, yTop)));
            }
            if (hasB)
            {
                out_.Add(((xMin, yBot), (xMin + markLenMm, yBot)));
                out_.Add(((xMax, yBot), (xMax - markLenMm, yBot)));
            }

            // Secondary bend lines lie at the flange's outer edge, w beyond the rectangle, and are
            // marked only on sides that have a flange.
            if (hasSLR && hasL)
            {
                out_.Add(((xMin - w, yBot), (xMin - w, yBot + markLenMm)));
                out_.Add(((xMin - w, yTop), (xMin - w, yTop - markLenMm)));
            }
            if (hasSLR && hasR)
            {
                out_.Add(((xMax + w, yBot), (xMax + w, yBot + markLenMm)));
                out_.Add(((xMax + w, yTop), (xMax + w, yTop - markLenMm)));
            }
            if (hasSTB && hasT)
            {
                out_.Add(((xMin, yTop + w), (xMin + markLenMm, yTop + w)));
                out_.Add(((xMax, yTop + w), (xMax - markLenMm, yTop + w)));
            }
            if (hasSTB && hasB)
            {
                out_.Add(((xMin, yBot - w), (xMin + markLenMm, yBot - w)));
                out_.Add(((xMax, yBot - w), (xMax - markLenMm, yBot - w)));
            }

            return out_;
        }

        /// <summary>
        /// Walks a counter-clockwise copy edge by edge. A flanged edge emits its start vertex and
        /// the two offset corners of a depth-w band along its outward normal; an unflanged edge
        /// emits only its start. The next edge's start vertex closes each band, so corners between
        /// two flanges stay notched. For the square 0..100 with only the bottom flanged and w = 10,
        /// the first edge adds (0,0), (0,−10), (100,−10) and the next edge adds (100,0).
        /// </summary>
        static List<(double X, double Y)> IrregularFlangeOutline(IReadOnlyList<(double X, double Y)> basePoly, double w, bool[] sides)
        {
            var poly = EnsureCCW(basePoly);
            int n = poly.Count;
            // Fewer than three points are returned unchanged, with no flanges.
            if (n < 3) return new List<(double, double)>(poly);
            var o = new List<(double, double)>();
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length edge keeps its vertex but has no normal to flange along.
                if (len < 1e-9) { o.Add(a); continue; }
                double nx = dy / len, ny = -dx / len;
                int side = ClassifySide(nx, ny);
                if (sides[side])
                {
                    o.Add((a.X, a.Y));
                    o.Add((a.X + nx * w, a.Y + ny * w));
                    o.Add((b.X + nx * w, b.Y + ny * w));
                }
                else
                {
                    o.Add((a.X, a.Y));
                }
            }
            return o;
        }

        /// <summary>
        /// Uses the same orientation, skip rule and side test as IrregularFlangeOutline, so ticks
        /// appear on exactly the edges that got flanges. Each such edge gets two ticks, one from
        /// each end toward the middle, of length markLenMm capped at half the edge.
        /// </summary>
        static List<((double X, double Y) P1, (double X, double Y) P2)> IrregularBendMarks(IReadOnlyList<(double X, double Y)> basePoly, double w, bool[] sides, double markLenMm = 10)
        {
            var poly = EnsureCCW(basePoly);
            int n = poly.Count;
            var out_ = new List<((double, double), (double, double))>();
            if (n < 3) return out_;
            if (markLenMm <= 0) markLenMm = 10;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                double tx = dx / len, ty = dy / len;
                double nx = dy / len, ny = -dx / len;
                int side = ClassifySide(nx, ny);
                if (sides[side])
                {
                    double m = Math.Min(markLenMm, len / 2.0);
                    out_.Add(((a.X, a.Y), (a.X + tx * m, a.Y + ty * m)));
                    out_.Add(((b.X, b.Y), (b.X - tx * m, b.Y - ty * m)));
                }
            }
            return out_;
        }

        /// <summary>
        /// Twice the shoelace area decides the direction. A negative sum returns a reversed copy
        /// and anything else returns an unreversed copy, so the caller never shares the input list.
        /// A zero-area polygon keeps its order.
        /// </summary>
        static List<(double X, double Y)> EnsureCCW(IReadOnlyList<(double X, double Y)> poly)
        {
            int n = poly.Count;
            double area = 0;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                area += a.X * b.Y - b.X * a.Y;
            }
            if (area < 0)
            {
                var rev = new List<(double, double)>(poly);
                rev.Reverse();
                return rev;
            }
            return new List<(double, double)>(poly);
        }

        /// <summary>
        /// Picks the side whose outward direction best matches the unit normal. It scores −nx
        /// (left), nx (right), ny (top) and −ny (bottom), keeps the highest, and returns 0 to 3 in
        /// ModeSides order. Ties go to the lower index because the comparison is strict, so a 45°
        /// normal (0.707, 0.707) counts as right, not top.
        /// </summary>
        static int ClassifySide(double nx, double ny)
        {
            double[] d = { -nx, nx, ny, -ny };
            int best = 0;
            double bestD = d[0];
            for (int i = 1; i < 4; i++)
            {
                if (d[i] > bestD) { bestD = d[i]; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Display label for each mode. PromoFourSides and any other unlisted value get the default
        /// label.
        /// </summary>
        public static string ModeName(BendMode mode)
        {
            switch (mode)
            {
                case BendMode.LeftRight: return "左右折";
                case BendMode.TopBottom: return "上下折";
                case BendMode.FourSides: return "四面折";
                case BendMode.ThreeSides: return "三面折";
                case BendMode.Left: return "左折";
                case BendMode.Right: return "右折";
                case BendMode.Top: return "上折";
                case BendMode.Bottom: return "下折";
                case BendMode.Pillar: return "柱子";
                default: return "未知";
            }
        }
    }
}
