using System.Linq;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Auto-grouping: GroupConnectedShapes groups the selected shapes that touch.
    /// </summary>
    public class AutoGroupTests
    {
        [Fact]
        public void TouchingShapesAreGroupedAndADistantOneIsLeftAlone()
        {
            var doc = new TestDocument();
            var shapes = new[] { doc.Rectangle(0, 0, 50, 50), doc.Rectangle(300, 0, 20, 20), doc.Rectangle(50, 10, 40, 20) };
            foreach (var shape in shapes) shape.ConvertToCurves();

            var geometry = shapes.Select(doc.Host.BuildShapePolyGeom).ToList();
            var sets = DisjointSets.GroupConnected(shapes.Length, (i, j) => doc.Host.PolylinesTouchGeom(geometry[i], geometry[j]));

            Assert.Equal(new[] { new[] { 0, 2 }, new[] { 1 } }, sets.Select(set => set.ToArray()).OrderBy(set => set[0]));
            var group = doc.Host.GroupShapesBySelection(sets[0].Select(i => shapes[i]).ToArray());
            Assert.Equal(2, doc.AllShapes.Count);
            Assert.Equal(90, group.SizeWidth, 6);
        }

        [Fact]
        public void ContainmentCountsAsTouchingButUnconvertedShapesNeverTouch()
        {
            var doc = new TestDocument();
            var outer = doc.Rectangle(0, 0, 100, 100);
            var inner = doc.Rectangle(40, 40, 10, 10);
            // Before conversion a rectangle has no curve, so it has no geometry to test.
            Assert.Null(doc.Host.BuildShapePolyGeom(outer));

            outer.ConvertToCurves();
            inner.ConvertToCurves();
            Assert.True(doc.Host.PolylinesTouchGeom(doc.Host.BuildShapePolyGeom(outer), doc.Host.BuildShapePolyGeom(inner)));
            // An open L has no closing edge, so a square across the gap between its ends is apart.
            var corner = doc.Host.BuildShapePolyGeom(doc.Polyline(false, false, (0, 0), (100, 0), (100, 100)));
            var square = doc.Rectangle(20, 25, 20, 10);
            square.ConvertToCurves();
            Assert.False(doc.Host.PolylinesTouchGeom(corner, doc.Host.BuildShapePolyGeom(square)));
            // Union-find joins a chain: 0-1 and 1-2 put all three together.
            Assert.Single(DisjointSets.GroupConnected(3, (i, j) => j == i + 1));
            Assert.Empty(DisjointSets.GroupConnected(0, (i, j) => true));
        }
    }
}
