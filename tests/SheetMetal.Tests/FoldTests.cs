using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Box and base folds, through the host calls CreateBoxFolds and RunBaseFold build
    /// them from.
    /// </summary>
    public class FoldTests
    {
        [Fact]
        public void BoxPartIsDrawnInMillimetresOnAnInchDocument()
        {
            var doc = new TestDocument();
            doc.App.ActiveDocument.Unit = cdrUnit.cdrInch;
            // 4 x 2 inch = 101.6 x 50.8 mm at the origin.
            Shape source = doc.Rectangle(0, 0, 4, 2);
            double t = 2, hole = 4;

            double x = doc.Host.DocUnitToMm(source.CenterX - source.SizeWidth / 2.0);
            double y = doc.Host.DocUnitToMm(source.CenterY - source.SizeHeight / 2.0);
            double w = doc.Host.DocUnitToMm(source.SizeWidth);
            double h = doc.Host.DocUnitToMm(source.SizeHeight);
            Assert.Equal(101.6, w, 6);
            double ml = System.Math.Min(10, System.Math.Min(w, h) / 4);
            string layer = doc.Host.EnsureLayer("box");
            Shape outline = doc.Host.CreatePolyline(layer, new[] { (x, y - t), (x + w, y - t), (x + w, y + h + t), (x, y + h + t) }, true);
            var parts = new List<Shape> { outline };
            parts.Add(doc.Host.AddMarkLine(layer, (x, y), (x + ml, y), (255, 0, 0), 1.0));
            parts.Add(doc.Host.AddMarkLine(layer, (x + w - ml, y + h), (x + w, y + h), (255, 0, 0), 1.0));
            parts.Add(doc.Host.CreateEllipse(layer, x + w / 2, y - t / 2, hole));
            outline.OrderToBack();
            Shape group = doc.Host.GroupShapesBySelection(parts.ToArray());
            source.Delete();

            Assert.Equal(4, group.SizeWidth, 6);
            Assert.Equal((50.8 + 2 * t) / 25.4, outline.SizeHeight, 6);
            Assert.Equal(ml / 25.4, parts[1].SizeWidth, 6);
            Shape holeShape = parts[3];
            Assert.Equal(hole / 25.4, holeShape.SizeWidth, 6);
            Assert.Equal(doc.Host.MmToDocUnit(-t / 2), holeShape.CenterY, 6);
            Assert.Equal(new[] { group }, doc.AllShapes);
        }

        [Fact]
        public void BaseFoldReadsStraightAndCurvedEdgesAndWeldsTheMirroredOutline()
        {
            var doc = new TestDocument();
            Shape rectangle = doc.Rectangle(0, 0, 100, 40);
            Shape ellipse = doc.Layer.CreateEllipse2(200, 20, 30, 20, 90, 90, false);
            rectangle.ConvertToCurves();
            ellipse.ConvertToCurves();

            Assert.Equal(new[] { true, true, true, true }, doc.Host.GetShapeSegmentsMm(rectangle).Select(s => s.IsLine));
            Assert.Equal(new[] { false, false, false, false }, doc.Host.GetShapeSegmentsMm(ellipse).Select(s => s.IsLine));
            var outline = doc.Host.GetShapePolylineMm(rectangle).ToList();
            Assert.Equal(outline[0], outline[outline.Count - 1]);
            var arc = doc.Host.GetShapePolylineMm(ellipse);
            Assert.Equal(60, arc.Max(p => p.X) - arc.Min(p => p.X), 2);

            // Mirrored across the line half a thickness above the top edge (y = 40, thickness 2).
            double axis = 40 + 1;
            var mirrored = outline.Select(p => (p.X, 2 * axis - p.Y)).ToList();
            Shape body = doc.Host.CreatePolyline("fold", outline, true);
            Shape strip = doc.Host.CreatePolyline("fold", new[] { (0.0, 40.0), (100.0, 40.0), (100.0, 42.0), (0.0, 42.0) }, true);
            Shape copy = doc.Host.CreatePolyline("fold", mirrored, true);
            // Hooks are null when the hook width is 0; the weld skips them.
            Shape welded = doc.Host.WeldShapes(body, strip, copy, null, null);
            Assert.Equal(82, welded.SizeHeight, 6);
            // A single shape is never grouped.
            Assert.Null(doc.Host.GroupShapesBySelection(welded, null));
        }
    }
}
