using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    public class MountHoleTests
    {
        [Fact]
        public void SelectedRectangleGetsHolesAtTheEdgeOffsetGroupedWithIt()
        {
            // As RunMountHoles: count first, then process (offset 10, 2 holes a side, Ø5).
            var doc = new TestDocument();
            var part = doc.Rectangle(0, 0, 100, 50);
            var summary = MountHoleProcessor.CountTargetShapes(doc.App);
            Assert.Equal(1, summary.EligibleCount);

            var result = MountHoleProcessor.ProcessMountHoles(doc.App, 10, 2, 2, 5);
            Assert.Equal("", result.Error);
            Assert.Equal((1, 1, 8, 0), (result.SourceShapes, result.ProcessedShapes, result.HoleCount, result.SkippedShapes));

            // The part (now a curve) and one curve of 8 circles end up in one group on the layer.
            var group = Assert.Single(doc.AllShapes);
            Assert.Equal(cdrShapeType.cdrGroupShape, group.Type);
            Assert.Contains(part, group.Shapes);
            Assert.Equal(cdrShapeType.cdrCurveShape, part.Type);
            var holes = Circles(group.Shapes.Single(s => s != part));
            Assert.Equal(8, holes.Count);
            Assert.All(holes, h => Assert.Equal(2.5, h.R, 6));

            // Every centre is 10 mm from its nearest edge. Top/bottom holes sit in two equal slots
            // between the corners inset 10 mm toward the centroid (50, 25); left/right likewise.
            double k = 10 / Math.Sqrt(50 * 50 + 25 * 25), ix = 50 * k, iy = 25 * k;
            var xs = new[] { ix + (100 - 2 * ix) * 0.25, ix + (100 - 2 * ix) * 0.75 };
            var ys = new[] { iy + (50 - 2 * iy) * 0.25, iy + (50 - 2 * iy) * 0.75 };
            var expected = xs.SelectMany(x => new[] { (x, 40.0), (x, 10.0) })
                .Concat(ys.SelectMany(y => new[] { (10.0, y), (90.0, y) }))
                .OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToList();
            var actual = holes.Select(h => (h.X, h.Y)).OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            for (int i = 0; i < expected.Count; i++)
            {
                Assert.Equal(expected[i].Item1, actual[i].X, 6);
                Assert.Equal(expected[i].Item2, actual[i].Y, 6);
            }
        }

        [Fact]
        public void WithoutASelectionThePageIsUsedAndAnEmptyPageIsAnError()
        {
            var doc = new TestDocument();
            Assert.Equal(0, MountHoleProcessor.CountTargetShapes(doc.App).EligibleCount);
            var empty = MountHoleProcessor.ProcessMountHoles(doc.App, 10, 2, 2, 5);
            Assert.Equal("TextResource379", empty.Error);
            Assert.Empty(doc.AllShapes);

            // Nothing selected but two parts on the page: both get their holes.
            doc.Rectangle(0, 0, 100, 50, select: false);
            doc.Rectangle(200, 0, 100, 50, select: false);
            Assert.Equal(2, MountHoleProcessor.CountTargetShapes(doc.App).EligibleCount);
            var result = MountHoleProcessor.ProcessMountHoles(doc.App, 10, 2, 2, 5);
            Assert.Equal((2, 16), (result.ProcessedShapes, result.HoleCount));
            Assert.All(doc.AllShapes, s => Assert.Equal(cdrShapeType.cdrGroupShape, s.Type));
        }

        [Fact]
        public void OpenLinesAndAZeroOffsetAreSkippedWithoutHoles()
        {
            // A two-point line has no outline of 3 points: skipped, left as it is.
            var doc = new TestDocument();
            doc.Rectangle(0, 0, 100, 50);
            var line = doc.Polyline(false, true, (0, 100), (100, 100));
            var result = MountHoleProcessor.ProcessMountHoles(doc.App, 10, 2, 2, 5);
            Assert.Equal((2, 1, 8, 1), (result.SourceShapes, result.ProcessedShapes, result.HoleCount, result.SkippedShapes));
            Assert.Contains(line, doc.AllShapes);

            // Offset 0 cannot inset the outline: no centres, no hole curve, no group.
            var zero = new TestDocument();
            var part = zero.Rectangle(0, 0, 100, 50);
            var none = MountHoleProcessor.ProcessMountHoles(zero.App, 0, 2, 2, 5);
            Assert.Equal((0, 0, 1), (none.ProcessedShapes, none.HoleCount, none.SkippedShapes));
            Assert.Equal(new[] { part }, zero.AllShapes);
        }

        [Fact]
        public void AGroupGetsItsHolesFromItsBoundingBox()
        {
            // Two 40x50 parts 20 mm apart, grouped: the box is 0..100 x 0..50, inset exactly 10 mm.
            var doc = new TestDocument();
            var range = doc.App.CreateShapeRange();
            range.Add(doc.Rectangle(0, 0, 40, 50, select: false));
            range.Add(doc.Rectangle(60, 0, 40, 50, select: false));
            var parts = range.Group();
            parts.AddToSelection();

            var result = MountHoleProcessor.ProcessMountHoles(doc.App, 10, 2, 1, 4);
            Assert.Equal((1, 6), (result.ProcessedShapes, result.HoleCount));

            var outer = Assert.Single(doc.AllShapes);
            Assert.Contains(parts, outer.Shapes);
            var holes = Circles(outer.Shapes.Single(s => s != parts)).Select(h => (Math.Round(h.X, 6), Math.Round(h.Y, 6)));
            // Slots at 1/4 and 3/4 of 10..90 on the top and bottom rows, one hole mid-height a side.
            var expected = new[] { (30.0, 40.0), (30.0, 10.0), (70.0, 40.0), (70.0, 10.0), (10.0, 25.0), (90.0, 25.0) };
            Assert.Equal(expected.OrderBy(p => p), holes.OrderBy(p => p));
        }

        /// <summary>Centre and radius of each circle subpath of a hole curve.</summary>
        private static List<(double X, double Y, double R)> Circles(Shape holes) =>
            holes.Curve.SubPaths.Select(sp =>
            {
                var nodes = sp.Nodes.ToList();
                double cx = nodes.Average(n => n.PositionX), cy = nodes.Average(n => n.PositionY);
                return (cx, cy, Math.Sqrt(Math.Pow(nodes[0].PositionX - cx, 2) + Math.Pow(nodes[0].PositionY - cy, 2)));
            }).ToList();
    }
}
