/*
 * Applies outline operations to Corel shapes through VGCorelHost and the Corel object model,
 * reporting counts instead of throwing. DashShapeConverter turns each shape's subpaths into dash
 * curves and deletes the shape once dashes exist. DashPlanner splits one straight span into dash
 * segments by arithmetic alone. MountHoleProcessor collects the selection or, failing that, the
 * active page and converts shapes to curves inside one undo scope. It then computes hole centres
 * per shape and groups a holes curve with each shape. TagPlacementService hands a shape's
 * millimetre outline and centre to TagLayout.
 */
using Localization;
using Corel.Interop.VGCore;
using SheetMetal.Addon;

namespace Support
{
    static class DashShapeConverter
    {
        /// <summary>
        /// An exception on one shape counts it as skipped and moves on; converted counts shapes
        /// whose dashes were created. Non-curve shapes are converted in place first, so even a
        /// shape that ends up skipped may already be curves.
        /// </summary>
        public static DashResult ConvertShapesToDashes(VGCorelHost host, string layerName, System.Collections.Generic.IEnumerable<Shape> shapes, double dashLength, double gapLength, double marginLength)
        {
            int converted = 0;
            int skipped = 0;
            foreach (Shape shape in shapes)
            {
                try
                {
                    if (shape.Type != cdrShapeType.cdrCurveShape)
                    {
                        shape.ConvertToCurves();
                    }
                    if (shape.Curve == null || shape.Curve.SubPaths == null)
                    {
                        skipped++;
                        continue;
                    }

                    // Corel subpath indices are 1-based. Each subpath is dashed on its own, so no
                    // dash runs across the jump between two separate subpaths.
                    bool dashed = false;
                    for (int index = 1; index <= shape.Curve.SubPaths.Count; index++)
                    {
                        var subPath = System.Linq.Enumerable.ToList(host.GetShapePolylineMm(shape, index));
                        if (host.CreateDashAlongPath(layerName, subPath, dashLength, gapLength, marginLength, (0, 0, 255), 1.0) != null)
                        {
                            dashed = true;
                        }
                    }

                    // The source is only deleted once dashes exist, so a shape with no dashed
                    // subpath leaves the original outline in place.
                    if (!dashed)
                    {
                        skipped++;
                        continue;
                    }
                    try
                    {
                        // A failing delete is ignored and the shape still counts as converted,
                        // since its dashes already exist.
                        shape.Delete();
                    }
                    catch
                    {
                    }
                    converted++;
                }
                catch
                {
                    skipped++;
                }
            }
            return new DashResult(converted, skipped);
        }

        /// <summary>
        /// Converted plus Skipped equals the number of shapes enumerated, because each path through
        /// the loop raises exactly one of them.
        /// </summary>
        internal readonly struct DashResult
        {
            public DashResult(int converted, int skipped)
            {
                Converted = converted;
                Skipped = skipped;
            }

            public int Converted { get; }
            public int Skipped { get; }
        }
    }

    static class DashPlanner
    {
        /// <summary>
        /// Returns no dashes for a non-positive dash, a negative gap or margin, or a span shorter
        /// than one dash plus both margins. That last check also keeps len above zero for the unit
        /// vector below.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<DashSegment> BuildDashSegments((double X, double Y) from, (double X, double Y) to, double dashLength, double gapLength, double margin)
        {
            System.Collections.Generic.List<DashSegment> dashes = new System.Collections.Generic.List<DashSegment>();
            if (dashLength <= 0.0 || gapLength < 0.0 || margin < 0.0)
            {
                return dashes;
            }

            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double len = System.Math.Sqrt(dx * dx + dy * dy);
            if (len < dashLength + margin * 2.0)
            {
                return dashes;
            }

            double ux = dx / len;
            double uy = dy / len;
            double limit = len - margin;
            double step = dashLength + gapLength;
            // Dashes start at margin and repeat every dash plus gap. Once what is left up to limit
            // fits in one step, the last dash stretches or shrinks to end exactly at limit. For
            // len 100, margin 5, dash 10 and gap 5: limit 95, step 15, dashes 5–15, 20–30, 35–45,
            // 50–60, 65–75 and 80–95.
            for (double start = margin; start < limit - 1e-6; start += step)
            {
                double remaining = limit - start;
                double dash = remaining <= step ? remaining : dashLength;
                dashes.Add(new DashSegment(
                    (from.X + ux * start, from.Y + uy * start),
                    (from.X + ux * (start + dash), from.Y + uy * (start + dash))));
                if (remaining <= step)
                {
                    break;
                }
            }
            return dashes;
        }

