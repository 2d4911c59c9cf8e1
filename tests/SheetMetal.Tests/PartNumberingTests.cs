using System.Linq;
using Corel.Interop.VGCore;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    public class PartNumberingTests
    {
        [Fact]
        public void TwoPartsAreTaggedAndNumberedAndAnOpenLineIsSkipped()
        {
            // As CreatePartNumbers: 20 mm tags (scale 1), prefix "P-", numbering from 1.
            var doc = new TestDocument();
            doc.Rectangle(0, 0, 100, 50);
            var line = doc.Polyline(false, true, (0, 100), (100, 100));
            doc.Rectangle(0, 200, 60, 40);

            var result = ShapeNumbering.NumberSelectedShapes(doc.App, new ShapeNumbering.NumberingOptions(20, "P-"), 1);
            Assert.Equal((2, 1), (result.Numbered, result.Skipped));

            // The open line is left alone; each rectangle becomes a group of the welded part and
            // its number.
            Assert.Contains(line, doc.AllShapes);
            var groups = doc.AllShapes.Where(s => s.Type == cdrShapeType.cdrGroupShape).OrderBy(g => g.CenterY).ToList();
            Assert.Equal(2, groups.Count);
            AssertTagged(groups[0], 0, 0, 100, 50);
            AssertTagged(groups[1], 0, 200, 60, 40);
        }

        [Fact]
        public void ASkippedShapeDoesNotUseUpANumber()
        {
            // A closed but flat outline has no area, so it is no contour. Starting at 9, the next
            // part gets "9".
            var doc = new TestDocument();
            doc.Polyline(true, true, (0, 0), (50, 0), (100, 0));
            doc.Rectangle(0, 100, 100, 50);

            var result = ShapeNumbering.NumberSelectedShapes(doc.App, new ShapeNumbering.NumberingOptions(20, ""), 9);
            Assert.Equal((1, 1), (result.Numbered, result.Skipped));
            var group = doc.AllShapes.Single(s => s.Type == cdrShapeType.cdrGroupShape);
            AssertTagged(group, 0, 100, 100, 50);
        }

        [Fact]
        public void AGroupIsTaggedOnItsLargestClosedContourOrPutBackTogether()
        {
            // Group A: a big and a small rectangle and an open line; group B: two open lines.
            var doc = new TestDocument();
            var big = doc.Rectangle(0, 0, 100, 50, select: false);
            var small = doc.Rectangle(20, 10, 30, 20, select: false);
            var wire = doc.Polyline(false, false, (0, 60), (100, 60));
            var a = Group(doc, big, small, wire);
            var b = Group(doc, doc.Polyline(false, false, (0, 200), (50, 200)), doc.Polyline(false, false, (0, 220), (50, 220)));
            a.AddToSelection();
            b.AddToSelection();

            var result = ShapeNumbering.NumberSelectedShapes(doc.App, new ShapeNumbering.NumberingOptions(20, "P-"), 1);
            Assert.Equal((1, 1), (result.Numbered, result.Skipped));

            // A: the tag hangs off the big rectangle; the small one and the line are regrouped with it.
            var groups = doc.AllShapes.OrderBy(g => g.CenterY).ToList();
            Assert.Equal(2, groups.Count);
            Assert.Equal(4, groups[0].Shapes.Count);
            Assert.Contains(small, groups[0].Shapes);
            Assert.Contains(wire, groups[0].Shapes);
            var welded = groups[0].Shapes.Single(s => s.SizeWidth > 100);
            Assert.Equal(-20.9, welded.CenterX - welded.SizeWidth / 2, 6);

            // B: nothing to tag, its two lines are a group again.
            Assert.Equal(cdrShapeType.cdrGroupShape, groups[1].Type);
            Assert.Equal(2, groups[1].Shapes.Count);
        }

        [Fact]
        public void NothingSelectedNumbersNothing()
        {
            var doc = new TestDocument();
            doc.Rectangle(0, 0, 100, 50, select: false);
            var result = ShapeNumbering.NumberSelectedShapes(doc.App, new ShapeNumbering.NumberingOptions(20, "P-"), 1);
            Assert.Equal((0, 0), (result.Numbered, result.Skipped));
            Assert.Equal(cdrShapeType.cdrRectangleShape, Assert.Single(doc.AllShapes).Type);
        }

        /// <summary>
        /// A part of the given box tagged at scale 1: the tag is attached 0.1 mm inside the left
        /// edge at mid-height and reaches 1 + 20 mm out; the number (squeezed to at most 14 mm
        /// wide) is centred 11 mm out from the attachment point, clear of the tag's 3 mm hole.
        /// </summary>
        private static void AssertTagged(Shape group, double left, double bottom, double width, double height)
        {
            Assert.Equal(2, group.Shapes.Count);
            double attachX = left + 0.1, midY = bottom + height / 2;
            var body = group.Shapes.Single(s => s.SizeWidth > width);
            Assert.Equal(attachX - 21, body.CenterX - body.SizeWidth / 2, 6);
            Assert.Equal(left + width, body.CenterX + body.SizeWidth / 2, 6);
            Assert.Equal(height, body.SizeHeight, 6);

            var label = group.Shapes.Single(s => s != body);
            Assert.Equal(attachX - 11, label.CenterX, 6);
            Assert.Equal(midY, label.CenterY, 6);
            Assert.InRange(label.SizeWidth, 0, 14 + 1e-6);

            var hole = body.Curve.SubPaths.Select(p => p.Nodes.ToList()).Single(n => n.Max(q => q.PositionX) - n.Min(q => q.PositionX) < 4);
            bool clear = hole.Max(q => q.PositionX) < label.CenterX - label.SizeWidth / 2
                || hole.Min(q => q.PositionY) > label.CenterY + label.SizeHeight / 2 || hole.Max(q => q.PositionY) < label.CenterY - label.SizeHeight / 2;
            Assert.True(clear);
        }

        private static Shape Group(TestDocument doc, params Shape[] shapes)
        {
            var range = doc.App.CreateShapeRange();
            foreach (var s in shapes) range.Add(s);
            return range.Group();
        }
    }
}
