using System.Linq;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Line to dash: DashShapeConverter, as the bend dialog's line-to-dash button runs it.
    /// </summary>
    public class DashTests
    {
        [Fact]
        public void SelectedLineIsReplacedByDashesAndATooShortOneIsSkipped()
        {
            var doc = new TestDocument();
            var line = doc.Polyline(false, true, (0, 0), (60, 0));
            var shortLine = doc.Polyline(false, true, (0, 10), (20, 10));
            string layer = doc.Host.EnsureLayer("dash");

            var result = DashShapeConverter.ConvertShapesToDashes(doc.Host, layer, doc.Selected, 15, 5, 5);

            Assert.Equal(1, result.Converted);
            Assert.Equal(1, result.Skipped);
            // 60 mm with 15 mm dashes, 5 mm gaps and 5 mm end gaps: 5-20, 25-40, then the last
            // dash stretches to 55.
            var dashes = Assert.Single(doc.ShapesOn(layer));
            Assert.Equal(3, dashes.Curve.SubPaths.Count);
            var last = doc.Host.GetShapePolylineMm(dashes, 3);
            Assert.Equal(45, last[0].X, 6);
            Assert.Equal(55, last[1].X, 6);
            Assert.Equal(new[] { shortLine }, doc.ShapesOn(doc.Layer.Name));
        }

        [Fact]
        public void ClosedOutlineIsDashedSideBySide()
        {
            var doc = new TestDocument();
            doc.Rectangle(0, 0, 100, 50);

            var result = DashShapeConverter.ConvertShapesToDashes(doc.Host, "dash", doc.Selected, 15, 5, 5);

            Assert.Equal(1, result.Converted);
            // Split at its corners, each side keeps the end gaps: 100 mm sides get 5 dashes and
            // 50 mm sides 2, so no dash runs round a corner.
            var dashes = Assert.Single(doc.ShapesOn("dash"));
            Assert.Equal(2 * 5 + 2 * 2, dashes.Curve.SubPaths.Count);
        }

        [Fact]
        public void EachSubpathOfACombinedCurveIsDashedOnItsOwn()
        {
            // Two parallel 60 mm lines in one curve: 3 dashes each, none across the jump between them.
            var doc = new TestDocument();
            doc.Host.CombineShapes(doc.Polyline(false, false, (0, 0), (60, 0)), doc.Polyline(false, false, (60, 20), (0, 20))).AddToSelection();

            var result = DashShapeConverter.ConvertShapesToDashes(doc.Host, "dash", doc.Selected, 15, 5, 5);

            Assert.Equal((1, 0), (result.Converted, result.Skipped));
            var dashes = doc.ShapesOn("dash").SelectMany(shape => shape.Curve.SubPaths).ToList();
            Assert.Equal(6, dashes.Count);
            Assert.All(dashes, dash => Assert.Equal(dash.Nodes[1].PositionY, dash.Nodes[2].PositionY));
        }
    }
}
