/*
 * Walks a set of drawing shapes and gathers every usable subpath as a polyline in millimetres,
 * together with its bounds. Groups are searched recursively, and any other shape that is not
 * already a curve is converted in place. Each kept subpath goes into an OutlineCollection, which
 * also tracks the highest top and the smallest left over everything added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Support
{
    internal static class OutlineExtractor
    {
        public static OutlineCollection CollectOutlines(SheetMetal.Addon.VGCorelHost host, IEnumerable<Corel.Interop.VGCore.Shape> shapes)
        {
            OutlineCollection collection = new OutlineCollection();
            foreach (Corel.Interop.VGCore.Shape shape in shapes)
            {
                CollectShapeOutlines(host, shape, collection);
            }
            return collection;
        }

        /// <summary>
        /// A failure while walking a group's children is swallowed, so the children that were
        /// already collected are kept.
        /// </summary>
        private static void CollectShapeOutlines(SheetMetal.Addon.VGCorelHost host, Corel.Interop.VGCore.Shape shape, OutlineCollection collection)
        {
            if (shape == null)
            {
                return;
            }

            if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
            {
                try
                {
                    // The Shapes collection is indexed from 1.
                    for (int childIndex = 1; childIndex <= shape.Shapes.Count; childIndex++)
                    {
                        CollectShapeOutlines(host, shape.Shapes[childIndex], collection);
                    }
                }
                catch
                {
                }

                return;
            }

            try
            {
                // ConvertToCurves changes the shape in the document itself, not a copy. If it
                // fails, the curve check below decides whether the shape is skipped.
                if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrCurveShape)
                {
                    shape.ConvertToCurves();
                }
            }
            catch
            {
            }

            if (shape.Curve == null || shape.Curve.SubPaths == null)
            {
                return;
            }

            for (int subPathIndex = 1; subPathIndex <= shape.Curve.SubPaths.Count; subPathIndex++)
            {
                List<(double X, double Y)> points = host.GetShapePolylineMm(shape, subPathIndex).ToList();
                List<((double X, double Y) Start, (double X, double Y) End, double LeftXMm, double RightXMm, double MidYMm)> edges = host.GetShapeEdgeDataMm(shape, subPathIndex);

                bool isClosed;
                try
                {
                    // A subpath whose closed flag cannot be read is skipped.
                    isClosed = shape.Curve.SubPaths[subPathIndex].Closed;
                }
                catch
                {
                    continue;
                }

                // A closed path needs at least three points and an open path at least two, and
                // both also need at least one edge. For example, a closed triangle with 3 points
                // passes, but a 2-point closed path is dropped.
                if (!(isClosed ? points.Count < 3 || edges.Count < 1 : points.Count < 2 || edges.Count < 1))
                {
                    // The bounds come from the polyline points, so a path with 3 points at Y of 4,
                    // 9 and 6 gets BottomMm 4 and TopMm 9.
                    collection.AddOutline(new SubPathInfo
                    {
                        Shape = shape,
                        SubPathIndex = subPathIndex,
                        BottomMm = points.Min(point => point.Y),
                        LeftMm = points.Min(point => point.X),
                        TopMm = points.Max(point => point.Y),
                        ThumbnailPoints = points,
                        IsClosed = isClosed
                    });
                }
            }
        }

        internal sealed class SubPathInfo
        {
            public Corel.Interop.VGCore.Shape Shape { get; set; }
            public int SubPathIndex { get; set; }
            public double BottomMm { get; set; }
            public double LeftMm { get; set; }
            public double TopMm { get; set; }
            public IReadOnlyList<(double X, double Y)> ThumbnailPoints { get; set; } = Array.Empty<(double, double)>();
            public bool IsClosed { get; set; }
        }

        internal sealed class OutlineCollection
        {
            public List<SubPathInfo> Items { get; } = new List<SubPathInfo>();
            /// <summary>
            /// These sentinel values make the first added outline set both bounds, and an empty
            /// collection keeps them unchanged.
            /// </summary>
            public double TopMm { get; private set; } = double.MinValue;
            public double LeftMm { get; private set; } = double.MaxValue;

            internal void AddOutline(SubPathInfo outline)
            {
                Items.Add(outline);
                TopMm = Math.Max(TopMm, outline.TopMm);
                LeftMm = Math.Min(LeftMm, outline.LeftMm);
            }
        }
    }
}
