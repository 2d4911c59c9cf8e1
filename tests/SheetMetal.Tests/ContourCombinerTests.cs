using System.Linq;
using Corel.Interop.VGCore;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Sloped letters and piece split: ContourCombiner keeps each outer contour with its holes.
    /// </summary>
    public class ContourCombinerTests
    {
        private static (double, double)[] Square(double left, double bottom, double size) =>
            new[] { (left, bottom), (left + size, bottom), (left + size, bottom + size), (left, bottom + size) };

        private static Shape Combined(TestDocument doc, bool select, params (double, double)[][] contours) =>
            doc.Host.CombineShapes(contours.Select(points => doc.Polyline(true, select, points)).ToArray());

        [Fact]
        public void CombineShapeSplitsSeparateContoursAndKeepsHolesWithTheirOutline()
        {
            var doc = new TestDocument();
            Shape letters = Combined(doc, false, Square(0, 0, 100), Square(20, 20, 60), Square(200, 0, 50));

            Assert.Equal(2, ContourCombiner.CombineShape(doc.Host, letters));

            var pieces = doc.AllShapes.OrderBy(shape => shape.CenterX).ToList();
            Assert.Equal(new[] { 2, 1 }, pieces.Select(piece => piece.Curve.SubPaths.Count));
            Assert.Equal(100, pieces[0].SizeWidth, 6);
        }

        [Fact]
        public void AnIslandInsideAHoleStartsAPieceOfItsOwn()
        {
            var doc = new TestDocument();
            Shape letter = Combined(doc, false, Square(0, 0, 100), Square(20, 20, 60), Square(40, 40, 20));

            Assert.Equal(2, ContourCombiner.CombineShape(doc.Host, letter));
            Assert.Equal(new[] { 1, 2 }, doc.AllShapes.Select(piece => piece.Curve.SubPaths.Count).OrderBy(n => n));
        }

        [Fact]
        public void CombineSelectionCountsSourcesPiecesAndLeavesOpenPathsAlone()
        {
            var doc = new TestDocument();
            Combined(doc, false, Square(0, 0, 100), Square(20, 20, 60), Square(200, 0, 50)).AddToSelection();
            Shape line = doc.Polyline(false, true, (0, 200), (100, 200));

            var result = ContourCombiner.CombineSelection(doc.App);

            Assert.Equal((2, 2, 1), (result.Sources, result.Pieces, result.Skipped));
            Assert.Contains(line, doc.AllShapes);
            Assert.Equal(3, doc.AllShapes.Count);

            doc.App.ActiveDocument.ClearSelection();
            Assert.Equal(0, ContourCombiner.CombineSelection(doc.App).Sources);
        }
    }
}
