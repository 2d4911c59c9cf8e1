/*
 * Builds a tag for a shape: a symbol placed beside the main shape and then joined to it, plus a
 * small thumbnail of a point outline with its start point marked by a red dot, drawn inside the
 * tag's local frame. The layout is computed first, so the symbol and thumbnail share one
 * TagAttachment, and the two results are returned together in a TagResult. Wherever shapes are
 * combined, welding is tried first and grouping is the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using SheetMetal.Addon;

namespace Support
{
    internal static class TagBuilder
    {
        public static TagResult CreateThumbnailPack(VGCorelHost host, string layerName, Shape mainShape, IReadOnlyList<(double X, double Y)> thumbnailPoints, (double X, double Y) startPoint, bool closed, double tagSizeMm, double fallbackXMm, double fallbackYMm)
        {
            // When placement finds no layout, a layout at the given fallback coordinates is used
            // instead.
            var layout = TagPlacementService.ComputeTagPlacement(host, mainShape, tagSizeMm)
                             ?? TagLayout.CreateTagAttachment(fallbackXMm, fallbackYMm, 1d, 0d, tagSizeMm);
            var tag = SymbolBuilder.BuildSymbol(host, layerName, layout, 3d);
            var thumbnailPack = CreateShapeThumbnailPack(host, layerName, thumbnailPoints, layout, startPoint, closed, tagSizeMm);
            var mainBody = mainShape;

            // If either the main shape or the symbol is missing, the main shape is returned
            // unchanged, which may be null.
            if (mainShape != null && tag != null)
                mainBody = host.WeldShapes(new[] { mainShape, tag }) ?? host.GroupShapes(new[] { mainShape, tag });

            return new TagResult(mainBody, thumbnailPack);
        }

        private static Shape CreateShapeThumbnailPack(VGCorelHost host, string layerName, IReadOnlyList<(double X, double Y)> points, TagLayout.TagAttachment layout, (double X, double Y) startPoint, bool closed, double tagSizeMm)
        {
            // An open outline needs at least 2 points and a closed one 3; with fewer, no thumbnail
            // is made.
            if (points == null || points.Count < (closed ? 3 : 2))
                return null;

            double sourceMinX = points.Min(point => point.X);
            double sourceMaxX = points.Max(point => point.X);
            double sourceMinY = points.Min(point => point.Y);
            double sourceMaxY = points.Max(point => point.Y);
            // The 1e-6 floors stop a flat outline, such as all points on one line, from causing a
            // division by zero below.
            double sourceWidth = Math.Max(1e-6, sourceMaxX - sourceMinX);
            double sourceHeight = Math.Max(1e-6, sourceMaxY - sourceMinY);
            double layoutScale = Math.Max(1e-6, layout.Scale);
            double pointDiameter = Math.Max(0.02, tagSizeMm * 0.05);
            double pointGap = 0.8;
            // Inset in local units is the dot radius divided by the layout scale plus a 0.8 gap.
            // For tagSizeMm 10 the diameter is 0.5, so at scale 1 the inset is 0.25 + 0.8 = 1.05.
            double pointInset = pointDiameter / 2D / layoutScale + pointGap;
            // The thumbnail box spans x -17.4 to -4.8 and y -5.4 to 5.4, shrunk by the inset on
            // each side; an inset of 1.05 leaves a box 10.5 wide and 8.7 high.
            var startX = -17.4 + pointInset;
            var endX = -4.8 - pointInset;
            var startY = -5.4 + pointInset;
            var endY = 5.4 - pointInset;
            double availableWidth = Math.Max(1e-6, endX - startX);
            double availableHeight = Math.Max(1e-6, endY - startY);
            // One uniform scale keeps the aspect ratio, using the tighter axis times a 0.92
            // margin; a 100 by 50 outline in a 10.5 by 8.7 box gets min(0.105, 0.174) * 0.92 =
            // 0.0966.
            double localScale = Math.Min(availableWidth / sourceWidth, availableHeight / sourceHeight) * 0.92;
            // Offsets centre the scaled outline inside the box on both axes.
            double offsetX = startX + (availableWidth - sourceWidth * localScale) / 2D;
            double offsetY = startY + (availableHeight - sourceHeight * localScale) / 2D;

            (double X, double Y) toThumbnailPoint((double X, double Y) point)
            {
                var localX = offsetX + (point.X - sourceMinX) * localScale;
                var localY = offsetY + (point.Y - sourceMinY) * localScale;
                // Local coordinates go through the layout, so the thumbnail follows the tag's
                // position and scale.
                return layout.ToWorld(localX, localY);
            }

            var shape = host.CreatePolyline(layerName, points.Select(toThumbnailPoint).ToList(), closed, Localization.StringTable.TextResource145());
            if (shape != null)
                host.SetOutline(shape, Localization.StringTable.TextResource145(), 1d, (0, 0, 0));

            // The start point uses the same mapping, so it lands in the right spot relative to the
            // outline.
            var thumbnailStart = toThumbnailPoint(startPoint);
            var pointShape = host.CreateFilledEllipseNoOutline(layerName, thumbnailStart.X, thumbnailStart.Y, pointDiameter, (255, 0, 0));
            // If only one part was created, it is returned alone; the result is null only when
            // both failed.
            if (shape == null)
                return pointShape;

            if (pointShape == null)
                return shape;

            return host.WeldShapes(new[] { shape, pointShape }) ?? host.GroupShapes(new[] { shape, pointShape });
        }

        /// <summary>
        /// Either shape may be null, so callers must check each one.
        /// </summary>
        internal readonly struct TagResult
        {
            public TagResult(Shape mainBody, Shape thumbnailPack)
            {
                MainBody = mainBody;
                ThumbnailPack = thumbnailPack;
            }

            public Shape MainBody { get; }

            public Shape ThumbnailPack { get; }
        }
    }
}
