using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Weld marks: the seams between touching parts, as RunWeldMarking finds and marks them.
    /// </summary>
    public class WeldMarkTests
    {
        private static List<((double, double), (double, double))> Seams(TestDocument doc, IReadOnlyList<Shape> parts, double tolerance)
        {
            var edges = parts.Select(part => doc.Host.GetShapeSegmentsMm(part).Select(s => ((s.Start.X, s.Start.Y), (s.End.X, s.End.Y))).ToList()).ToList();
            var joints = new List<((double, double), (double, double))>();
            for (int i = 0; i < parts.Count; i++)
                for (int j = i + 1; j < parts.Count; j++)
                    foreach (var a in edges[i])
                        foreach (var b in edges[j])
                        {
                            var overlap = SegmentMerger.IntersectCollinearEdges(a, b, tolerance);
                            if (overlap.HasValue) joints.Add(overlap.Value);
                        }
            return SegmentMerger.MergeSegments(joints, tolerance);
        }

        [Fact]
        public void TouchingPartsGetOneMarkedSeamAndAreWelded()
        {
            var doc = new TestDocument();
            var parts = new[] { doc.Rectangle(0, 0, 100, 50), doc.Rectangle(100, 0, 60, 50) };
            foreach (var part in parts) part.ConvertToCurves();

            // Bottom and top edges only meet at a point, which is no seam.
            var joint = Assert.Single(Seams(doc, parts, 0.1));
            var (low, high) = joint.Item1.Item2 < joint.Item2.Item2 ? (joint.Item1, joint.Item2) : (joint.Item2, joint.Item1);
            Assert.Equal((100.0, 0.0), (System.Math.Round(low.Item1, 6), System.Math.Round(low.Item2, 6)));
            Assert.Equal((100.0, 50.0), (System.Math.Round(high.Item1, 6), System.Math.Round(high.Item2, 6)));

            var marks = new[]
            {
                doc.Host.AddMarkLine("weld", low, (low.Item1, low.Item2 + 10), (255, 0, 0), 1.0),
                doc.Host.AddMarkLine("weld", (high.Item1, high.Item2 - 10), high, (255, 0, 0), 1.0),
            };
            Shape welded = doc.Host.WeldShapes(parts);
            welded.OrderToBack();
            Shape group = doc.Host.GroupShapesBySelection(new[] { welded }.Concat(marks).ToArray());
            Assert.Same(welded, group.Shapes[1]);
            Assert.Equal(160, welded.SizeWidth, 6);
        }

        [Fact]
        public void PiecesOfOneSeamFoundFromSeveralPairsAreMergedIntoOne()
        {
            var doc = new TestDocument();
            var parts = new[] { doc.Rectangle(0, 0, 100, 50), doc.Rectangle(100, 0, 60, 20), doc.Rectangle(100, 20, 60, 30) };
            foreach (var part in parts) part.ConvertToCurves();

            var seams = Seams(doc, parts, 0.1);
            // The vertical seam at x = 100 is found from two pairs and joined; the seam between the
            // two right parts stays separate.
            Assert.Equal(2, seams.Count);
            var vertical = seams.Single(s => System.Math.Abs(s.Item1.Item1 - s.Item2.Item1) < 1e-6);
            Assert.Equal(50, System.Math.Abs(vertical.Item2.Item2 - vertical.Item1.Item2), 6);
        }

        [Fact]
        public void OnlyCollinearSegmentsWithinTheToleranceOverlapOrMerge()
        {
            var left = ((0.0, 0.0), (10.0, 0.0));
            // Opposite direction, overlapping 4..10: the overlap lies on the left edge.
            Assert.Equal(((4.0, 0.0), (10.0, 0.0)), SegmentMerger.IntersectCollinearEdges(left, ((12.0, 0.0), (4.0, 0.0)), 0.1));
            // Parallel but 0.5 mm apart, and collinear but only touching: no overlap.
            Assert.Null(SegmentMerger.IntersectCollinearEdges(left, ((0.0, 0.5), (10.0, 0.5)), 0.1));
            Assert.Null(SegmentMerger.IntersectCollinearEdges(left, ((10.0, 0.0), (20.0, 0.0)), 0.1));

            // Touching pieces merge; a gap wider than the tolerance and a parallel offset do not.
            var merged = SegmentMerger.MergeSegments(new[] { left, ((10.05, 0.0), (20.0, 0.0)), ((21.0, 0.0), (30.0, 0.0)), ((0.0, 0.5), (10.0, 0.5)) }, 0.1);
            Assert.Equal(3, merged.Count);
            Assert.Contains(((0.0, 0.0), (20.0, 0.0)), merged);
        }
    }
}
