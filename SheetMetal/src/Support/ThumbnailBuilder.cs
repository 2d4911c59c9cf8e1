/*
 * Draws a scaled copy of a point list inside a square box of maxSizeMm on the given layer, with
 * the shape centred in the box, and places a red dot at the mapped start point. The start marker
 * is returned through an out parameter and the polyline as the result. Both are null when there
 * are too few points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Support
{
    internal static class ThumbnailBuilder
    {
        public static Corel.Interop.VGCore.Shape CreateThumbnail(SheetMetal.Addon.VGCorelHost host, string layerName, IReadOnlyList<(double X, double Y)> points, double boxLeft, double rowBaseY, double maxSizeMm, (double X, double Y) startPoint, out Corel.Interop.VGCore.Shape startMarker, bool closed = true, double markerSizeMm = 20d)
        {
            startMarker = null;
            // Uses the same minimum point counts as the outline extractor, three when closed and
            // two when open.
            if (points == null || points.Count < (closed ? 3 : 2))
            {
                return null;
            }

            double minX = points.Min(point => point.X);
            double maxX = points.Max(point => point.X);
            double minY = points.Min(point => point.Y);
            double maxY = points.Max(point => point.Y);
            // The tiny floor keeps flat shapes, such as a perfectly vertical line, from dividing
            // by zero.
            double width = Math.Max(0.000001, maxX - minX);
            double height = Math.Max(0.000001, maxY - minY);
            // One scale for both axes keeps the proportions. A 40 by 10 mm shape with maxSizeMm 20
            // gets a scale of 0.5, is drawn 20 by 5, and is moved up by (20 - 5) / 2 = 7.5 to
            // centre it.
            double scale = Math.Min(maxSizeMm / width, maxSizeMm / height);
            List<(double X, double Y)> sheetPoints = points.Select(point =>
                (
                    boxLeft + ((maxSizeMm - width * scale) / 2d) + ((point.X - minX) * scale),
                    rowBaseY + ((maxSizeMm - height * scale) / 2d) + ((point.Y - minY) * scale)
                )).ToList();
            Corel.Interop.VGCore.Shape outline = host.CreatePolyline(layerName, sheetPoints, closed, Localization.StringTable.TextResource145());
            if (outline != null)
            {
                host.SetOutline(outline, Localization.StringTable.TextResource145(), 1, (0, 0, 0));
            }

            // The marker uses the same mapping as the polyline, so it lands where the start point
            // falls in the thumbnail.
            double markerX = boxLeft + ((maxSizeMm - width * scale) / 2d) + ((startPoint.X - minX) * scale);
            double markerY = rowBaseY + ((maxSizeMm - height * scale) / 2d) + ((startPoint.Y - minY) * scale);
            // The marker size is floored at 0.1 mm, so a zero or negative size still produces a
            // visible dot.
            startMarker = host.CreateFilledEllipseNoOutline(layerName, markerX, markerY, Math.Max(0.1, markerSizeMm), (255, 0, 0));
            return outline;
        }
    }
}