        public readonly struct DashSegment
        {
            public DashSegment((double X, double Y) start, (double X, double Y) end)
            {
                Start = start;
                End = end;
            }

            public (double X, double Y) Start { get; }
            public (double X, double Y) End { get; }
        }
    }

    static class MountHoleProcessor
    {
        /// <summary>
        /// CollectShapes already drops guidelines, so the count differs from shapes.Count only
        /// where reading a shape's Type throws; such shapes are left out.
        /// </summary>
        public static SelectionReports.SelectionResult CountTargetShapes(Application application)
        {
            System.Collections.Generic.List<Shape> shapes = CollectShapes(application);
            int count = System.Linq.Enumerable.Count(shapes, s => {
                try
                {
                    return s.Type != cdrShapeType.cdrGuidelineShape;
                }
                catch
                {
                    return false;
                }
            });
            return SelectionReports.CreateCornerResult(shapes.Count, count);
        }

        /// <summary>
        /// Returns an Error result without opening an undo scope when nothing is collected.
        /// Otherwise all edits run inside one undo scope, which the using block closes on every
        /// return.
        /// </summary>
        public static MountHoleResult ProcessMountHoles(Application application, double edgeOffsetMm, int topBottomHoles, int leftRightHoles, double holeDiameterMm)
        {
            VGCorelHost host = new VGCorelHost(application);
            System.Collections.Generic.List<Shape> original = CollectShapes(application);
            if (original.Count < 1)
            {
                return new MountHoleResult { Error = StringTable.TextResource379() };
            }

            using (host.BeginUndoScope(StringTable.TextResource380()))
            {
                ConvertShapesToCurves(application, original);
                // Shapes are collected again after conversion. The new list, not the original one,
                // is what gets processed and reported as SourceShapes.
                System.Collections.Generic.List<Shape> targets = CollectShapes(application);
                if (targets.Count < 1)
                {
                    return new MountHoleResult { SourceShapes = original.Count, Error = StringTable.TextResource381() };
                }

                int created = 0, processed = 0, skipped = 0;
                foreach (Shape target in targets)
                {
                    try
                    {
                        System.Collections.Generic.List<(double X, double Y)> centers;
                        // Groups use their bounding box in millimetres, passed as min X, max X,
                        // min Y and max Y. Other shapes use their outline polyline, which needs at
                        // least three points.
                        if (target.Type == cdrShapeType.cdrGroupShape)
                        {
                            double cx = host.DocUnitToMm(target.CenterX), cy = host.DocUnitToMm(target.CenterY);
                            double width = host.DocUnitToMm(target.SizeWidth), height = host.DocUnitToMm(target.SizeHeight);
                            centers = host.GetMountHoleCentersFromBBoxMm(cx - width / 2, cx + width / 2, cy - height / 2, cy + height / 2, edgeOffsetMm, topBottomHoles, leftRightHoles);
                        }
                        else
                        {
                            var outline = System.Linq.Enumerable.ToList(host.GetShapePolylineMm(target));
                            if (outline.Count < 3)
                            {
                                skipped++;
                                continue;
                            }
                            centers = host.GetMountHoleCentersMm(outline, edgeOffsetMm, topBottomHoles, leftRightHoles);
                        }

                        if (centers.Count == 0)
                        {
                            skipped++;
                            continue;
                        }

                        // A shape with no layer name gets the string-table fallback layer.
                        string layer = target.Layer?.Name;
                        if (string.IsNullOrEmpty(layer))
                        {
                            layer = StringTable.TextResource382();
                        }
                        Shape holes = host.CreateHolesCurve(layer, centers, holeDiameterMm);
                        if (holes == null)
                        {
                            skipped++;
                            continue;
                        }
                        // Each holes curve is grouped with its source shape, and HoleCount adds
                        // one per centre.
                        host.GroupShapesBySelection(new[] { target, holes });
                        created += centers.Count;
                        processed++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }
                // The view is refreshed once, after the whole loop.
                host.Refresh();
                return new MountHoleResult { SourceShapes = targets.Count, ProcessedShapes = processed, HoleCount = created, SkippedShapes = skipped };
            }
        }

        /// <summary>
        /// A non-empty selection takes precedence and yields its non-guideline shapes. Only with no
        /// selected shapes does it fall back to every non-guideline shape on the active page, and
        /// with no page it returns an empty list. Corel collections are indexed from 1.
        /// </summary>
        private static System.Collections.Generic.List<Shape> CollectShapes(Application application)
        {
            System.Collections.Generic.List<Shape> shapes = new System.Collections.Generic.List<Shape>();
            Shape selection = application.ActiveSelection;
            if (selection?.Shapes != null && selection.Shapes.Count >= 1)
            {
                for (int i = 1; i <= selection.Shapes.Count; i++)
                {
                    Shape shape = selection.Shapes[i];
                    if (shape.Type != cdrShapeType.cdrGuidelineShape)
                    {
                        shapes.Add(shape);
                    }
                }
                return shapes;
            }

            Page page = application.ActivePage;
            if (page?.Shapes == null)
            {
                return shapes;
            }

            for (int i = 1; i <= page.Shapes.Count; i++)
            {
                Shape shape = page.Shapes[i];
                if (shape.Type != cdrShapeType.cdrGuidelineShape)
                {
                    shapes.Add(shape);
                }
            }
            return shapes;
        }

        /// <summary>
        /// Gathers every shape that is neither a curve nor a group into one ShapeRange and converts
        /// them in a single call. A shape whose Type cannot be read is left out, and any other
        /// failure is swallowed so processing continues.
        /// </summary>
        private static void ConvertShapesToCurves(Application application, System.Collections.Generic.IEnumerable<Shape> shapes)
        {
            try
            {
                ShapeRange range = application.CreateShapeRange();
                foreach (Shape shape in shapes)
                {
                    try
                    {
                        if (shape.Type != cdrShapeType.cdrCurveShape && shape.Type != cdrShapeType.cdrGroupShape)
                        {
                            range.Add(shape);
                        }
                    }
                    catch
                    {
                    }
                }
                if (range.Count > 0)
                {
                    range.ConvertToCurves();
                }
            }
            catch
            {
            }
        }

        internal sealed class MountHoleResult
        {
            public int SourceShapes { get; set; }
            public int ProcessedShapes { get; set; }
            public int HoleCount { get; set; }
            public int SkippedShapes { get; set; }
            /// <summary>
            /// Error stays empty unless one of the early returns in ProcessMountHoles sets it.
            /// </summary>
            public string Error { get; set; } = string.Empty;
        }
    }

    static class TagPlacementService
    {
        internal static TagLayout.TagAttachment? ComputeTagPlacement(VGCorelHost host, Shape shape, double tagSizeMm)
        {
            // Returns null for a missing host or shape. The centre is converted from document
            // units so it matches the millimetre outline.
            if (host == null || shape == null)
            {
                return null;
            }
            var points = System.Linq.Enumerable.ToList(host.GetShapePolylineMm(shape));
            return TagLayout.ComputeTagPlacement(points, host.DocUnitToMm(shape.CenterX), host.DocUnitToMm(shape.CenterY), tagSizeMm);
        }
    }
}
