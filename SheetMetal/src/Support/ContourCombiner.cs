using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using SheetMetal.Addon;

namespace Support
{
    /// <summary>
    /// Splits a shape's closed sub-paths into pieces: each outer contour is combined with the
    /// contours directly inside it (its holes), and a contour inside a hole starts a new piece.
    /// </summary>
    internal static class ContourCombiner
    {
        /// <summary>
        /// Splits every selected shape. A shape without a closed contour is skipped and left as it
        /// is.
        /// </summary>
        public static (int Sources, int Pieces, int Skipped) CombineSelection(Application app)
        {
            var selection = app.ActiveSelection;
            var shapes = new List<Shape>();
            if (selection?.Shapes != null)
                for (int i = 1; i <= selection.Shapes.Count; i++)
                    shapes.Add(selection.Shapes[i]);
            if (shapes.Count == 0)
                return (0, 0, 0);

            var host = new VGCorelHost(app);
            int pieces = 0, skipped = 0;
            using (host.BeginUndoScope("拆分笔画"))
            {
                host.TryClearSelection();
                foreach (var shape in shapes)
                {
                    try
                    {
                        if (shape.Type != cdrShapeType.cdrCurveShape)
                            shape.ConvertToCurves();
                        int count = CombineShape(host, shape);
                        if (count == 0) skipped++;
                        else pieces += count;
                    }
                    catch
                    {
                        skipped++;
                    }
                }
            }
            host.Refresh();
            return (shapes.Count, pieces, skipped);
        }

        /// <summary>
        /// Returns the number of pieces made; 0 when the shape has no closed contour, in which case
        /// it is not touched. Open sub-paths end up as shapes of their own.
        /// </summary>
        public static int CombineShape(VGCorelHost host, Shape shape)
        {
            var subPaths = shape?.Curve?.SubPaths;
            if (subPaths == null)
                return 0;
            bool anyClosed = false;
            for (int i = 1; i <= subPaths.Count; i++)
                anyClosed |= subPaths[i].Closed;
            if (!anyClosed)
                return 0;

            var range = shape.BreakApartEx();
            var parts = new List<Shape>();
            for (int i = 1; i <= range.Count; i++)
                parts.Add(range[i]);

            var outlines = parts.Select(part => host.GetShapePolylineMm(part).ToList()).ToList();
            var closed = parts.Select((part, i) => outlines[i].Count >= 3 && part.Curve.SubPaths.Count > 0 && part.Curve.SubPaths[1].Closed).ToList();
            var areas = outlines.Select(outline => Math.Abs(ShapeNumbering.SignedArea(outline))).ToList();

            // A contour's depth is the number of larger closed contours around it: even depths are
            // outer contours, odd depths are holes.
            bool Encloses(int outer, int inner) =>
                outer != inner && closed[outer] && areas[outer] > areas[inner] && VGCorelHost.PointInPolygonCross(outlines[inner][0], outlines[outer]);
            var depth = Enumerable.Range(0, parts.Count)
                .Select(i => Enumerable.Range(0, parts.Count).Count(j => Encloses(j, i)))
                .ToList();

            int pieces = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                if (!closed[i] || depth[i] % 2 != 0)
                    continue;
                var members = new List<Shape> { parts[i] };
                for (int k = 0; k < parts.Count; k++)
                    if (closed[k] && depth[k] == depth[i] + 1 && Encloses(i, k))
                        members.Add(parts[k]);
                host.CombineShapes(members.ToArray());
                pieces++;
            }
            return pieces;
        }
    }
}
