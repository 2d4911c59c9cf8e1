/*
 * Places a tag on a closed outline in millimetres and maps tag-local coordinates into the drawing.
 * ComputeTagPlacement drops a repeated closing point, then picks an anchor on the outline and the
 * direction of the edge there. It chooses the perpendicular that points into the shape, and
 * CreateTagAttachment normalizes that direction and nudges the anchor along it. The resulting
 * TagAttachment rotates and scales local points through ToWorld.
 */
using System;
using System.Collections.Generic;

namespace Support
{
    static class TagLayout
    {
        /// <summary>
        /// TagHeightMm is the reference size for Scale, so a 20 mm tag maps local units one to one;
        /// TagWidthMm is the default tag size.
        /// </summary>
        internal const double TagWidthMm = 20.0, TagHeightMm = 20.0, NeckLengthMm = 1.0, NeckWidthMm = 3.0;

        /// <summary>
        /// Distance the anchor moves along the attachment direction.
        /// </summary>
        internal const double WeldOverlapMm = 0.1;

        /// <summary>
        /// Defaults to the +X direction and the TagWidthMm size.
        /// </summary>
        internal static TagAttachment CreateTagAttachment(double attachXMm, double attachYMm) =>
            CreateTagAttachment(attachXMm, attachYMm, 1.0, 0.0);

        internal static TagAttachment CreateTagAttachment(
            double attachXMm,
            double attachYMm,
            double directionX,
            double directionY,
            double tagSizeMm = TagWidthMm)
        {
            // A direction shorter than 1e-9 falls back to +X; otherwise it is normalized. For
            // attach (10, 20) with direction (0, 5), the unit direction is (0, 1) and the anchor
            // becomes (10, 20.1).
            double length = Math.Sqrt(directionX * directionX + directionY * directionY);
            if (length < 1e-9)
            {
                directionX = 1.0;
                directionY = 0.0;
            }
            else
            {
                directionX /= length;
                directionY /= length;
            }

            return new TagAttachment(
                attachXMm + directionX * WeldOverlapMm,
                attachYMm + directionY * WeldOverlapMm,
                directionX,
                directionY,
                tagSizeMm);
        }

        /// <summary>
        /// Finds the leftmost point where the outline crosses the horizontal line
        /// through the source-shape center (or the leftmost vertex if none), then
        /// moves inward by <see cref="WeldOverlapMm"/> mm.
        /// </summary>
        internal static TagAttachment? ComputeTagPlacement(
            IReadOnlyList<(double X, double Y)> sourcePoints,
            double centerX,
            double centerY,
            double tagSizeMm)
        {
            // Returns null for a null list, or for fewer than three points after a closing point
            // equal to the first is dropped. The copy lets that point be removed without changing
            // the caller's list, so a closed triangle given as four points still qualifies.
            if (sourcePoints == null)
            {
                return null;
            }

            var points = new List<(double X, double Y)>(sourcePoints);
            if (points.Count < 3)
            {
                return null;
            }

            if (IsSamePoint(points[0], points[points.Count - 1]))
            {
                points.RemoveAt(points.Count - 1);
            }
            if (points.Count < 3)
            {
                return null;
            }

            var start = FindCrossing(points, centerY);
            if (start is null)
            {
                int leftmost = 0;
                for (int i = 1; i < points.Count; i++)
                {
                    if (points[i].X < points[leftmost].X)
                    {
                        leftmost = i;
                    }
                }

                start = (points[leftmost], leftmost);
            }

            var anchor = start.Value.Point;
            // The edge index is the crossing edge or, in the fallback, the edge starting at the
            // leftmost vertex.
            var tangent = GetEdgeDirection(points, start.Value.Edge);
            var inwardDirection = ChooseInwardDirection(
                points,
                anchor,
                tangent,
                (centerX, centerY));

            return CreateTagAttachment(
                anchor.X,
                anchor.Y,
                inwardDirection.X,
                inwardDirection.Y,
                tagSizeMm);
        }

        /// <summary>
        /// Checks every edge, including the closing one; horizontal edges are skipped, which also
        /// keeps dy nonzero. Y bounds are inclusive, so a vertex at the line's height counts, and
        /// the smallest X wins. For the square (0,0),(10,0),(10,10),(0,10) at y 5, edges 1 and 3
        /// cross at X 10 and 0, so (0, 5) on edge 3 is returned.
        /// </summary>
        private static ((double X, double Y) Point, int Edge)? FindCrossing(
            IReadOnlyList<(double X, double Y)> points,
            double y)
        {
            ((double X, double Y) Point, int Edge)? best = null;
            for (int i = 0; i < points.Count; i++)
            {
                int next = (i + 1) % points.Count;
                var a = points[i];
                var b = points[next];
                double dy = b.Y - a.Y;
                if (Math.Abs(dy) < 1e-9)
                {
                    continue;
                }

                double minY = Math.Min(a.Y, b.Y);
                double maxY = Math.Max(a.Y, b.Y);
                if (y < minY || y > maxY)
                {
                    continue;
                }

                double ratio = (y - a.Y) / dy;
                if (ratio < -1e-9 || ratio > 1.0 + 1e-9)
                {
                    continue;
                }

                double x = a.X + (b.X - a.X) * ratio;
                var candidate = (x, y);
                if (best == null || candidate.x < best.Value.Point.X)
                {
                    best = (candidate, i);
                }
            }

            return best;
        }

