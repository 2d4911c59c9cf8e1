// A plain in-memory stand-in for CorelDRAW's object model (the Corel.Interop.VGCore
// assembly), used to build and test the add-in on machines without CorelDRAW. CorelDRAW
// itself is not rebuilt: this file holds only the members the add-in calls, plus a public
// Application() constructor and Application.CreateDocument() so that a host example or a test
// can set up a document (one page, one layer "Layer 1"). Selection is set through
// Shape.AddToSelection / ShapeRange.AddToSelection and Document.ClearSelection.
//
// Kept for real: curve geometry (subpaths of line and cubic Bezier segments), positions and
// sizes from the geometry's exact bounding box, moving and horizontal scaling, unit conversion
// (mm, inch, point), layers, z-order within a layer or group, selection, duplicate, delete,
// group/ungroup, combine, break apart. Rectangles and ellipses keep their outline as subpaths
// from the start; ConvertToCurves only turns them into curve shapes (rectangle: closed subpath
// of 4 line segments; ellipse: closed subpath of 4 Bezier arcs).
// In a closed subpath the last segment runs from the last node back to the first node, so
// Nodes.Count == Segments.Count; in an open one Segments.Count == Nodes.Count - 1.
// Only what the add-in uses is there: CreateEllipse2 draws full ellipses (its end angle and pie
// flag are not read), AppendLineSegment appends at the end, and a subpath can be closed but not
// opened again.
//
// Simplified, where CorelDRAW's own engine would be needed:
//  - Weld does no boolean union: the result is one new curve shape holding the subpaths of the
//    target followed by those of the other shapes; it becomes the selection.
//  - Trim adds the cutters' subpaths to the target's as holes: like Weld, the result is one
//    new curve shape holding the subpaths of the target followed by the cutters'; it becomes the
//    selection.
//  - Intersect does no clipping: the result is a curve copy of the target shape, placed next to
//    it; it becomes the selection.
//    leaveSource decides whether the other inputs are deleted, and leaveTarget whether the
//    target is.
//  - Artistic text has no fonts: each non-blank character becomes one closed rectangular
//    subpath 0.5*size wide and size high in a 0.6*size wide cell, with the size converted from
//    points to document units (size <= 0 uses 12 pt). Bold, italic, font name and alignment
//    are ignored.
//  - Rectangle corner radii are ignored (corners stay sharp).
//  - AutoReduceNodes only drops nodes between two line segments: a node closer to the previous
//    node than the tolerance, or within the tolerance of the straight segment joining its
//    neighbours (tolerance in document units).
//  - Colours only store RGB values (the colour string of CreateColor is ignored); fill and
//    outline only store their values; nothing is drawn, Refresh does nothing, command groups
//    only count nesting (there is no undo).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cdrUnit { cdrInch, cdrMillimeter, cdrPoint }
    public enum cdrShapeType { cdrRectangleShape, cdrEllipseShape, cdrCurveShape, cdrTextShape, cdrGroupShape, cdrGuidelineShape, cdrSelectionShape }
    public enum cdrSegmentType { cdrLineSegment, cdrCurveSegment }
    public enum cdrTextLanguage { cdrLanguageNone }
    public enum cdrTextCharSet { cdrCharSetDefault }
    public enum cdrTriState { cdrFalse, cdrTrue }
    public enum cdrFontLine { cdrNoFontLine }
    public enum cdrAlignment { cdrLeftAlignment }

    /// <summary>Base of the 1-based collections (index 1..Count).</summary>
    public abstract class OneBasedCollection<T> : IEnumerable<T>
    {
        internal readonly IList<T> Items;
        internal OneBasedCollection(IList<T> items) { Items = items; }
        public int Count => Items.Count;
        public T this[int index] => index >= 1 && index <= Items.Count
            ? Items[index - 1]
            : throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be between 1 and " + Items.Count + ".");
        // Enumerates a copy, so the document may change while a caller loops.
        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Layers : OneBasedCollection<Layer> { internal Layers(IList<Layer> items) : base(items) { } }
    public class Shapes : OneBasedCollection<Shape> { internal Shapes(IList<Shape> items) : base(items) { } }
    public class SubPaths : OneBasedCollection<SubPath> { internal SubPaths(IList<SubPath> items) : base(items) { } }
    public class Segments : OneBasedCollection<Segment> { internal Segments(IList<Segment> items) : base(items) { } }
    public class Nodes : OneBasedCollection<Node> { internal Nodes(IList<Node> items) : base(items) { } }

    public class Application
    {
        public Application() { }

        public Document ActiveDocument { get; private set; }
        public Page ActivePage => ActiveDocument?.ActivePage;
        /// <summary>A cdrSelectionShape whose Shapes are the selected shapes; null without a document.</summary>
        public Shape ActiveSelection => ActiveDocument?.SelectionShape;

        /// <summary>Makes a document with one page holding one layer and makes it active.</summary>
        public Document CreateDocument() => ActiveDocument = new Document();

        public double ConvertUnits(double value, cdrUnit fromUnit, cdrUnit toUnit) => Convert(value, fromUnit, toUnit);

        internal static double Convert(double value, cdrUnit fromUnit, cdrUnit toUnit) => value * MmPer(fromUnit) / MmPer(toUnit);

        private static double MmPer(cdrUnit unit) => unit switch
        {
            cdrUnit.cdrMillimeter => 1.0,
            cdrUnit.cdrInch => 25.4,
            cdrUnit.cdrPoint => 25.4 / 72.0,
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unsupported unit."),
        };

        public Curve CreateCurve(Document document) => new Curve();
        public Color CreateColor(string colorString) => new Color();
        public ShapeRange CreateShapeRange() => new ShapeRange();
        public void Refresh() { }
    }

    public class Document
    {
        internal readonly List<Shape> Selected = new List<Shape>();
        internal readonly Shape SelectionShape;
        internal int CommandGroupDepth;

        internal Document()
        {
            ActivePage = new Page(this);
            ActivePage.CreateLayer("Layer 1");
            SelectionShape = new Shape(cdrShapeType.cdrSelectionShape, null) { SelectionOf = this };
        }

        public Page ActivePage { get; }
        public cdrUnit Unit { get; set; } = cdrUnit.cdrMillimeter;

        public void ClearSelection() => Selected.Clear();
        public void BeginCommandGroup(string name) => CommandGroupDepth++;
        public void EndCommandGroup() { if (CommandGroupDepth > 0) CommandGroupDepth--; }

        internal void Select(Shape s) { if (!Selected.Contains(s)) Selected.Add(s); }

        internal void SelectOnly(Shape s) { Selected.Clear(); Selected.Add(s); }

        /// <summary>When any of the old shapes was selected, the new ones take their place.</summary>
        internal void ReplaceInSelection(IEnumerable<Shape> oldShapes, IEnumerable<Shape> newShapes)
        {
            var old = oldShapes.ToList();
            if (!old.Any(Selected.Contains)) return;
            Selected.RemoveAll(old.Contains);
            foreach (var s in newShapes) Select(s);
        }
    }

    public class Page
    {
        internal readonly Document Doc;
        internal readonly List<Layer> LayerList = new List<Layer>();
        internal Page(Document doc) { Doc = doc; }

        public Layers Layers => new Layers(LayerList);
        /// <summary>Top-level shapes of all layers, layer by layer, back to front.</summary>
        public Shapes Shapes => new Shapes(LayerList.SelectMany(l => l.Items).ToList());

        public Layer CreateLayer(string name)
        {
            var layer = new Layer(this, name);
            LayerList.Add(layer);
            return layer;
        }
    }

    public class Layer
    {
        internal readonly Page Page;
        /// <summary>Top-level shapes, back to front.</summary>
        internal readonly List<Shape> Items = new List<Shape>();
        internal Layer(Page page, string name) { Page = page; Name = name; }

        public string Name { get; }

        public Shape CreateCurve(Curve curve) => Add(new Shape(cdrShapeType.cdrCurveShape, curve.Clone()));

        /// <summary>x, y are the centre of the rectangle.</summary>
        public Shape CreateRectangle2(double x, double y, double width, double height,
            double radiusUL, double radiusUR, double radiusLR, double radiusLL)
        {
            double hw = Math.Abs(width) / 2, hh = Math.Abs(height) / 2;
            var curve = new Curve();
            curve.Paths.Add(SubPath.Box(x - hw, y - hh, x + hw, y + hh));
            return Add(new Shape(cdrShapeType.cdrRectangleShape, curve));
        }

        /// <summary>A full ellipse whose first node lies at startAngle (degrees, counter-clockwise).</summary>
        public Shape CreateEllipse2(double centerX, double centerY, double radius1, double radius2,
            double startAngle, double endAngle, bool pie)
        {
            var curve = new Curve();
            curve.Paths.Add(SubPath.Ellipse(centerX, centerY, Math.Abs(radius1), Math.Abs(radius2), startAngle));
            return Add(new Shape(cdrShapeType.cdrEllipseShape, curve));
        }

        /// <summary>Text whose left end of the baseline is (left, bottom); see the file header.</summary>
        public Shape CreateArtisticText(double left, double bottom, string text,
            cdrTextLanguage languageId, cdrTextCharSet charSet, string font, float size,
            cdrTriState bold, cdrTriState italic, cdrFontLine underline, cdrAlignment alignment)
        {
            double h = Application.Convert(size > 0 ? size : 12.0, cdrUnit.cdrPoint, Page.Doc.Unit);
            var curve = new Curve();
            string s = text ?? string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsWhiteSpace(s[i])) continue;
                double x0 = left + i * 0.6 * h + 0.05 * h;
                curve.Paths.Add(SubPath.Box(x0, bottom, x0 + 0.5 * h, bottom + h));
            }
            return Add(new Shape(cdrShapeType.cdrTextShape, curve));
        }

        internal Shape Add(Shape s)
        {
            Items.Add(s);
            s.SetLayer(this);
            return s;
        }
    }

    public class Shape
    {
        internal Layer LayerRef;
        internal Shape Parent;                        // owning group, null when top-level
        internal Curve Geom;                          // outline of every non-group shape
        internal readonly List<Shape> Children = new List<Shape>();   // group members, back to front
        internal Document SelectionOf;                // set only on the selection shape
        internal bool Deleted;

        internal Shape(cdrShapeType type, Curve geom) { Type = type; Geom = geom; }

        public cdrShapeType Type { get; private set; }
        /// <summary>The geometry of a curve shape; null for any other kind of shape.</summary>
        public Curve Curve => Type == cdrShapeType.cdrCurveShape ? Geom : null;
        /// <summary>Members of a group, or the selected shapes of the selection shape.</summary>
        public Shapes Shapes => new Shapes(Members.ToList());
        public Layer Layer => LayerRef;
        public Fill Fill { get; } = new Fill();
        public Outline Outline { get; } = new Outline();

        private bool IsSelection => Type == cdrShapeType.cdrSelectionShape;
        private Document Doc => SelectionOf ?? LayerRef?.Page.Doc;
        private IEnumerable<Shape> Members => IsSelection ? SelectionOf.Selected : (IEnumerable<Shape>)Children;
        private List<Shape> Container => Parent != null ? Parent.Children : LayerRef?.Items;

        /// <summary>All outlines making up this shape (its own, or its members').</summary>
        internal IEnumerable<Curve> Geoms() => Geom != null ? new[] { Geom } : Members.SelectMany(m => m.Geoms());

        /// <summary>Copies of all subpaths of this shape.</summary>
        internal IEnumerable<SubPath> PathCopies() => Geoms().SelectMany(g => g.Paths).Select(p => p.Clone()).ToList();

        public double CenterX { get { var b = Box(); return (b.MinX + b.MaxX) / 2; } set => Move(value - CenterX, 0); }
        public double CenterY { get { var b = Box(); return (b.MinY + b.MaxY) / 2; } set => Move(0, value - CenterY); }
        public double SizeWidth
        {
            get { var b = Box(); return b.MaxX - b.MinX; }
            set
            {
                var b = Box();
                double w = b.MaxX - b.MinX, cx = (b.MinX + b.MaxX) / 2;
                if (w < 1e-12) return;   // nothing to scale
                double f = value / w;
                Transform((x, y) => (cx + (x - cx) * f, y));
            }
        }
        public double SizeHeight { get { var b = Box(); return b.MaxY - b.MinY; } }

        private Curve.Bounds Box() => Curve.BoundsOf(Geoms());

        private void Transform(Func<double, double, (double, double)> f)
        {
            foreach (var g in Geoms()) g.Transform(f);
        }

        private void Live()
        {
            if (Deleted) throw new InvalidOperationException("The shape has been deleted.");
        }

        public void Move(double deltaX, double deltaY) => Transform((x, y) => (x + deltaX, y + deltaY));

        public void ConvertToCurves()
        {
            if (Geom == null)
                foreach (var m in Members.ToList()) m.ConvertToCurves();
            else if (Type != cdrShapeType.cdrGuidelineShape)
                Type = cdrShapeType.cdrCurveShape;
        }

        /// <summary>Removes the shape (and a group's members) from its layer and the selection; repeat calls do nothing.</summary>
        public void Delete()
        {
            if (IsSelection) { foreach (var m in Members.ToList()) m.Delete(); return; }
            if (Deleted) return;
            Container?.Remove(this);
            Parent = null;
            MarkDeleted();
        }

        private void MarkDeleted()
        {
            foreach (var c in Children) c.MarkDeleted();
            Doc?.Selected.Remove(this);
            Deleted = true;
            LayerRef = null;
        }

        public void OrderToBack() { Live(); var c = Container; if (c == null) return; c.Remove(this); c.Insert(0, this); }
        public void OrderToFront() { Live(); var c = Container; if (c == null) return; c.Remove(this); c.Add(this); }

        public void MoveToLayer(Layer layer)
        {
            Live();
            if (IsSelection) { foreach (var m in Members.ToList()) m.MoveToLayer(layer); return; }
            Container?.Remove(this);
            Parent = null;
            layer.Add(this);
        }

        internal void SetLayer(Layer layer)
        {
            LayerRef = layer;
            foreach (var c in Children) c.SetLayer(layer);
        }

        /// <summary>Puts s just in front of this shape, in the same layer or group.</summary>
        internal void InsertInFront(Shape s)
        {
            var c = Container;
            c.Insert(c.IndexOf(this) + 1, s);
            s.Parent = Parent;
            s.SetLayer(LayerRef);
        }

        internal Shape NewCurveShape(IEnumerable<SubPath> paths)
        {
            var s = new Shape(cdrShapeType.cdrCurveShape, Curve.FromPaths(paths));
            s.Fill.CopyFrom(Fill);
            s.Outline.CopyFrom(Outline);
            return s;
        }

        public void AddToSelection()
        {
            if (IsSelection) return;
            Live();
            Doc.Select(this);
        }

        /// <summary>A deep copy, moved by (deltaX, deltaY), placed just in front of the original.</summary>
        public Shape Duplicate(double deltaX, double deltaY)
        {
            Live();
            if (IsSelection) throw new NotSupportedException("Duplicate the selected shapes one by one.");
            var copy = DeepCopy();
            InsertInFront(copy);
            copy.Move(deltaX, deltaY);
            return copy;
        }

        private Shape DeepCopy()
        {
            var copy = new Shape(Type, Geom?.Clone());
            copy.Fill.CopyFrom(Fill);
            copy.Outline.CopyFrom(Outline);
            foreach (var c in Children)
            {
                var cc = c.DeepCopy();
                cc.Parent = copy;
                copy.Children.Add(cc);
            }
            return copy;
        }

        /// <summary>Dissolves this group and every nested group; the leaves take its place on the layer.</summary>
        public void UngroupAll()
        {
            if (IsSelection) { foreach (var m in Members.ToList()) m.UngroupAll(); return; }
            Live();
            if (Type != cdrShapeType.cdrGroupShape) return;
            var leaves = new List<Shape>();
            CollectLeaves(leaves);
            var c = Container;
            int at = c.IndexOf(this);
            c.RemoveAt(at);
            foreach (var leaf in leaves) leaf.Parent = Parent;
            c.InsertRange(at, leaves);
            Doc.ReplaceInSelection(new[] { this }, leaves);
            Children.Clear();
            Parent = null;
            MarkDeleted();
        }

        private void CollectLeaves(List<Shape> into)
        {
            if (Type != cdrShapeType.cdrGroupShape) { into.Add(this); return; }
            foreach (var c in Children) c.CollectLeaves(into);
        }

        /// <summary>One curve shape per subpath in place of this shape, which is removed.</summary>
        public ShapeRange BreakApartEx()
        {
            Live();
            var range = new ShapeRange();
            var anchor = this;
            foreach (var p in PathCopies())
            {
                var s = NewCurveShape(new[] { p });
                anchor.InsertInFront(s);
                anchor = s;
                range.Add(s);
            }
            Doc.ReplaceInSelection(new[] { this }, range.Items);
            Delete();
            return range;
        }

        // Weld, Trim and Intersect act on this shape, or on every selected shape when called on
        // the selection, together with target (see the file header for what they compute).
        private List<Shape> OthersThan(Shape target) =>
            (IsSelection ? Members : new[] { this }).Where(s => s != target).ToList();

        public Shape Weld(Shape target, bool leaveSource, bool leaveTarget)
        {
            target.Live();
            var doc = target.Doc;
            var sources = OthersThan(target);
            var result = target.NewCurveShape(target.PathCopies().Concat(sources.SelectMany(s => s.PathCopies())));
            target.InsertInFront(result);
            if (!leaveSource) foreach (var s in sources) s.Delete();
            if (!leaveTarget) target.Delete();
            doc.SelectOnly(result);
            return result;
        }

        public Shape Trim(Shape target, bool leaveSource, bool leaveTarget) => Weld(target, leaveSource, leaveTarget);

        public Shape Intersect(Shape target, bool leaveSource, bool leaveTarget)
        {
            target.Live();
            var doc = target.Doc;
            var sources = OthersThan(target);
            var result = target.NewCurveShape(target.PathCopies());
            target.InsertInFront(result);
            if (!leaveSource) foreach (var s in sources) s.Delete();
            if (!leaveTarget) target.Delete();
            doc.SelectOnly(result);
            return result;
        }
    }

    public class ShapeRange : OneBasedCollection<Shape>
    {
        internal ShapeRange() : base(new List<Shape>()) { }

        public void Add(Shape shape) { if (shape != null && !Items.Contains(shape)) Items.Add(shape); }

        public void AddToSelection() { foreach (var s in Items) s.AddToSelection(); }

        public void ConvertToCurves() { foreach (var s in Items) s.ConvertToCurves(); }

        /// <summary>
        /// A group on the first shape's layer, in place of the frontmost member on that layer,
        /// holding the shapes in their current stacking order. Null for an empty range.
        /// </summary>
        public Shape Group()
        {
            var members = Items.Where(s => !s.Deleted).ToList();
            if (members.Count == 0) return null;
            var layer = members[0].LayerRef;
            var doc = layer.Page.Doc;
            int Z(Shape s) => s.Parent == null && s.LayerRef == layer ? layer.Items.IndexOf(s) : int.MaxValue;
            members = members.OrderBy(Z).ToList();
            var onLayer = members.Where(s => Z(s) != int.MaxValue).ToList();
            int at = onLayer.Count > 0 ? Z(onLayer[onLayer.Count - 1]) - (onLayer.Count - 1) : -1;

            var group = new Shape(cdrShapeType.cdrGroupShape, null);
            foreach (var s in members)
            {
                s.Parent?.Children.Remove(s);
                s.LayerRef?.Items.Remove(s);
                s.Parent = group;
                group.Children.Add(s);
            }
            if (at < 0) layer.Items.Add(group); else layer.Items.Insert(at, group);
            group.SetLayer(layer);
            doc.ReplaceInSelection(members, new[] { group });
            return group;
        }

        /// <summary>One curve shape holding the subpaths of all shapes, in place of the first; the originals are deleted.</summary>
        public Shape Combine()
        {
            var members = Items.Where(s => !s.Deleted).ToList();
            if (members.Count == 0) return null;
            var first = members[0];
            var doc = first.LayerRef.Page.Doc;
            var result = first.NewCurveShape(members.SelectMany(s => s.PathCopies()));
            first.InsertInFront(result);
            doc.ReplaceInSelection(members, new[] { result });
            foreach (var s in members) s.Delete();
            return result;
        }
    }

    public class Curve
    {
        internal readonly List<SubPath> Paths = new List<SubPath>();

        public SubPaths SubPaths => new SubPaths(Paths);

        /// <summary>True when every subpath is closed; setting true closes all subpaths.</summary>
        public bool Closed
        {
            get => Paths.Count > 0 && Paths.All(p => p.Closed);
            set { foreach (var p in Paths) p.Closed = value; }
        }

        public SubPath CreateSubPath(double x, double y)
        {
            var sp = new SubPath();
            sp.NodeList.Add(new Node(x, y));
            Paths.Add(sp);
            return sp;
        }

        public void AppendSubpathCircle(double x, double y, double radius) =>
            Paths.Add(SubPath.Ellipse(x, y, Math.Abs(radius), Math.Abs(radius), 0));

        public void AutoReduceNodes(double tolerance, bool exact)
        {
            foreach (var p in Paths) p.Reduce(tolerance);
        }

        internal Curve Clone() => FromPaths(Paths.Select(p => p.Clone()));

        internal static Curve FromPaths(IEnumerable<SubPath> paths)
        {
            var c = new Curve();
            c.Paths.AddRange(paths);
            return c;
        }

        internal void Transform(Func<double, double, (double, double)> f)
        {
            foreach (var p in Paths) p.Transform(f);
        }

        internal struct Bounds { public double MinX, MinY, MaxX, MaxY; }

        /// <summary>Exact bounding box (Bezier extremes included); all zero when there is no node.</summary>
        internal static Bounds BoundsOf(IEnumerable<Curve> curves)
        {
            var b = new Bounds { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
            bool any = false;
            foreach (var sp in curves.SelectMany(c => c.Paths))
            {
                foreach (var n in sp.NodeList)
                {
                    any = true;
                    Extend(ref b.MinX, ref b.MaxX, n.PositionX);
                    Extend(ref b.MinY, ref b.MaxY, n.PositionY);
                }
                foreach (var s in sp.SegList.Where(s => s.Type == cdrSegmentType.cdrCurveSegment))
                {
                    foreach (var v in CubicExtremes(s.StartNode.PositionX, s.Cp1X, s.Cp2X, s.EndNode.PositionX)) Extend(ref b.MinX, ref b.MaxX, v);
                    foreach (var v in CubicExtremes(s.StartNode.PositionY, s.Cp1Y, s.Cp2Y, s.EndNode.PositionY)) Extend(ref b.MinY, ref b.MaxY, v);
                }
            }
            return any ? b : new Bounds();
        }

        private static void Extend(ref double min, ref double max, double v)
        {
            if (v < min) min = v;
            if (v > max) max = v;
        }

        /// <summary>Values of a 1-D cubic Bezier where its derivative vanishes inside (0, 1).</summary>
        private static IEnumerable<double> CubicExtremes(double p0, double p1, double p2, double p3)
        {
            double a = p1 - p0, b = p2 - p1, c = p3 - p2;
            double qa = a - 2 * b + c, qb = 2 * (b - a), qc = a;   // derivative / 3 = qa t^2 + qb t + qc
            var roots = new List<double>();
            if (Math.Abs(qa) < 1e-12)
            {
                if (Math.Abs(qb) > 1e-12) roots.Add(-qc / qb);
            }
            else
            {
                double d = qb * qb - 4 * qa * qc;
                if (d >= 0)
                {
                    double sq = Math.Sqrt(d);
                    roots.Add((-qb + sq) / (2 * qa));
                    roots.Add((-qb - sq) / (2 * qa));
                }
            }
            foreach (var t in roots.Where(t => t > 0 && t < 1))
            {
                double u = 1 - t;
                yield return u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3;
            }
        }
    }

    public class SubPath
    {
        internal readonly List<Node> NodeList = new List<Node>();
        internal readonly List<Segment> SegList = new List<Segment>();   // segment i runs from node i to node i+1 (or back to node 1)
        private bool closed;

        internal SubPath() { }

        public Nodes Nodes => new Nodes(NodeList);
        public Segments Segments => new Segments(SegList);

        /// <summary>
        /// Closing adds a line segment from the last node back to the first, or, when the last
        /// node lies on the first, drops it and ends the last segment at the first node. Setting
        /// false does nothing.
        /// </summary>
        public bool Closed
        {
            get => closed;
            set
            {
                if (!value || closed || NodeList.Count < 2) return;
                var first = NodeList[0];
                var last = NodeList[NodeList.Count - 1];
                if (NodeList.Count > 2 && Math.Abs(first.PositionX - last.PositionX) < 1e-9 && Math.Abs(first.PositionY - last.PositionY) < 1e-9)
                {
                    NodeList.RemoveAt(NodeList.Count - 1);
                    SegList[SegList.Count - 1].EndNode = first;
                }
                else
                {
                    SegList.Add(Segment.Line(last, first));
                }
                closed = true;
            }
        }

        /// <summary>Adds a line segment to (x, y) at the end of the subpath (appendAtStart is not read).</summary>
        public Segment AppendLineSegment(double x, double y, bool appendAtStart)
        {
            var node = new Node(x, y);
            var seg = Segment.Line(NodeList[NodeList.Count - 1], node);
            NodeList.Add(node);
            if (closed) SegList.Insert(SegList.Count - 1, seg); else SegList.Add(seg);
            if (closed) SegList[SegList.Count - 1].StartNode = node;
            return seg;
        }

        internal void Reduce(double tolerance)
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                int n = NodeList.Count;
                if (n <= (closed ? 3 : 2)) return;
                for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
                {
                    var sin = SegList[(i - 1 + n) % n];
                    var sout = SegList[i];
                    if (sin.Type != cdrSegmentType.cdrLineSegment || sout.Type != cdrSegmentType.cdrLineSegment) continue;
                    var a = sin.StartNode; var b = NodeList[i]; var c = sout.EndNode;
                    if (Dist(a.PositionX, a.PositionY, b.PositionX, b.PositionY) < tolerance || DistToSegment(b, a, c) <= tolerance)
                    {
                        NodeList.RemoveAt(i);
                        SegList.RemoveAt(i);
                        sin.EndNode = c;
                        changed = true;
                        break;
                    }
                }
            }
        }

        private static double Dist(double x0, double y0, double x1, double y1) => Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));

        private static double DistToSegment(Node p, Node a, Node b)
        {
            double dx = b.PositionX - a.PositionX, dy = b.PositionY - a.PositionY;
            double len2 = dx * dx + dy * dy;
            double t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p.PositionX - a.PositionX) * dx + (p.PositionY - a.PositionY) * dy) / len2));
            return Dist(p.PositionX, p.PositionY, a.PositionX + t * dx, a.PositionY + t * dy);
        }

        internal void Transform(Func<double, double, (double, double)> f)
        {
            foreach (var n in NodeList) (n.PositionX, n.PositionY) = f(n.PositionX, n.PositionY);
            foreach (var s in SegList.Where(s => s.Type == cdrSegmentType.cdrCurveSegment))
            {
                (s.Cp1X, s.Cp1Y) = f(s.Cp1X, s.Cp1Y);
                (s.Cp2X, s.Cp2Y) = f(s.Cp2X, s.Cp2Y);
            }
        }

        internal SubPath Clone()
        {
            var copy = new SubPath { closed = closed };
            var map = new Dictionary<Node, Node>();
            foreach (var n in NodeList)
            {
                var nn = new Node(n.PositionX, n.PositionY);
                map[n] = nn;
                copy.NodeList.Add(nn);
            }
            foreach (var s in SegList)
                copy.SegList.Add(new Segment(map[s.StartNode], map[s.EndNode], s.Type) { Cp1X = s.Cp1X, Cp1Y = s.Cp1Y, Cp2X = s.Cp2X, Cp2Y = s.Cp2Y });
            return copy;
        }

        /// <summary>Closed counter-clockwise rectangle starting at the lower left corner.</summary>
        internal static SubPath Box(double x0, double y0, double x1, double y1)
        {
            var sp = new SubPath();
            sp.NodeList.Add(new Node(x0, y0));
            sp.AppendLineSegment(x1, y0, false);
            sp.AppendLineSegment(x1, y1, false);
            sp.AppendLineSegment(x0, y1, false);
            sp.Closed = true;
            return sp;
        }

        /// <summary>Closed ellipse of 4 cubic Bezier quarter arcs, counter-clockwise from startDeg.</summary>
        internal static SubPath Ellipse(double cx, double cy, double rx, double ry, double startDeg)
        {
            const double k = 0.55228474983079356;   // 4/3 * tan(pi/8)
            var sp = new SubPath { closed = true };
            double a0 = startDeg * Math.PI / 180;
            for (int q = 0; q < 4; q++)
                sp.NodeList.Add(new Node(cx + rx * Math.Cos(a0 + q * Math.PI / 2), cy + ry * Math.Sin(a0 + q * Math.PI / 2)));
            for (int q = 0; q < 4; q++)
            {
                double a = a0 + q * Math.PI / 2, b = a + Math.PI / 2;
                var s = new Segment(sp.NodeList[q], sp.NodeList[(q + 1) % 4], cdrSegmentType.cdrCurveSegment)
                {
                    Cp1X = cx + rx * Math.Cos(a) - k * rx * Math.Sin(a),
                    Cp1Y = cy + ry * Math.Sin(a) + k * ry * Math.Cos(a),
                    Cp2X = cx + rx * Math.Cos(b) + k * rx * Math.Sin(b),
                    Cp2Y = cy + ry * Math.Sin(b) - k * ry * Math.Cos(b),
                };
                sp.SegList.Add(s);
            }
            return sp;
        }
    }

    public class Node
    {
        internal Node(double x, double y) { PositionX = x; PositionY = y; }
        public double PositionX { get; internal set; }
        public double PositionY { get; internal set; }
    }

    public class Segment
    {
        internal double Cp1X, Cp1Y, Cp2X, Cp2Y;   // used by curve segments only

        internal Segment(Node start, Node end, cdrSegmentType type) { StartNode = start; EndNode = end; Type = type; }
        internal static Segment Line(Node start, Node end) => new Segment(start, end, cdrSegmentType.cdrLineSegment);

        public Node StartNode { get; internal set; }
        public Node EndNode { get; internal set; }
        public cdrSegmentType Type { get; }
        // A line segment reports its control points on its nodes.
        public double StartingControlPointX => Type == cdrSegmentType.cdrCurveSegment ? Cp1X : StartNode.PositionX;
        public double StartingControlPointY => Type == cdrSegmentType.cdrCurveSegment ? Cp1Y : StartNode.PositionY;
        public double EndingControlPointX => Type == cdrSegmentType.cdrCurveSegment ? Cp2X : EndNode.PositionX;
        public double EndingControlPointY => Type == cdrSegmentType.cdrCurveSegment ? Cp2Y : EndNode.PositionY;
    }

    public class Color
    {
        internal Color() { }
        public int Red { get; private set; }
        public int Green { get; private set; }
        public int Blue { get; private set; }

        public void RGBAssign(int red, int green, int blue) { Red = red; Green = green; Blue = blue; }

        internal Color Clone() { var c = new Color(); c.RGBAssign(Red, Green, Blue); return c; }
    }

    public class Fill
    {
        private Color color;
        /// <summary>Stores a copy of the colour; null means no fill.</summary>
        public Color UniformColor { get => color; set => color = value?.Clone(); }
        internal void CopyFrom(Fill other) => UniformColor = other.UniformColor;
    }

    public class Outline
    {
        private Color color;
        public double Width { get; set; }
        public Color Color { get => color; set => color = value?.Clone(); }
        internal void CopyFrom(Outline other) { Width = other.Width; Color = other.Color; }
    }
}
