using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using SheetMetal.Core.Bending;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Flange unfold by bend mode and the promo bar, as ProcessSelection(mode) runs them.
    /// </summary>
    public class BendTests
    {
        [Fact]
        public void FourSidesUnfoldOfARectangleIsDrawnWithMarksAndCornerHoles()
        {
            var doc = new TestDocument();
            Shape source = doc.Rectangle(0, 0, 100, 50);
            source.ConvertToCurves();
            source.Curve.AutoReduceNodes(10.0, false);
            var edges = doc.Host.GetShapeSegmentsMm(source);
            var points = doc.Host.GetShapePolylineMm(source).ToList();
            Assert.All(edges, edge => Assert.True(edge.IsLine));

            // The polyline repeats its first point, so the job takes the FlangeUnfold branch
            // without secondaries.
            var computed = BendCalculator.FlangeUnfold(points, 20, 0, 0, BendMode.FourSides, false);

            // The unfold takes the source's pen; the bend marks are drawn in red, 1 mm wide.
            string layer = doc.Host.EnsureLayer("bend");
            doc.Host.SetOutline(source, "Solid", 0.5, (0, 128, 0));
            Shape main = doc.Host.CreatePolyline(layer, computed.Outline, true);
            doc.Host.CopyOutline(main, source);
            Assert.Equal((0.5, 0, 128, 0), Pen(main));
            var parts = new List<Shape> { main };
            parts.AddRange(computed.BendMarks.Select(mark => doc.Host.AddMarkLine(layer, mark.P1, mark.P2, (255, 0, 0), 1.0)));
            Assert.All(parts.Skip(1), mark => Assert.Equal((1.0, 255, 0, 0), Pen(mark)));
            main.OrderToBack();
            doc.Host.TryClearSelection();
            Shape group = doc.Host.GroupShapesBySelection(parts.ToArray());
            Assert.Equal(parts.Count, group.Shapes.Count);
            Assert.Same(main, group.Shapes[1]);

            var corners = new[] { (0.0, 50.0), (100.0, 50.0), (100.0, 0.0), (0.0, 0.0) };
            Shape cut = doc.Host.CutCornerHoles(group, corners, 6, layer);
            source.Delete();

            // A 6 mm hole is cut at the top-left bend point, and the hole shapes are removed.
            var hole = Enumerable.Range(1, cut.Curve.SubPaths.Count).Select(i => doc.Host.GetShapePolylineMm(cut, i))
                .Single(p => System.Math.Abs(p.Max(q => q.X) + p.Min(q => q.X)) < 1e-6 && System.Math.Abs(p.Max(q => q.Y) + p.Min(q => q.Y) - 100) < 1e-6);
            Assert.Equal(6, hole.Max(p => p.X) - hole.Min(p => p.X), 1);
            Assert.Equal(new[] { cut }, doc.ShapesOn(layer));
            Assert.Empty(doc.ShapesOn(doc.Layer.Name));
        }

        [Fact]
        public void EachModeFlangesOnlyItsOwnSides()
        {
            var rectangle = new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 50.0), (0.0, 50.0) };
            var expected = new Dictionary<BendMode, (double Width, double Height)>
            {
                [BendMode.Left] = (120, 50),
                [BendMode.Right] = (120, 50),
                [BendMode.Top] = (100, 70),
                [BendMode.Bottom] = (100, 70),
                [BendMode.LeftRight] = (140, 50),
                [BendMode.TopBottom] = (100, 90),
                [BendMode.ThreeSides] = (140, 70),
                [BendMode.FourSides] = (140, 90),
            };
            foreach (var mode in expected.Keys)
            {
                var result = BendCalculator.FlangeUnfold(rectangle, 20, 0, 0, mode, false);
                Assert.True(expected[mode] == (System.Math.Round(result.FlatWidthMm, 6), System.Math.Round(result.FlatHeightMm, 6)), mode.ToString());
            }

            // Pillar unfolds the right flange and places a copy one flange width further right.
            var pillar = BendCalculator.FlangeUnfold(new[] { (0.0, 0.0), (100.0, 0.0), (60.0, 50.0), (0.0, 50.0) }, 20, 0, 0, BendMode.Pillar, false);
            Assert.Single(pillar.Flanges);
            double outlineWidth = pillar.Outline.Max(p => p.X) - pillar.Outline.Min(p => p.X);
            Assert.Equal(pillar.Outline.Min(p => p.X) + outlineWidth + 20, pillar.Flanges[0].Min(p => p.X), 6);
        }

        [Fact]
        public void RectangleSecondariesTakeTheWidthOfTheirOwnSidesAndEveryFlangedSideIsMarked()
        {
            // Left/right secondaries are 5 mm, top/bottom ones 8 mm.
            var rectangle = new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 50.0), (0.0, 50.0) };
            var top = BendCalculator.FlangeUnfold(rectangle, 20, 5, 8, BendMode.Top, false);
            Assert.Equal((100, 78), (System.Math.Round(top.FlatWidthMm, 6), System.Math.Round(top.FlatHeightMm, 6)));
            var threeSides = BendCalculator.FlangeUnfold(rectangle, 20, 5, 8, BendMode.ThreeSides, true);
            Assert.Equal((150, 78), (System.Math.Round(threeSides.FlatWidthMm, 6), System.Math.Round(threeSides.FlatHeightMm, 6)));
            Assert.Contains((8.0, 78.0), threeSides.Outline);

            // The promo bar's rectangle is marked on all four sides and at the top/bottom secondary bends.
            var promo = BendCalculator.FlangeUnfold(rectangle, 20, 5, 8, BendMode.PromoFourSides, false);
            Assert.Equal((150, 106), (System.Math.Round(promo.FlatWidthMm, 6), System.Math.Round(promo.FlatHeightMm, 6)));
            Assert.Equal(16, promo.BendMarks.Count);
            Assert.Contains(((0.0, 70.0), (10.0, 70.0)), promo.BendMarks);
        }

        [Fact]
        public void ArcEdgesGetNoFlangeAndTheFlangesAreWeldedToTheBody()
        {
            var doc = new TestDocument();
            Shape body = doc.Rectangle(0, 0, 100, 50);
            body.ConvertToCurves();
            // The top edge is an arc, as GetShapeSegmentsMm reports it for a curved segment.
            var edges = new List<((double X, double Y), (double X, double Y), bool)>
            {
                ((0, 0), (100, 0), true), ((100, 0), (100, 50), true), ((100, 50), (0, 50), false), ((0, 50), (0, 0), true),
            };
            var computed = BendCalculator.FlangeUnfoldByLines(edges, 20, 5, 5, BendMode.FourSides, false);
            // Three straight sides, each with a secondary flange.
            Assert.Equal(6, computed.Flanges.Count);
            Assert.DoesNotContain(computed.Flanges, flange => flange.Max(p => p.Y) > 50);

            var toWeld = new List<Shape> { body };
            toWeld.AddRange(computed.Flanges.Select(flange => doc.Host.CreatePolyline(doc.Layer.Name, flange, true)));
            Shape welded = doc.Host.WeldShapes(toWeld.ToArray());
            Assert.Equal(new[] { welded }, doc.AllShapes);
        }

        [Fact]
        public void PromoBarKeepsItsSidesPlainAndMarksThemWithMicroLinks()
        {
            var doc = new TestDocument();
            var edges = new List<((double X, double Y), (double X, double Y), bool)>
            {
                ((0, 0), (100, 0), true), ((100, 0), (100, 50), true), ((100, 50), (0, 50), true), ((0, 50), (0, 0), true),
            };
            var computed = BendCalculator.FlangeUnfoldByLines(edges, 20, 5, 5, BendMode.PromoFourSides, false);
            // Left and right get no secondary flange even with a left/right width.
            Assert.Equal(6, computed.Flanges.Count);
            Assert.Equal(2, computed.Flanges.Count(flange => flange.Min(p => p.X) < 0 || flange.Max(p => p.X) > 100));

            // A 50 mm edge with 15 mm links, 5 mm gaps and 5 mm end gaps: 5-20, then 25-45.
            Shape links = doc.Host.CreateMicroLinkCurve(doc.Layer.Name, (0, 0), (0, 50), 15, 5, 5, (0, 0, 255), 1.0);
            Assert.Equal(2, links.Curve.SubPaths.Count);
            var last = doc.Host.GetShapePolylineMm(links, 2);
            Assert.Equal(25, last[0].Y, 6);
            Assert.Equal(45, last[1].Y, 6);
            // An edge too short for one link and both end gaps gets none.
            Assert.Null(doc.Host.CreateMicroLinkCurve(doc.Layer.Name, (0, 0), (0, 24), 15, 5, 5, (0, 0, 255), 1.0));
        }

        private static (double, int, int, int) Pen(Shape shape) =>
            (System.Math.Round(shape.Outline.Width, 6), shape.Outline.Color.Red, shape.Outline.Color.Green, shape.Outline.Color.Blue);
    }
}