        /// <summary>
        /// Unit direction from the edge's start to its end, with +X for a degenerate edge.
        /// </summary>
        private static (double X, double Y) GetEdgeDirection(
            IReadOnlyList<(double X, double Y)> points,
            int edgeIndex)
        {
            var a = points[edgeIndex];
            var b = points[(edgeIndex + 1) % points.Count];
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            return length < 1e-9 ? (1.0, 0.0) : (dx / length, dy / length);
        }

        /// <summary>
        /// normal is the tangent turned 90° counterclockwise and opposite is the tangent turned
        /// clockwise; each is probed 1 mm from the anchor with the even-odd test. If neither probe
        /// lands inside, the side facing fallbackCenter is used, with ties going to normal. In the
        /// square example, edge 3 has tangent (0,-1), so normal (1,0) probes (1,5), which is
        /// inside.
        /// </summary>
        private static (double X, double Y) ChooseInwardDirection(
            IReadOnlyList<(double X, double Y)> points,
            (double X, double Y) anchor,
            (double X, double Y) tangent,
            (double X, double Y) fallbackCenter)
        {
            var normal = (X: -tangent.Y, Y: tangent.X);
            var opposite = (X: tangent.Y, Y: -tangent.X);
            if (IsInsidePolygon((anchor.X + normal.X, anchor.Y + normal.Y), points))
            {
                return normal;
            }
            if (IsInsidePolygon((anchor.X + opposite.X, anchor.Y + opposite.Y), points))
            {
                return opposite;
            }

            bool normalPointsInward =
                ((fallbackCenter.X - anchor.X) * normal.X +
                 (fallbackCenter.Y - anchor.Y) * normal.Y) >= 0;
            return normalPointsInward ? normal : opposite;
        }

        /// <summary>
        /// Even-odd ray cast toward +X. The strict greater-than comparison counts a vertex on the
        /// ray for only one of its two edges, and crosses guarantees a.Y differs from b.Y before
        /// dividing.
        /// </summary>
        private static bool IsInsidePolygon(
            (double X, double Y) point,
            IReadOnlyList<(double X, double Y)> polygon)
        {
            bool inside = false;
            int i = 0;
            int j = polygon.Count - 1;
            while (i < polygon.Count)
            {
                var a = polygon[i];
                var b = polygon[j];
                bool crosses =
                    (a.Y > point.Y) != (b.Y > point.Y);
                if (crosses)
                {
                    double x = (b.X - a.X) * (point.Y - a.Y) /
                        (b.Y - a.Y) + a.X;
                    if (point.X < x)
                    {
                        inside = !inside;
                    }
                }
                j = i++;
            }
            return inside;
        }

        /// <summary>
        /// Both coordinates must agree within 1e-6.
        /// </summary>
        private static bool IsSamePoint((double X, double Y) a, (double X, double Y) b)
        {
            return Math.Abs(a.X - b.X) <= 1e-6 &&
                   Math.Abs(a.Y - b.Y) <= 1e-6;
        }

        internal readonly struct TagAttachment
        {
            public TagAttachment(double attachXMm, double attachYMm, double directionX, double directionY, double tagSizeMm)
            {
                AttachXMm = attachXMm;
                AttachYMm = attachYMm;
                DirectionX = directionX;
                DirectionY = directionY;
                TagSizeMm = tagSizeMm;
            }

            public double AttachXMm { get; }
            public double AttachYMm { get; }
            public double DirectionX { get; }
            public double DirectionY { get; }
            public double TagSizeMm { get; }
            public double Scale => TagSizeMm / TagLayout.TagHeightMm;

            /// <summary>
            /// Maps tag-local coordinates to Corel mm coordinates; X/Y are mm.
            /// </summary>
            public (double X, double Y) ToWorld(double localX, double localY)
            {
                // Local X runs along the direction and local Y along it turned 90°
                // counterclockwise, both multiplied by Scale. With direction (1,0) and a 40 mm
                // tag, Scale is 2 and local (5,3) lands at the anchor plus (10,6).
                double tangentX = -DirectionY;
                double tangentY = DirectionX;
                return (
                    AttachXMm + (DirectionX * localX + tangentX * localY) * Scale,
                    AttachYMm + (DirectionY * localX + tangentY * localY) * Scale
                );
            }
        }
    }
}
