using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using Localization;
using SheetMetal.Addon;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    public class OutlineFlangeTests
    {
        [Fact]
        public void ClosedAndOpenOutlinesBecomeTaggedStripsOfTheirEdgeLengths()
        {
            // A 100x50 rectangle and an open L (150,0)→(150,30)→(240,30); edge width 40, 20 mm tags.
            var doc = new TestDocument();
            var rect = doc.Rectangle(0, 0, 100, 50);
            doc.Polyline(false, true, (150, 0), (150, 30), (240, 30));
            var host = doc.Host;
            string layer = host.EnsureLayer(StringTable.TextResource216());

            // As RunOutlineFlange: collect, order by first point, strips from (left + 40 + 30, top + 100).
            var source = OutlineExtractor.CollectOutlines(host, doc.Selected);
            Assert.Equal((50.0, 0.0), (source.TopMm, source.LeftMm));
            Assert.Equal(cdrShapeType.cdrCurveShape, rect.Type);
            var items = source.Items.OrderBy(i => i.ThumbnailPoints[0].X).ThenBy(i => i.ThumbnailPoints[0].Y).ToList();
            Assert.Equal(new[] { true, false }, items.Select(i => i.IsClosed));

            // Closed: clockwise from the top-left corner, one stick per edge, 70..370 at y=150.
            var segments = EdgeContour.SimplifyEdges(EdgeContour.BuildEdges(host.GetShapeEdgeDataMm(items[0].Shape, items[0].SubPathIndex)), 30, out int removed);
            Assert.Equal(0, removed);
            Assert.Equal(new[] { 100.0, 50, 100, 50 }, segments.Select(s => Math.Round(s.LengthMm, 6)));
            Assert.Equal((0.0, 50.0), segments[0].Start);
            var body = Strip(host, layer, segments.Select(s => s.LengthMm), 70, 150, 40);
            var tag = TagBuilder.CreateThumbnailPack(host, layer, body, items[0].ThumbnailPoints, segments[0].Start, true, 20, 0, 170);

            // The tag (1 mm neck + 20 mm plate) hangs off the strip's left end at mid-height, welded on.
            Assert.Equal((49.1, 370.0, 150.0, 190.0), Box(tag.MainBody));
            // The thumbnail keeps the 2:1 outline, sits on the plate, and its red dot marks the
            // strip's start, the outline's top-left corner.
            var outline = Nodes(tag.ThumbnailPack, 1);
            var (l, r, b, t) = Box(outline);
            Assert.Equal(2, (r - l) / (t - b), 6);
            Assert.True(l > 49.1 && r < 69.1 && b > 160 && t < 180);
            Assert.Equal(Round((l, t)), Round(Centre(Nodes(tag.ThumbnailPack, 2))));

            // Open: one stick per drawn edge from its first point; the thumbnail stays open with
            // the dot on its first point.
            var edges = host.GetShapeEdgeDataMm(items[1].Shape, items[1].SubPathIndex);
            Assert.Equal(new[] { 30.0, 90 }, edges.Select(e => Math.Round(e.LenMm, 6)));
            Assert.Equal(items[1].ThumbnailPoints[0], edges[0].Start);
            var openBody = Strip(host, layer, edges.Select(e => e.LenMm), 70, 240, 40);
            var openTag = TagBuilder.CreateThumbnailPack(host, layer, openBody, items[1].ThumbnailPoints, edges[0].Start, false, 20, 70, 260);
            Assert.Equal((49.1, 190.0, 240.0, 280.0), Box(openTag.MainBody));
            Assert.False(openTag.ThumbnailPack.Curve.SubPaths[1].Closed);
            var openOutline = Nodes(openTag.ThumbnailPack, 1);
            Assert.Equal(3, openOutline.Count);
            Assert.Equal(Round(openOutline[0]), Round(Centre(Nodes(openTag.ThumbnailPack, 2))));
        }

        [Fact]
        public void CollectOutlinesWalksGroupsAndSubpathsAndSkipsUnusableOnes()
        {
            // A group holding a rectangle and a curve whose first subpath is a zero-length line
            // and whose second is a closed triangle.
            var doc = new TestDocument();
            var rect = doc.Rectangle(0, 0, 100, 50, select: false);
            var curve = doc.Host.CreateCurve();
            curve.CreateSubPath(200, 0).AppendLineSegment(200, 0, false);
            var triangle = curve.CreateSubPath(200, 0);
            triangle.AppendLineSegment(240, 0, false);
            triangle.AppendLineSegment(220, 80, false);
            triangle.Closed = true;
            var range = doc.App.CreateShapeRange();
            range.Add(rect);
            range.Add(doc.Layer.CreateCurve(curve));

            var source = OutlineExtractor.CollectOutlines(doc.Host, new[] { range.Group() });
            Assert.Equal(new[] { 1, 2 }, source.Items.Select(i => i.SubPathIndex));
            Assert.All(source.Items, i => Assert.True(i.IsClosed));
            Assert.Equal(4, source.Items[1].ThumbnailPoints.Count);
            Assert.Equal((80.0, 0.0), (source.TopMm, source.LeftMm));

            // A lone zero-length line gives nothing, so the job stops.
            var stray = doc.Polyline(false, false, (0, 0), (0, 0));
            var none = OutlineExtractor.CollectOutlines(doc.Host, new[] { stray });
            Assert.Empty(none.Items);
            Assert.Equal(0, SelectionReports.CreateResult(1, none.Items.Count).EligibleCount);
        }

        [Fact]
        public void BuildEdgesGivesTheSameClockwiseOrderHoweverTheOutlineWasDrawn()
        {
            // An L drawn counter-clockwise from (0,0), and clockwise from (60,20).
            var doc = new TestDocument();
            var ccw = doc.Polyline(true, false, (0, 0), (60, 0), (60, 20), (20, 20), (20, 50), (0, 50));
            var cw = doc.Polyline(true, false, (60, 20), (60, 0), (0, 0), (0, 50), (20, 50), (20, 20));
            var expected = new[] { (0.0, 50.0), (20.0, 50.0), (20.0, 20.0), (60.0, 20.0), (60.0, 0.0), (0.0, 0.0) };
            foreach (var shape in new[] { ccw, cw })
            {
                var edges = EdgeContour.BuildEdges(doc.Host.GetShapeEdgeDataMm(shape, 1));
                Assert.Equal(expected, edges.Select(e => e.Start));
                Assert.Equal(new[] { 20.0, 30, 40, 20, 60, 50 }, edges.Select(e => e.LengthMm));
            }
        }

        [Fact]
        public void SimplifyEdgesMergesShallowJointsIntoTheEdgeBeforeThem()
        {
            // A 100x40 box whose top rises to a 5 mm ridge at x=50: the ridge turns only ~11.4°.
            var doc = new TestDocument();
            var roof = doc.Polyline(true, false, (0, 0), (100, 0), (100, 40), (50, 45), (0, 40));
            var segments = EdgeContour.SimplifyEdges(EdgeContour.BuildEdges(doc.Host.GetShapeEdgeDataMm(roof, 1)), 30, out int removed);
            Assert.Equal(1, removed);
            double slope = Math.Sqrt(50 * 50 + 5 * 5);
            Assert.Equal(new[] { 2 * slope, 40, 100, 40 }.Select(v => Math.Round(v, 6)), segments.Select(s => Math.Round(s.LengthMm, 6)));
            Assert.Equal(((0.0, 40.0), (100.0, 40.0)), (segments[0].Start, segments[0].End));

            // A circle has no corner at all: its four arcs become one strip round the circumference.
            var circle = doc.Layer.CreateEllipse2(0, 0, 20, 20, 0, 0, false);
            circle.ConvertToCurves();
            var round = EdgeContour.SimplifyEdges(EdgeContour.BuildEdges(doc.Host.GetShapeEdgeDataMm(circle, 1)), 30, out int arcs);
            Assert.Equal(4, arcs);
            // (The flattened arcs run a few hundredths short of the true 2π·20.)
            Assert.InRange(Assert.Single(round).LengthMm, 2 * Math.PI * 20 - 0.1, 2 * Math.PI * 20);
        }

        [Fact]
        public void ThumbnailFitsTheOutlineIntoItsSquareAndNeedsEnoughPoints()
        {
            // Without tags: the 90x30 L fits a 40 mm square at (150, 240), scale 4/9, centred
            // vertically (13.33 mm up); the marker (Ø4) lands on the start point.
            var doc = new TestDocument();
            var points = new[] { (150.0, 0.0), (150.0, 30.0), (240.0, 30.0) };
            var thumb = ThumbnailBuilder.CreateThumbnail(doc.Host, "flange", points, 150, 240, 40, points[0], out var marker, false, 4);
            double s = 40.0 / 90, up = (40 - 30 * s) / 2;
            var expected = points.Select(p => Round((150 + (p.Item1 - 150) * s, 240 + up + p.Item2 * s)));
            Assert.Equal(expected, Nodes(thumb, 1).Select(Round));
            Assert.Equal(Round((150.0, 240 + up)), Round((marker.CenterX, marker.CenterY)));
            Assert.Equal(4, marker.SizeWidth, 6);

            // A closed outline needs 3 points and an open one 2: otherwise nothing is drawn.
            int before = doc.AllShapes.Count;
            Assert.Null(ThumbnailBuilder.CreateThumbnail(doc.Host, "flange", points.Take(2).ToList(), 0, 0, 40, points[0], out var noMarker, true, 4));
            Assert.Null(noMarker);
            Assert.Null(ThumbnailBuilder.CreateThumbnail(doc.Host, "flange", points.Take(1).ToList(), 0, 0, 40, points[0], out noMarker, false, 4));
            Assert.Null(noMarker);
            Assert.Equal(before, doc.AllShapes.Count);
        }

        /// <summary>One stick per length laid end to end from (x, y), welded, as the add-in does.</summary>
        private static Shape Strip(VGCorelHost host, string layer, IEnumerable<double> lengths, double x, double y, double width)
        {
            var sticks = new List<Shape>();
            foreach (double length in lengths)
            {
                sticks.Add(host.CreatePolyline(layer, new[] { (x, y), (x + length, y), (x + length, y + width), (x, y + width) }, true));
                x += length;
            }
            return host.WeldShapes(sticks.ToArray());
        }

        private static List<(double X, double Y)> Nodes(Shape shape, int subPath) =>
            shape.Curve.SubPaths[subPath].Nodes.Select(n => (n.PositionX, n.PositionY)).ToList();

        private static (double X, double Y) Centre(List<(double X, double Y)> nodes) => (nodes.Average(n => n.X), nodes.Average(n => n.Y));

        private static (double, double, double, double) Box(List<(double X, double Y)> nodes) =>
            (nodes.Min(n => n.X), nodes.Max(n => n.X), nodes.Min(n => n.Y), nodes.Max(n => n.Y));

        private static (double, double, double, double) Box(Shape shape) =>
            (Math.Round(shape.CenterX - shape.SizeWidth / 2, 6), Math.Round(shape.CenterX + shape.SizeWidth / 2, 6),
             Math.Round(shape.CenterY - shape.SizeHeight / 2, 6), Math.Round(shape.CenterY + shape.SizeHeight / 2, 6));

        private static (double, double) Round((double X, double Y) p) => (Math.Round(p.X, 6), Math.Round(p.Y, 6));
    }
}
