using System.Linq;
using Corel.Interop.VGCore;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    public class PipeHoleTests
    {
        [Fact]
        public void BentPipeCrossingATargetGivesOneHoleStretchAlongThePipe()
        {
            // A 100x50 target and an L pipe drawn from its top end: (50,80) → (50,25) → (-20,25).
            var doc = new TestDocument();
            var target = doc.Rectangle(0, 0, 100, 50);
            var drawn = doc.Polyline(false, true, (50, 80), (50, 25), (-20, 25));
            doc.Host.SetOutline(drawn, "Solid", 1, (0, 0, 255));

            // As RunPipeHole: extract, check, order by first point, then clip each pipe per target.
            var source = CenterlineExtractor.ExtractCenterlines(doc.Host, doc.Selected);
            var counters = SelectionReports.CreateResultWithChecks(2, source.Centerlines.Count, source.Targets.Count);
            Assert.Equal(1, counters.EligibleCount);
            Assert.Equal(cdrShapeType.cdrCurveShape, target.Type);
            Assert.Equal((80.0, -20.0), (source.SourceTopMm, source.SourceLeftMm));

            var pipe = source.Centerlines.OrderBy(i => i.Points[0].x).ThenBy(i => i.Points[0].y).Single();
            // The pipe is turned round to start at its leftmost end; 70 + 55 mm long.
            Assert.Equal(new[] { (-20.0, 25.0), (50.0, 25.0), (50.0, 80.0) }, pipe.Points);
            Assert.Equal(125, pipe.LengthMm, 6);
            var hole = Assert.Single(source.Targets);

            // Inside from x=0 (20 mm along) round the bend up to y=50 (70 + 25 mm along): the two
            // pieces either side of the bend make one stretch.
            var overlap = Assert.Single(PolygonClipper.ClipLineToPolygon(pipe.Points, hole.Points));
            Assert.Equal(20, overlap.Start, 6);
            Assert.Equal(95, overlap.End, 6);
            Assert.Equal(75, overlap.Overlap, 6);

            // With coloured strips, each strip is filled in the pipe's pen colour.
            var strip = doc.Host.CreatePolyline("pipe", new[] { (0.0, 0.0), (70.0, 0.0), (70.0, 10.0), (0.0, 10.0) }, true);
            doc.Host.CopyOutlineColorToFill(strip, pipe.Shape);
            Assert.Equal((0, 0, 255), (strip.Fill.UniformColor.Red, strip.Fill.UniformColor.Green, strip.Fill.UniformColor.Blue));
        }

        [Fact]
        public void OnlyClosedSubpathsOfAtLeastFourPointsAreTargets()
        {
            // A closed triangle flattens to 4 points (a target); a closed two-point line to 3
            // (neither target nor pipe); a stray zero-length line to 1 (ignored, also for bounds).
            var doc = new TestDocument();
            doc.Polyline(true, true, (0, 0), (40, 0), (20, 30));
            doc.Polyline(true, true, (100, 0), (100, 60));
            doc.Polyline(false, true, (-50, 90), (-50, 90));

            var source = CenterlineExtractor.ExtractCenterlines(doc.Host, doc.Selected);
            Assert.Single(source.Targets);
            Assert.Empty(source.Centerlines);
            Assert.Equal((60.0, 0.0), (source.SourceTopMm, source.SourceLeftMm));

            // Without any pipe the job stops with the "no eligible objects" summary.
            var counters = SelectionReports.CreateResultWithChecks(3, source.Centerlines.Count, source.Targets.Count);
            Assert.Equal(0, counters.EligibleCount);
            Assert.Contains("no eligible objects", counters.Summary);
        }

        [Fact]
        public void AVerticalPipeStartsAtItsTopEnd()
        {
            // Equal x at both ends: the higher end comes first, whichever way it was drawn.
            var doc = new TestDocument();
            doc.Polyline(false, true, (10, 0), (10, 50));
            doc.Polyline(false, true, (30, 50), (30, 0));
            var pipes = CenterlineExtractor.ExtractCenterlines(doc.Host, doc.Selected).Centerlines;
            Assert.Equal(new[] { (10.0, 50.0), (30.0, 50.0) }, pipes.Select(p => p.Points[0]));
        }

        [Fact]
        public void ConcaveTargetGivesOneStretchPerCrossing()
        {
            // A U: 90 wide, 60 high, with a 30 wide slot from y=20 up. A line at y=40 from x=-10
            // crosses both arms, 0..30 and 60..90; one at y=10 runs through the solid base.
            var u = new[] { (0.0, 0.0), (90.0, 0.0), (90.0, 60.0), (60.0, 60.0), (60.0, 20.0), (30.0, 20.0), (30.0, 60.0), (0.0, 60.0), (0.0, 0.0) };
            var arms = PolygonClipper.ClipLineToPolygon(new[] { (-10.0, 40.0), (100.0, 40.0) }, u);
            Assert.Equal(new[] { (10.0, 40.0, 30.0), (70.0, 100.0, 30.0) }, arms.Select(Round));
            var basePiece = PolygonClipper.ClipLineToPolygon(new[] { (-10.0, 10.0), (100.0, 10.0) }, u);
            Assert.Equal(new[] { (10.0, 100.0, 90.0) }, basePiece.Select(Round));

            // A repeated point adds no length; a line clear of the target or a degenerate input
            // gives nothing.
            var repeated = PolygonClipper.ClipLineToPolygon(new[] { (-10.0, 10.0), (-10.0, 10.0), (100.0, 10.0) }, u);
            Assert.Equal(new[] { (10.0, 100.0, 90.0) }, repeated.Select(Round));
            Assert.Empty(PolygonClipper.ClipLineToPolygon(new[] { (-10.0, 80.0), (100.0, 80.0) }, u));
            Assert.Empty(PolygonClipper.ClipLineToPolygon(new[] { (-10.0, 10.0) }, u));
            Assert.Empty(PolygonClipper.ClipLineToPolygon(new[] { (-10.0, 10.0), (100.0, 10.0) }, new[] { (0.0, 0.0), (90.0, 0.0) }));
        }

        private static (double, double, double) Round((double Start, double End, double Overlap) i) =>
            (System.Math.Round(i.Start, 6), System.Math.Round(i.End, 6), System.Math.Round(i.Overlap, 6));
    }
}
