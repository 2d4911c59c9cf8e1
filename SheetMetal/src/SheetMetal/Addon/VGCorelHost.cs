using System;
using System.Linq;
using System.Collections.Generic;
namespace SheetMetal.Addon;
/// <summary>
/// ICorelHost implementation using CorelDRAW VGCore COM interop.
/// Units: coordinates handled in document units internally, exposed in mm to Core.
/// </summary>
public class VGCorelHost : SheetMetal.Core.Corel.ICorelHost
{
    //  This context still holds the user's VG Core application
    public VGCorelHost(Corel.Interop.VGCore.Application app)
    {
        this._app = app;
    }

    private readonly Corel.Interop.VGCore.Application _app;
    //============================================================================
    //  The principal document object of the current CorelDRAW session
    //============================================================================
    private Corel.Interop.VGCore.Document Doc
    {
        get
        {
            // This is read fresh on each access, so it always refers to whichever document is
            // active at that moment.
            return _app.ActiveDocument;
        }
    }

    private Corel.Interop.VGCore.Layers Layers
    {
        get
        {
            return this.Doc.ActivePage.Layers;
        }
    }


    public double DocUnitToMm(double value)
    {
        // The document unit is read on every call, so conversions follow the active document and
        // need one to exist.
        return _app.ConvertUnits(value, Doc.Unit, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
    }

    public double MmToDocUnit(double mm)
    {
        return _app.ConvertUnits(mm, Corel.Interop.VGCore.cdrUnit.cdrMillimeter, Doc.Unit);
    }

    public void MoveShapeMm(Corel.Interop.VGCore.Shape shape, double dxMm, double dyMm)
    {
        if (shape == null)
            return;
        shape.Move(MmToDocUnit(dxMm), MmToDocUnit(dyMm));
    }

    public IReadOnlyList<SheetMetal.Core.Corel.ShapeData> GetSelectedShapes()
    {
        var result = new List<SheetMetal.Core.Corel.ShapeData>();
        var selection = _app.ActiveSelection;
        if (selection == null)
            return result;
        var shapes = selection.Shapes;
        // VGCore collections are 1-based, so every loop runs from 1 to Count.
        for (int i = 1; i <= shapes.Count; i++)
        {
            var s = shapes[i];
            // Id is the shape's 1-based position in the current selection, not a lasting
            // identifier.
            var data = new SheetMetal.Core.Corel.ShapeData { Id = i };
            // Collect polyline points (mm) if the shape has a curve.
            try
            {
                if (s.Curve != null)
                {
                    var subpaths = s.Curve.SubPaths;
                    for (int sp = 1; sp <= subpaths.Count; sp++)
                    {
                        var nodes = subpaths[sp].Nodes;
                        for (int n = 1; n <= nodes.Count; n++)
                        {
                            // Nodes from every subpath are appended to one flat list with no break
                            // between subpaths, and curve control points are ignored.
                            data.PointsMm.Add((DocUnitToMm(nodes[n].PositionX), DocUnitToMm(nodes[n].PositionY)));
                        }
                    }
                }
                else if (s.Type == Corel.Interop.VGCore.cdrShapeType.cdrTextShape)
                {
                    // Fallback: use the text's center.
                    data.PointsMm.Add((DocUnitToMm(s.CenterX), DocUnitToMm(s.CenterY)));
                }
            }
            catch
            {
                // A shape may not expose Curve (e.g. text/bitmap). Skip it silently.
            }
            // A shape whose reading failed is still added, possibly with an empty or partial point
            // list.
            result.Add(data);
        }
        return result;
    }

    //============================================================================
    //  This method retrieves the first shape's polyline in mm
    //============================================================================
    public IReadOnlyList<(double X, double Y)> GetFirstPolylineMm()
    {
        Corel.Interop.VGCore.Shape selection;
        Corel.Interop.VGCore.Shapes shapes;
        Corel.Interop.VGCore.Shape s;
        selection = this._app.ActiveSelection;
        if (selection is null)
        {
            return Array.Empty<(double X, double Y)>();
        }
        shapes = selection.Shapes;
        if (shapes.Count < 1)
        {
            return Array.Empty<(double X, double Y)>();
        }
        s = shapes[1];
        if (s.Curve is null)
        {
            return Array.Empty<(double X, double Y)>();
        }
        Corel.Interop.VGCore.SubPaths subPaths = s.Curve.SubPaths;
        if (subPaths.Count < 1)
        {
            return Array.Empty<(double X, double Y)>();
        }
        // Only the first subpath is flattened, with a 0.05 mm tolerance.
        return flatten(subPaths[1], 0.05);
    }

    //============================================================================
    //  This method retrieves a specific shape's polyline in mm
    //============================================================================
    public IReadOnlyList<(double X, double Y)> GetShapePolylineMm(Corel.Interop.VGCore.Shape s)
    {
        if (s is null)
        {
            return Array.Empty<(double X, double Y)>();
        }
        if (s.Curve is null)
        {
            return Array.Empty<(double X, double Y)>();
        }
        Corel.Interop.VGCore.SubPaths subPaths = s.Curve.SubPaths;
        if (subPaths.Count < 1)
        {
            return Array.Empty<(double X, double Y)>();
        }
        return flatten(subPaths[1], 0.05);
    }

    /// <summary>
    /// Returns the 1-based subpath subPathIndex of shape s flattened to a mm polyline.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> GetShapePolylineMm(Corel.Interop.VGCore.Shape s, int subPathIndex)
    {
        if (s is null || s.Curve is null)
            return Array.Empty<(double X, double Y)>();
        Corel.Interop.VGCore.SubPaths subPaths = s.Curve.SubPaths;
        if (subPathIndex < 1 || subPathIndex > subPaths.Count)
            return Array.Empty<(double X, double Y)>();
        return flatten(subPaths[subPathIndex], 0.05);
    }

    /// <summary>
    /// Returns segment-level data (startMm, endMm, isLine) for the first
    /// subpath of the given shape.  Used to detect compound geometries
    /// (e.g. a rectangle whose edges are arcs rather than lines).
    /// </summary>
    public List<((double X, double Y) Start, (double X, double Y) End, bool IsLine)>
        GetShapeSegmentsMm(Corel.Interop.VGCore.Shape s)
    {
        var result = new List<((double X, double Y) Start, (double X, double Y) End, bool IsLine)>();
        if (s is null || s.Curve is null) return result;
        var subs = s.Curve.SubPaths;
        if (subs.Count < 1) return result;
        var segs = subs[1].Segments;
        for (int i = 1; i <= segs.Count; i++)
        {
            var seg = segs[i];
            var start = nodeXY(seg.StartNode);
            var end = nodeXY(seg.EndNode);
            bool isLine = seg.Type == Corel.Interop.VGCore.cdrSegmentType.cdrLineSegment;
            result.Add((start, end, isLine));
        }
        return result;
    }


    /// <summary>
    /// Return flattened polyline + detailed edge metadata for a shape.
    /// Each entry: (polyStart, polyEnd, edgeLenMm, corner1Deg, corner2Deg)
    ///  - edgeLenMm   : length along the segment (curves flattened)
    ///  - corner1Deg  : turning angle at the START of this edge  (0=straight, 90=right-angle)
    ///  - corner2Deg  : turning angle at the END of this edge
    /// Source: CDR segment data (line/curve segments taken as whole segments).
    /// </summary>
       public List<((double X, double Y) Start, (double X, double Y) End, double LenMm, double C1, double C2)>
        GetShapeEdgeDataMm(Corel.Interop.VGCore.Shape s) => GetShapeEdgeDataMm(s, 1);

    /// <summary>
    /// Subpath-aware version: parses only the specified 1-based subpath index.
    /// </summary>
    public List<((double X, double Y) Start, (double X, double Y) End, double LenMm, double C1, double C2)>
        GetShapeEdgeDataMm(Corel.Interop.VGCore.Shape s, int subPathIndex)
    {
        var result = new List<((double X, double Y) Start, (double X, double Y) End, double LenMm, double C1, double C2)>();
        if (s is null || s.Curve is null) return result;
        var subs = s.Curve.SubPaths;
        if (subs.Count < 1) return result;
        if (subPathIndex < 1 || subPathIndex > subs.Count) return result;
        var segs = subs[subPathIndex].Segments;

        // Per segment: start, end, flattened length, leaving direction and arriving direction
        var segEntries = new List<((double X, double Y) Start, (double X, double Y) End,
                                    double SegLenMm, (double X, double Y) StartDir, (double X, double Y) EndDir)>();
        for (int i = 1; i <= segs.Count; i++)
        {
            var seg = segs[i];
            var start = nodeXY(seg.StartNode);
            var end = nodeXY(seg.EndNode);
            var curvePts = new List<(double X, double Y)> { start };
            if (seg.Type == Corel.Interop.VGCore.cdrSegmentType.cdrCurveSegment)
            {
                var cp1 = controlPointXY(seg.StartingControlPointX, seg.StartingControlPointY);
                var cp2 = controlPointXY(seg.EndingControlPointX, seg.EndingControlPointY);
                flattenBezier(start, cp1, cp2, end, curvePts, 0.05);
            }
            else
            {
                curvePts.Add(end);
            }
            // Segment length as the chord-length sum over the flattened points
            double segLen = 0;
            // For a line segment this sum is just the chord. For a curve it is the length of the
            // flattened polyline, which slightly underestimates the arc.
            for (int j = 1; j < curvePts.Count; j++)
            {
                double dxc = curvePts[j].X - curvePts[j - 1].X;
                double dyc = curvePts[j].Y - curvePts[j - 1].Y;
                segLen += Math.Sqrt(dxc * dxc + dyc * dyc);
            }
            (double X, double Y) chord = (end.X - start.X, end.Y - start.Y);
            var startDir = chord;
            var endDir = chord;
            if (seg.Type == Corel.Interop.VGCore.cdrSegmentType.cdrCurveSegment)
            {
                var cp1 = controlPointXY(seg.StartingControlPointX, seg.StartingControlPointY);
                var cp2 = controlPointXY(seg.EndingControlPointX, seg.EndingControlPointY);
                // A Bezier leaves its start toward the first control point and arrives at its end
                // from the second, so these are the true end tangents, not the chord.
                startDir = (cp1.X - start.X, cp1.Y - start.Y);
                endDir = (end.X - cp2.X, end.Y - cp2.Y);
                // A control point sitting on its node gives a zero tangent. The chord direction is
                // used instead so that the angle stays defined.
                if (VectorLength(startDir) < 1e-6)
                    startDir = chord;
                if (VectorLength(endDir) < 1e-6)
                    endDir = chord;
            }
            segEntries.Add((start, end, segLen, startDir, endDir));
        }

        // C1 = turning angle from the previous segment's arriving direction to this leaving direction
        // C2 = turning angle from this arriving direction to the next segment's leaving direction
        for (int i = 0; i < segEntries.Count; i++)
        {
            // The indices wrap around, so the first edge's C1 uses the last edge and the last
            // edge's C2 uses the first. Open subpaths are treated as if closed.
            int prev = (i - 1 + segEntries.Count) % segEntries.Count;
            double c1 = HostAngleBetween(segEntries[prev].EndDir, segEntries[i].StartDir);
            double c2 = HostAngleBetween(segEntries[i].EndDir, segEntries[(i + 1) % segEntries.Count].StartDir);
            result.Add((segEntries[i].Start, segEntries[i].End, segEntries[i].SegLenMm, c1, c2));
        }
        return result;
    }

    private static double VectorLength((double X, double Y) v)
    {
        return System.Math.Sqrt(v.X * v.X + v.Y * v.Y);
    }

    private static double HostAngleBetween((double X, double Y) a, (double X, double Y) b)
    {
        var va = VectorLength(a);
        var vb = VectorLength(b);
        // A zero-length direction reports 180, a full reversal, not 0. Degenerate edges therefore
        // look like sharp corners.
        if (va < 1e-9 || vb < 1e-9)
            return 180.0;
        var cos = (a.X * b.X + a.Y * b.Y) / (va * vb);
        // Rounding can push the ratio just past plus or minus 1, and Math.Acos would then return
        // NaN.
        cos = Math.Max(-1.0, Math.Min(1.0, cos));
        return Math.Acos(cos) * 180.0 / Math.PI;
    }

    //============================================================================
    //  This method converts the segments of a path to a polyline
    //============================================================================
    private List<(double X, double Y)> flatten(Corel.Interop.VGCore.SubPath sp, double tol = 0.05)
    {
        var outPts = new List<(double X, double Y)>();
        if (sp is null)
        {
            return outPts;
        }
        Corel.Interop.VGCore.Segments segs = sp.Segments;
        bool first = true;
        for (int si = 1; si <= segs.Count; si++)
        {
            Corel.Interop.VGCore.Segment seg = segs[si];
            var start = nodeXY(seg.StartNode);
            if (first)
            {
                outPts.Add(start);
                first = false;
            }
            if (seg.Type is Corel.Interop.VGCore.cdrSegmentType.cdrCurveSegment)
            {
                var cp1 = controlPointXY(seg.StartingControlPointX, seg.StartingControlPointY);
                var cp2 = controlPointXY(seg.EndingControlPointX, seg.EndingControlPointY);
                var p3 = nodeXY(seg.EndNode);
                flattenBezier(start, cp1, cp2, p3, outPts, tol);
            }
            // For curve segments this repeats the p3 that flattenBezier has just added. The dedupe
            // pass below removes such consecutive duplicates (within 1e-9 mm).
            outPts.Add(nodeXY(seg.EndNode));
        }
        // dedupe
        var dedup = new List<(double X, double Y)>(outPts.Count);
        foreach (var p in outPts)
        {
            // Only neighbouring duplicates are removed, so a closed subpath keeps its end point
            // equal to its first point.
            if (dedup.Count == 0 || Math.Abs(dedup[dedup.Count - 1].X - p.X) > 1e-9 || Math.Abs(dedup[dedup.Count - 1].Y - p.Y) > 1e-9)
            {
                dedup.Add(p);
            }
        }
        return dedup;
    }

    private (double X, double Y) nodeXY(Corel.Interop.VGCore.Node n)
        => (DocUnitToMm(n.PositionX), DocUnitToMm(n.PositionY));

    private (double X, double Y) controlPointXY(double x, double y)
        => (DocUnitToMm(x), DocUnitToMm(y));

    // Recursive Bezier flattening by midpoint subdivision
    private void flattenBezier((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3,
                               List<(double X, double Y)> outPts, double tol)
    {
        double cx = p3.X - p0.X, cy = p3.Y - p0.Y;
        double chordLenSq = cx * cx + cy * cy;
        // When the end points coincide, nothing is added, not even p3. flatten adds the end node
        // itself afterwards. A curve segment whose start and end coincide therefore contributes no
        // length in GetShapeEdgeDataMm.
        if (chordLenSq < 1e-12) return;

        var p01 = Mid(p0, p1);
        var p12 = Mid(p1, p2);
        var p23 = Mid(p2, p3);
        var p012 = Mid(p01, p12);
        var p123 = Mid(p12, p23);
        var mid = Mid(p012, p123);

        // Subdivide while the curve midpoint strays from the chord or the chord is longer than 3 mm
        if (DistPointToSegment(mid, p0, p3) > tol || chordLenSq > 9)
        {
            flattenBezier(p0, p01, p012, mid, outPts, tol);
            flattenBezier(mid, p123, p23, p3, outPts, tol);
            return;
        }

        // Only each accepted piece's end point is added. The curve's start point must already be
        // in the list.
        outPts.Add(p3);
    }

    private static (double X, double Y) Mid((double X, double Y) a, (double X, double Y) b)
        => ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    private static double DistPointToSegment((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        if (len2 < 1e-12) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Max(0, Math.Min(1, t));
        double projX = a.X + t * dx, projY = a.Y + t * dy;
        return Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY));
    }

    //============================================================================
    //  This method returns the layer name, creating the layer on the
    //  active page when it does not exist yet
    //============================================================================

    public string EnsureLayer(string name)
    {
        var layers = this.Layers;
        for (int i = 1; i <= layers.Count; i++)
        {
            // The string comparison is exact and case-sensitive. A name differing only in case
            // creates a second layer.
            if (layers[i].Name == name)
            {
                return name;
            }
        }

        var page = this.Doc.ActivePage;
        page.CreateLayer(name);
        return name;
    }

    public void AddPolyline(string layer, IReadOnlyList<(double X, double Y)> pointsMm, bool closed, string lineStyle = "Solid")
    {
        CreatePolyline(layer, pointsMm, closed, lineStyle);
    }

    public Corel.Interop.VGCore.Shape? CreatePolyline(string layer, IReadOnlyList<(double X, double Y)> pointsMm, bool closed, string lineStyle = "Solid")
    {
        // The layer is found or created before the point count is checked, so a list that is too
        // short can still create the layer.
        var lyr = LayerByName(layer);
        // Fewer than two points return null, and AddPolyline discards that result.
        if (pointsMm.Count < 2)
            return null;
        var curve = this._app.CreateCurve(Doc);
        var subPath = curve.CreateSubPath(MmToDocUnit(pointsMm[0].X), MmToDocUnit(pointsMm[0].Y));
        for (int i = 1; i < pointsMm.Count; i++)
        {
            subPath.AppendLineSegment(MmToDocUnit(pointsMm[i].X), MmToDocUnit(pointsMm[i].Y), false);
        }
        if (closed)
        {
            curve.Closed = true;
        }
        return lyr.CreateCurve(curve);
    }

    public Corel.Interop.VGCore.Shape CreateEllipse(string layer, double centerXMm, double centerYMm,
    double diameterMm, string lineStyle = "Solid")
    {
        var lyr = LayerByName(layer);
        double cx = MmToDocUnit(centerXMm);
        double cy = MmToDocUnit(centerYMm);
        // CreateEllipse2 takes radii, so the diameter is halved.
        double r = MmToDocUnit(diameterMm / 2.0);
        Corel.Interop.VGCore.Shape shape = lyr.CreateEllipse2(cx, cy, r, r, 90.0, 90.0, false);
        ApplyOutline(shape, lineStyle, MmToDocUnit(1), (0, 0, 0));
        return shape;
    }

    /// <summary>
    /// Create a filled ellipse with NO black outline (Outline.Width = 0).
    /// </summary>
    public Corel.Interop.VGCore.Shape CreateFilledEllipseNoOutline(string layer, double centerXMm, double centerYMm,
        double diameterMm, (int R, int G, int B) color)
    {
        var lyr = LayerByName(layer);
        double cx = MmToDocUnit(centerXMm);
        double cy = MmToDocUnit(centerYMm);
        double rx = MmToDocUnit(diameterMm / 2.0);
        double ry = MmToDocUnit(diameterMm / 2.0);
        var sh = lyr.CreateEllipse2(cx, cy, rx, ry, 90.0, 90.0, false);
        var col = _app.CreateColor(null);
        col.RGBAssign(color.R, color.G, color.B);
        sh.Fill.UniformColor = col;
        // Width 0 removes the outline entirely.
        sh.Outline.Width = 0.0;
        return sh;
    }

    public Corel.Interop.VGCore.Shape CreateEllipseShape(string layer, double centerXMm, double centerYMm,
    double widthMm, double heightMm)
    {
        var lyr = LayerByName(layer);
        double cx = MmToDocUnit(centerXMm);
        double cy = MmToDocUnit(centerYMm);
        double rx = MmToDocUnit(widthMm / 2.0);
        double ry = MmToDocUnit(heightMm / 2.0);
        Corel.Interop.VGCore.Shape shape = lyr.CreateEllipse2(cx, cy, rx, ry, 90.0, 90.0, false);
        ApplyOutline(shape, Localization.StringTable.TextResource145(), MmToDocUnit(1), (0, 0, 0));
        return shape;
    }

    public void AddLine(string layer, (double X, double Y) a, (double X, double Y) b,
        string lineStyle = "Solid")
    {
        var lyr = LayerByName(layer);
        var curve = _app.CreateCurve(Doc);
        var sub = curve.CreateSubPath(MmToDocUnit(a.X), MmToDocUnit(a.Y));
        sub.AppendLineSegment(MmToDocUnit(b.X), MmToDocUnit(b.Y), false);
        var shape = lyr.CreateCurve(curve);
        ApplyOutline(shape, lineStyle, 0.25, lineStyle == Localization.StringTable.TextResource478() ? (220, 0, 0) : (0, 0, 0));
    }

    public Corel.Interop.VGCore.Shape AddMarkLine(string layer, (double X, double Y) a, (double X, double Y) b,
        (int R,int G,int B) color, double widthMm)
    {
        var lyr = LayerByName(layer);
        var curve = _app.CreateCurve(Doc);
        var sub = curve.CreateSubPath(MmToDocUnit(a.X), MmToDocUnit(a.Y));
        sub.AppendLineSegment(MmToDocUnit(b.X), MmToDocUnit(b.Y), false);
        return SetOutlineStyle(lyr.CreateCurve(curve), widthMm, color);
    }

    public Corel.Interop.VGCore.Shape CreateMarkLine(string layer, (double X, double Y) a, (double X, double Y) b,
        string lineStyle, (int R,int G,int B) color, double widthMm = 1.0)
    {
        var lyr = LayerByName(layer);
        var curve = _app.CreateCurve(Doc);
        var sub = curve.CreateSubPath(MmToDocUnit(a.X), MmToDocUnit(a.Y));
        sub.AppendLineSegment(MmToDocUnit(b.X), MmToDocUnit(b.Y), false);
        return SetOutlineStyle(lyr.CreateCurve(curve), widthMm, color);
    }

    public Corel.Interop.VGCore.Shape? CreateMicroLinkCurve(string layer, (double X, double Y) a,
        (double X, double Y) b, double segmentLengthMm = 15.0, double gapMm = 5.0, double endGapMm = 5.0,
        (int R,int G,int B) color = default, double widthMm = 1.0)
    {
        var segments = Support.DashPlanner.BuildDashSegments(a, b, segmentLengthMm, gapMm, endGapMm);
        if (segments.Count == 0) return null;
        var curve = _app.CreateCurve(Doc);
        foreach (var seg in segments)
        {
            var sub = curve.CreateSubPath(MmToDocUnit(seg.Start.Item1), MmToDocUnit(seg.Start.Item2));
            sub.AppendLineSegment(MmToDocUnit(seg.End.Item1), MmToDocUnit(seg.End.Item2), false);
        }
        return SetOutlineStyle(LayerByName(layer).CreateCurve(curve), widthMm, color);
    }

    /// <summary>
    /// Create dashes ALONG the actual polyline (not chord).
    /// Closed polylines are split at sharp corners (or dashed uniformly when there are none);
    /// open polylines keep endGapMm clear at both ends.
    /// </summary>
    public Corel.Interop.VGCore.Shape? CreateDashAlongPath(string layer,
        List<(double X, double Y)> polyline,
        double segmentLengthMm, double gapMm, double endGapMm,
        (int R,int G,int B) color = default, double widthMm = 1.0)
    {
        if (polyline == null || polyline.Count < 2) return null;
        if (color == default) color = (0, 0, 255);

        // A polyline whose ends meet is treated as closed
        var pts = polyline;
        // Ends closer than 0.1 mm count as closed.
        bool isClosed = Distance(pts[0], pts[pts.Count - 1]) < 0.1;
        int n = pts.Count;
        if (n < 2) return null;

        // Cumulative arc length
        double[] cumLen = new double[n];
        for (int i = 1; i < n; i++)
            cumLen[i] = cumLen[i - 1] + Distance(pts[i - 1], pts[i]);
        double total = cumLen[n - 1];
        // A closed path needs room for one dash plus one gap, and an open path for one dash plus
        // both end clearances. With 15, 5 and 5 mm that is 20 mm in both cases.
        if (total < segmentLengthMm + (isClosed ? gapMm : endGapMm * 2))
            return null; // too short for even one dash

        var curve = _app.CreateCurve(Doc);
        bool created = false;
        double step = segmentLengthMm + gapMm;

        if (isClosed)
        {
            // Split closed polyline at sharp corners (angle > 10 deg)
            // and place dashes along each arc
            var arcs = SplitAtSharpCorners(pts, 10.0);
            if (arcs.Count >= 2)
            {
                foreach (var arc in arcs)
                {
                    if (DrawDashesAlongArc(curve, arc, segmentLengthMm, gapMm, endGapMm))
                        created = true;
                }
            }
            else
            {
                // Single arc (circle or no sharp corners): uniform dash placement
                double dist = 0;
                // Distances wrap modulo total, so the last dash can run past the start point. Its
                // end then lands near the first dash.
                while (dist < total - 1e-6)
                {
                    var p0 = MicroLinkPointOnPath(pts, cumLen, total, dist, isClosed: true);
                    var p1 = MicroLinkPointOnPath(pts, cumLen, total, dist + segmentLengthMm, isClosed: true);
                    curve.CreateSubPath(MmToDocUnit(p0.X), MmToDocUnit(p0.Y))
                         .AppendLineSegment(MmToDocUnit(p1.X), MmToDocUnit(p1.Y), false);
                    created = true;
                    dist += step;
                }
            }
        }
        else
        {
            if (DrawDashesAlongArc(curve, pts, segmentLengthMm, gapMm, endGapMm))
                created = true;
        }

        if (!created) return null;
        return SetOutlineStyle(LayerByName(layer).CreateCurve(curve), widthMm, color);
    }

    private static (double X, double Y) MicroLinkPointOnPath(List<(double X, double Y)> pts, double[] cumLen,
        double total, double distance, bool isClosed = true)
    {
        if (total <= 1e-9) return pts[0];
        // The double modulo also maps negative distances into range. With total 100, a distance of
        // 110 becomes 10 and -5 becomes 95.
        distance = isClosed ? ((distance % total) + total) % total : Math.Max(0, Math.Min(total, distance));
        int n = pts.Count;
        for (int i = 0; i < n - 1; i++)
        {
            if (distance <= cumLen[i + 1] + 1e-9)
            {
                double segLen = cumLen[i + 1] - cumLen[i];
                // A zero-length segment gives t = 0, which returns its start point.
                double t = segLen > 1e-9 ? (distance - cumLen[i]) / segLen : 0;
                t = Math.Max(0, Math.Min(1, t));
                return (pts[i].X + (pts[i + 1].X - pts[i].X) * t,
                        pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t);
            }
        }
        // This is reached only when rounding leaves distance just beyond the last cumulative
        // length.
        return pts[n - 1];
    }

    /// <summary>
    /// Draw dashes along a polyline between endGapMm from its start and endGapMm before its end.
    /// The last dash runs up to that end clearance.
    /// </summary>
    private bool DrawDashesAlongArc(Corel.Interop.VGCore.Curve curve, List<(double X, double Y)> pts,
        double segmentLengthMm, double gapMm, double endGapMm)
    {
        int n = pts.Count;
        if (n < 2) return false;
        double[] cumLen = new double[n];
        for (int i = 1; i < n; i++)
            cumLen[i] = cumLen[i - 1] + Distance(pts[i - 1], pts[i]);
        double total = cumLen[n - 1];
        double step = segmentLengthMm + gapMm;
        double startDist = endGapMm;
        double endDist = total - endGapMm;
        // A path no longer than both clearances combined gets no dashes.
        if (endDist <= startDist) return false;

        bool created = false;
        double dist = startDist;
        while (dist < endDist - 1e-6)
        {
            double remaining = endDist - dist;
            // The final dash stretches to the end clearance instead of leaving a short gap. With
            // total 60, an end gap of 5 and a step of 20, the dashes are 5–20, 25–40 and 45–55.
            double len = remaining <= step ? remaining : segmentLengthMm;
            var p0 = MicroLinkPointOnPath(pts, cumLen, total, dist, isClosed: false);
            var p1 = MicroLinkPointOnPath(pts, cumLen, total, dist + len, isClosed: false);
            curve.CreateSubPath(MmToDocUnit(p0.X), MmToDocUnit(p0.Y))
                 .AppendLineSegment(MmToDocUnit(p1.X), MmToDocUnit(p1.Y), false);
            created = true;
            if (remaining <= step)
                break;
            dist += step;
        }
        return created;
    }

    /// <summary>Split a closed polyline at sharp-corner vertices (angle > minAngleDeg),
    /// returning arcs that can each have their own dashes.</summary>
    private static List<List<(double X, double Y)>> SplitAtSharpCorners(List<(double X, double Y)> pts, double minAngleDeg)
    {
        var result = new List<List<(double X, double Y)>>();
        int n = pts.Count;
        if (n < 3)
        {
            result.Add(new List<(double X, double Y)>(pts));
            return result;
        }
        // Detect sharp corners: angle between consecutive direction vectors
        var current = new List<(double X, double Y)>{pts[0]};
        // Only interior vertices are tested. The vertex at pts[0], where the path closes, is never
        // a split point.
        for (int i = 1; i < n - 1; i++)
        {
            current.Add(pts[i]);
            var d0 = (pts[i].X - pts[i-1].X, pts[i].Y - pts[i-1].Y);
            var d1 = (pts[i+1].X - pts[i].X, pts[i+1].Y - pts[i].Y);
            double angle = Angle(d0, d1);
            if (angle > minAngleDeg)
            {
                result.Add(current);
                // The corner vertex ends one arc and starts the next, so neighbouring arcs share
                // that point.
                current = new List<(double X, double Y)>{pts[i]};
            }
        }
        // The final arc runs back to pts[0], which joins it to the first arc through the closing
        // vertex.
        current.Add(pts[0]); // close
        result.Add(current);
        return result;
    }

    private static double Angle((double X, double Y) a, (double X, double Y) b)
    {
        double la = Math.Sqrt(a.X*a.X + a.Y*a.Y);
        double lb = Math.Sqrt(b.X*b.X + b.Y*b.Y);
        // Unlike HostAngleBetween, a zero-length direction counts as 0 degrees here, so a repeated
        // point never splits an arc.
        if (la < 1e-9 || lb < 1e-9) return 0;
        double cos = (a.X*b.X + a.Y*b.Y) / (la*lb);
        cos = Math.Max(-1, Math.Min(1, cos));
        return Math.Acos(cos) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Group the given shapes (null entries are skipped) and return the group.
    /// </summary>
    public Corel.Interop.VGCore.Shape? GroupShapes(params Corel.Interop.VGCore.Shape[] shapes)
    {
        var sr = _app.CreateShapeRange();
        foreach (var shape in shapes)
            if (shape != null) sr.Add(shape);
        // All entries null still reaches Group on an empty range.
        return sr.Group();
    }
    
    public void UngroupShape(Corel.Interop.VGCore.Shape group)
    {
        if (group == null) return;
        try
        {
            group.GetType().InvokeMember(Localization.StringTable.TextResource479(),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                null, group, null);
        }
        catch {}
    }
    
    /// <summary>
    /// Move the shapes onto the first shape's layer and group them.
    /// Returns null when fewer than two shapes are given.
    /// </summary>
    public Corel.Interop.VGCore.Shape? GroupShapesBySelection(params Corel.Interop.VGCore.Shape[] shapes)
    {
        var valid = shapes.Where(s => s != null).ToList();
        // Fewer than two non-null shapes return null without grouping.
        if (valid.Count < 2) return null;

        var lyr = valid[0].Layer;
        foreach (var sh in valid)
        {
            // All shapes are moved to the first shape's layer before grouping. A failed move is
            // ignored and that shape is grouped from where it is.
            try { if (sh.Layer != null && lyr != null && sh.Layer != lyr) sh.MoveToLayer(lyr); } catch { }
        }

        var sr = _app.CreateShapeRange();
        foreach (var sh in valid) sr.Add(sh);
        return sr.Group();
    }

    /// <summary>
    /// CorelDRAW 'Weld' (union): merges shapes on the SAME layer into ONE shape.
    /// </summary>
    public Corel.Interop.VGCore.Shape? WeldShapes(params Corel.Interop.VGCore.Shape[] shapes)
    {
        var valid = shapes.Where(s => s != null).ToList();
        if (valid.Count < 1) return null;
        // A single shape is returned as it is, with no weld and no layer move.
        if (valid.Count == 1) return valid[0];

        var lyr = valid[0].Layer;
        foreach (var sh in valid)
            try { if (sh.Layer != null && lyr != null && sh.Layer != lyr) sh.MoveToLayer(lyr); } catch { }

        TryClearSelection();

        // Select the whole range, then weld the first shape into the active selection.
        var sr = _app.CreateShapeRange();
        foreach (var sh in valid)
            sr.Add(sh);
        // Because the selection was cleared first, the active selection is exactly this range.
        sr.AddToSelection(); // makes the range the active selection
        var first = valid[0];
        _app.ActiveSelection.Weld(first, false, false);
        // After weld the selection contains the welded result.
        try
        {
            var act = _app.ActiveSelection;
            if (act != null && act.Shapes != null)
                foreach (Corel.Interop.VGCore.Shape sh in act.Shapes)
                    return sh;
        }
        catch { }
        // This is reached only when the selection cannot be read or is empty afterwards.
        return first;
    }

    /// <summary>
    /// Combine two or more shapes into one curve — VGCore ShapeRange.Combine.
    /// </summary>
    public Corel.Interop.VGCore.Shape? CombineShapes(params Corel.Interop.VGCore.Shape[] shapes)
    {
        var valid = shapes.Where(s => s != null).ToList();
        if (valid.Count == 0) return null;
        if (valid.Count == 1) return valid[0];

        var lyr = valid[0].Layer;
        foreach (var sh in valid)
            try { if (sh.Layer != null && lyr != null && sh.Layer != lyr) sh.MoveToLayer(lyr); } catch { }

        var sr = _app.CreateShapeRange();
        foreach (var sh in valid) sr.Add(sh);
        return sr.Combine();
    }

    /// <summary>
    /// Intersect a duplicate of a shape with an axis-aligned rectangle (mm bounds)
    /// via Shape.Intersect on the rectangle. The result is moved to the
    /// target layer; the source shape itself is left untouched.
    /// </summary>
    public Corel.Interop.VGCore.Shape? IntersectShape(
        Corel.Interop.VGCore.Shape source, double minX, double maxX,
        double minY, double maxY, string layer)
    {
        var lyr = LayerByName(layer);

        // 1) bounding rectangle on the target layer
        var rectBounding = lyr.CreateRectangle2(
            MmToDocUnit((minX + maxX) / 2), MmToDocUnit((minY + maxY) / 2),
            MmToDocUnit(maxX - minX), MmToDocUnit(maxY - minY), 0, 0, 0, 0);

        // 2) a fresh copy of the source shape
        var sourceCopy = source.Duplicate(0, 0);

        // 3) Clear selection, add BOTH shapes to the selection.
        TryClearSelection();
        sourceCopy.AddToSelection();
        rectBounding.AddToSelection();

        // 4) Shape.Intersect(other, leaveSource, leaveTarget) of the rectangle with the copy.
        Corel.Interop.VGCore.Shape? result = rectBounding.Intersect(sourceCopy, false, true);

        // 5) without a returned shape, the result is read from the ACTIVE SELECTION
        try
        {
            var act = _app.ActiveSelection;
            if (result == null && act != null && act.Shapes != null)
                foreach (Corel.Interop.VGCore.Shape sh in act.Shapes)
                {
                    result = sh;
                    break;
                }
        }
        catch { }

        // When no shape can be read from the selection, the duplicate is returned instead.
        if (result == null)
            result = sourceCopy;

        // 6) make sure the result lives on the target layer
        try
        {
            // Layers are compared by name here, not by reference.
            if (result != null && result.Layer != null && result.Layer.Name != layer)
                result.MoveToLayer(lyr);
        }
        catch { }

        return result;
    }

    /// <summary>
    /// Trim baseShape with each cutter in turn and return the trimmed shape,
    /// which takes baseShape's place.
    /// </summary>
    public Corel.Interop.VGCore.Shape? SubtractShapes(Corel.Interop.VGCore.Shape baseShape,
        IEnumerable<Corel.Interop.VGCore.Shape> cutters)
    {
        var valid = cutters?.Where(s => s != null).ToList() ?? new List<Corel.Interop.VGCore.Shape>();
        if (baseShape == null || valid.Count == 0) return baseShape;

        try
        {
            foreach (var cutter in valid)
            {
                // The selection is cleared for every cutter, so it holds exactly the cutter and
                // baseShape. The cutter trims baseShape, and the next cutter trims the result.
                TryClearSelection();
                cutter.AddToSelection();
                baseShape.AddToSelection();
                baseShape = cutter.Trim(baseShape, false, false);
            }
            return baseShape;
        }
        catch
        {
            return baseShape;
        }
    }

    public void TryClearSelection()
    {
        try { _app.ActiveDocument.ClearSelection(); } catch { }
    }

    /// <summary>Layer name of a shape, or a default name when the layer cannot be read.</summary>
    public string LayerNameOf(Corel.Interop.VGCore.Shape s)
    {
        // A shape that is null or has no readable layer gets the default name instead of throwing.
        return s?.Layer?.Name ?? Localization.StringTable.TextResource480();
    }

    public void AddRectangle(string layer, double xMm, double yMm, double wMm, double hMm,
string lineStyle = "Solid")
    {
        CreateRectangleShape(layer, xMm, yMm, wMm, hMm, lineStyle);
    }

    public Corel.Interop.VGCore.Shape CreateRectangleShape(string layer, double xMm, double yMm,
double wMm, double hMm, string lineStyle = "Solid")
    {
        var lyr = LayerByName(layer);
        double cx = MmToDocUnit(xMm + wMm / 2);
        double cy = MmToDocUnit(yMm + hMm / 2);
        Corel.Interop.VGCore.Shape shape = lyr.CreateRectangle2(cx, cy, MmToDocUnit(wMm), MmToDocUnit(hMm), 0, 0, 0, 0);
        ApplyOutline(shape, lineStyle, 0.25, lineStyle == Localization.StringTable.TextResource478() ? (0, 90, 170) : (0, 0, 0));
        return shape;
    }

    public void AddText(string layer, double xMm, double yMm, string text)
    {
        // Font size 0 is passed straight through to CreateArtisticText.
        AddText(layer, xMm, yMm, text, 0);
    }

    public Corel.Interop.VGCore.Shape AddText(string layer, double xMm, double yMm, string text,
double fontSizePt)
    {
        var lyr = LayerByName(layer);
        return lyr.CreateArtisticText(MmToDocUnit(xMm), MmToDocUnit(yMm), text,
            Corel.Interop.VGCore.cdrTextLanguage.cdrLanguageNone,
            Corel.Interop.VGCore.cdrTextCharSet.cdrCharSetDefault,
            Localization.StringTable.TextResource109(), (float)fontSizePt,
            Corel.Interop.VGCore.cdrTriState.cdrFalse,
            Corel.Interop.VGCore.cdrTriState.cdrFalse,
            Corel.Interop.VGCore.cdrFontLine.cdrNoFontLine,
            Corel.Interop.VGCore.cdrAlignment.cdrLeftAlignment);
    }

    public Corel.Interop.VGCore.Shape SetOutline(Corel.Interop.VGCore.Shape sh, string lineStyle,
        double widthMm, (int R, int G, int B) color)
    {
        return ApplyOutline(sh, lineStyle, MmToDocUnit(widthMm), color);
    }

    /// <summary>Set outline colour and width (mm).</summary>
    public Corel.Interop.VGCore.Shape SetOutlineStyle(Corel.Interop.VGCore.Shape sh,
        double widthMm, (int R,int G,int B) color)
    {
        if (sh == null) return sh;
        try
        {
            var c = _app.CreateColor(null);
            c.RGBAssign(color.R, color.G, color.B);
            sh.Outline.Color = c;
            sh.Outline.Width = MmToDocUnit(widthMm);
        }
        catch { }
        return sh;
    }

    /// <summary>Copies the source's outline width and colour to the target.</summary>
    public void CopyOutline(Corel.Interop.VGCore.Shape target,
        Corel.Interop.VGCore.Shape source)
    {
        try
        {
            target.Outline.Width = source.Outline.Width;
            target.Outline.Color = source.Outline.Color;
        }
        catch { }
    }

    /// <summary>Fills the target with the source's outline colour.</summary>
    public void CopyOutlineColorToFill(Corel.Interop.VGCore.Shape target,
        Corel.Interop.VGCore.Shape source)
    {
        try { target.Fill.UniformColor = source.Outline.Color; }
        catch { }
    }

    //============================================================================

    private Corel.Interop.VGCore.Shape ApplyOutline(Corel.Interop.VGCore.Shape sh, string lineStyle,
double widthDocUnit, (int R, int G, int B) color)
    {
        return SetOutlineStyle(sh, DocUnitToMm(widthDocUnit), color);
    }

    /// <summary>
    /// Wrap a block of mutations that CDR should treat as ONE user action.
    /// Any BeginUndoScope …Dispose block shows up as a single Undo entry.
    /// </summary>
    public IDisposable BeginUndoScope(string label)
    {
        // A failed BeginCommandGroup is swallowed, and the scope still calls EndUndo on Dispose.
        BeginUndo(label);
        return new UndoScope(this);
    }

    private sealed class UndoScope : IDisposable
    {
        private VGCorelHost? _host;
        public UndoScope(VGCorelHost h) { _host = h; }

        public void Dispose()
        {
            // Clearing the host makes a second Dispose a no-op, so EndUndo runs at most once per
            // scope.
            if (_host == null) return;
            _host.EndUndo();
            _host = null;
        }
    }

    /// <summary>Expose layer lookup (the layer is created when missing).</summary>
    public Corel.Interop.VGCore.Layer LayerByName(string name)
    {
        return FindOrCreateLayer(name);
    }

    /// <summary>Create an empty VGCore curve for the active document.</summary>
    public Corel.Interop.VGCore.Curve CreateCurve()
    {
        return _app.CreateCurve(Doc);
    }
    public void BeginUndo(string label)
    {
        try { Doc.BeginCommandGroup(label); } catch { }
    }
    public void EndUndo()
    {
        try { Doc.EndCommandGroup(); } catch { }
    }
    public void Refresh()
    {
        _app.Refresh();
    }

    private Corel.Interop.VGCore.Layer FindOrCreateLayer(string name)
    {
        var layers = this.Layers;
        for (int i = 1; i <= layers.Count; i++)
        {
            if (layers[i].Name == name)
            {
                return layers[i];
            }
        }

        // Layers are looked up and created only on the active page. The name match is exact and
        // case-sensitive.
        return this.Doc.ActivePage.CreateLayer(name);
    }


    /// <summary>
    /// Punch round holes at the given centers out of baseShape: the holes are
    /// welded together, trimmed from baseShape, and then deleted.
    /// </summary>
    public Corel.Interop.VGCore.Shape? CutCornerHoles(Corel.Interop.VGCore.Shape baseShape,
        IEnumerable<(double X, double Y)> centers, double diameterMm, string layer)
    {
        // A diameter of zero or less leaves baseShape unchanged and creates nothing.
        if (baseShape == null || diameterMm <= 0) return baseShape;

        var holes = new List<Corel.Interop.VGCore.Shape>();
        Corel.Interop.VGCore.Shape? remainder = null;
        try
        {
            foreach (var c in centers ?? Enumerable.Empty<(double X, double Y)>())
            {
                var h = CreateEllipseShape(layer, c.X, c.Y, diameterMm, diameterMm);
                if (h != null) holes.Add(h);
            }
            // Returning from inside try still runs the finally block, which deletes every hole
            // created so far.
            if (holes.Count == 0) return baseShape;

            // Weld all holes together first
            remainder = holes.Count > 1
                ? WeldShapes(holes.ToArray()) : holes[0];

            return SubtractShapes(baseShape, new[] { remainder });
        }
        finally
        {
            // The hole shapes are not kept.
            try { remainder?.Delete(); } catch { }
            foreach (var h in holes)
                if (!ReferenceEquals(h, remainder))
                    try { h.Delete(); } catch { }
        }
    }

    /// <summary>
    /// Geometric adjacency test — shapes touch if any of their edges intersect, or a
    /// closed shape contains a vertex or edge midpoint of the other.
    /// </summary>
    public bool ShapesTouchGeom(Corel.Interop.VGCore.Shape a, Corel.Interop.VGCore.Shape b)
    {
        try
        {
            // Only the first subpath of each shape takes part, so holes and extra contours are
            // ignored.
            var p1 = GetShapePolylineMm(a).ToList();
            var p2 = GetShapePolylineMm(b).ToList();
            bool closed1 = p1.Count >= 3 && Distance(p1[0], p1[p1.Count - 1]) < 0.1;
            bool closed2 = p2.Count >= 3 && Distance(p2[0], p2[p2.Count - 1]) < 0.1;
            // Deduplicate closed polylines
            var d1 = new List<(double X, double Y)>(p1);
            var d2 = new List<(double X, double Y)>(p2);
            // Trailing copies of the first point (within 1e-6) are removed, because the (i+1)%n
            // wrap below already closes the ring. Ends that are only within 0.1 mm still count as
            // closed but keep their last point.
            while (d1.Count > 1 && Math.Abs(d1[0].X - d1[d1.Count-1].X) < 1e-6 && Math.Abs(d1[0].Y - d1[d1.Count-1].Y) < 1e-6)
                d1.RemoveAt(d1.Count - 1);
            while (d2.Count > 1 && Math.Abs(d2[0].X - d2[d2.Count-1].X) < 1e-6 && Math.Abs(d2[0].Y - d2[d2.Count-1].Y) < 1e-6)
                d2.RemoveAt(d2.Count - 1);
            if (d1.Count < 2 || d2.Count < 2) return false;
            // Fast bounding-box rejection
            double aMinX = d1.Min(static p => p.X), aMaxX = d1.Max(static p => p.X);
            double aMinY = d1.Min(static p => p.Y), aMaxY = d1.Max(static p => p.Y);
            double bMinX = d2.Min(static p => p.X), bMaxX = d2.Max(static p => p.X);
            double bMinY = d2.Min(static p => p.Y), bMaxY = d2.Max(static p => p.Y);
            if (aMaxX < bMinX || bMaxX < aMinX ||
                aMaxY < bMinY || bMaxY < aMinY) return false;

            // Convert to edge lists and test every a-edge x b-edge segment pair
            int n1 = d1.Count, n2 = d2.Count;
            // The wrap edge from the last point back to the first is tested for open polylines
            // too.
            for (int i = 0; i < n1; i++)
            {
                var pa = d1[i];
                var pb = d1[(i + 1) % n1];
                for (int j = 0; j < n2; j++)
                {
                    var qa = d2[j];
                    var qb = d2[(j + 1) % n2];
                    if (SegmentsIntersect(pa, pb, qa, qb)) return true;
                }
            }
            // Also check whether any closed shape contains the other's vertices or edge midpoints
            if (closed2)
                foreach (var v in WithMidpoints(d1))
                    if (PointInPolygonCross(v, d2)) return true;
            if (closed1)
                foreach (var v in WithMidpoints(d2))
                    if (PointInPolygonCross(v, d1)) return true;
        }
        catch { return false; }
        return false;
    }

    // ======================================================================
    //  Pre-flattened shape geometry for repeated adjacency tests.
    // ======================================================================

    public class ShapePolyGeom
    {
        public List<(double X, double Y)> Pts;
        public bool Closed;
        public double MinX, MaxX, MinY, MaxY;
    }

    /// <summary>
    /// Build a tiny immutable geometry record for a shape's flattened polyline.
    /// Annotates it with bounding-box, dedup'd polyline, and closed flag.
    /// </summary>
    public ShapePolyGeom? BuildShapePolyGeom(Corel.Interop.VGCore.Shape s)
    {
        try
        {
            var pts = GetShapePolylineMm(s).ToList();
            if (pts.Count < 2) return null;
            // The closed flag is decided before the duplicate end points are removed, using the
            // same 0.1 mm rule as ShapesTouchGeom.
            bool closed = pts.Count >= 3 && Distance(pts[0], pts[pts.Count - 1]) < 0.1;
            // dedup
            while (pts.Count > 1 && Math.Abs(pts[0].X - pts[pts.Count-1].X) < 1e-6 &&
                   Math.Abs(pts[0].Y - pts[pts.Count-1].Y) < 1e-6)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 2) return null;

            // The bounding box is built after the duplicate end points are removed, which cannot
            // change it.
            double minX = pts[0].X, maxX = pts[0].X, minY = pts[0].Y, maxY = pts[0].Y;
            for (int i = 1; i < pts.Count; i++)
            {
                if (pts[i].X < minX) minX = pts[i].X;
                if (pts[i].X > maxX) maxX = pts[i].X;
                if (pts[i].Y < minY) minY = pts[i].Y;
                if (pts[i].Y > maxY) maxY = pts[i].Y;
            }
            return new ShapePolyGeom
            {
                Pts = pts,
                Closed = closed,
                MinX = minX, MaxX = maxX,
                MinY = minY, MaxY = maxY
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Fast adjacency test using pre-flattened polylines + bounding boxes.
    /// Same semantics as ShapesTouchGeom but avoids repeated GetShapePolylineMm calls
    /// and bbox rebuilds per pair.
    /// </summary>
    public bool PolylinesTouchGeom(ShapePolyGeom? a, ShapePolyGeom? b)
    {
        if (a == null || b == null) return false;
        var pA = a.Pts;
        var pB = b.Pts;
        // Bounding-box rejection (cheap first line of defence)
        if (a.MaxX < b.MinX || b.MaxX < a.MinX ||
            a.MaxY < b.MinY || b.MaxY < a.MinY) return false;

        // Segment-segment intersection on the two polylines; the closing edge from the last
        // point back to the first counts only for a closed polyline.
        for (int i = 0; i < (a.Closed ? pA.Count : pA.Count - 1); i++)
        {
            var p1 = pA[i];
            var p2 = pA[(i + 1) % pA.Count];
            for (int j = 0; j < (b.Closed ? pB.Count : pB.Count - 1); j++)
            {
                var q1 = pB[j];
                var q2 = pB[(j + 1) % pB.Count];
                if (SegmentsIntersect(p1, p2, q1, q2)) return true;
            }
        }
        // One polygon fully contains another
        if (b.Closed)
            foreach (var v in WithMidpoints(pA))
                if (PointInPolygonCross(v, pB)) return true;
        if (a.Closed)
            foreach (var v in WithMidpoints(pB))
                if (PointInPolygonCross(v, pA)) return true;
        return false;
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>
    /// Inset a closed polygon by moving each vertex marginMm toward the vertex centroid.
    /// Returns null for a non-positive margin or fewer than three distinct points.
    /// </summary>
    public List<(double X, double Y)>? InsetPolygonMm(List<(double X, double Y)> poly, double marginMm)
    {
        // A null polygon or a margin of zero or less returns null, not the polygon unchanged.
        if (poly == null || marginMm <= 0) return null;
        // Drop the repeated closing point(s) from a copy, so the caller's list keeps them. The
        // loop stops once one point remains.
        var pts = new List<(double X, double Y)>(poly);
        while (pts.Count > 1 && Distance(pts[0], pts[pts.Count - 1]) < 1e-6)
            pts.RemoveAt(pts.Count - 1);
        int n = pts.Count;
        // Fewer than three distinct points cannot be inset and return null.
        if (n < 3) return null;

        // The centroid is the plain average of the vertices, so densely sampled curved stretches
        // pull it toward themselves.
        double cx = 0, cy = 0;
        for (int i = 0; i < n; i++) { cx += pts[i].X; cy += pts[i].Y; }
        cx /= n; cy /= n;

        var result = new List<(double X, double Y)>(n);
        for (int i = 0; i < n; i++)
        {
            var p = pts[i];
            double dx = cx - p.X;
            double dy = cy - p.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len > 1e-9)
            {
                // Each vertex moves marginMm straight toward the vertex average, not along the
                // edge normals. For a 100x100 square with a 10 mm margin, corner (0,0) moves to
                // about (7.07, 7.07), which is only 7.07 mm from each edge. SnapToInteriorPoint
                // later corrects this distance.
                double k = marginMm / len;
                result.Add((p.X + dx * k, p.Y + dy * k));
            }
            else
            {
                result.Add(p);
            }
        }
        return result;
    }

    /// <summary>
    /// Compute mount hole centers on the INSIDE of a rectangular piece.
    /// Every hole center is INSET INWARD from the carrier's rect boundary by `marginMm`.
    /// Returns: Rows at top (Y=MaxY-margin) and bottom (Y=MinY+margin);
    ///          Columns at left (X=MinX+margin) and right (X=MaxX-margin).
    /// </summary>
    public List<(double X, double Y)> GetMountHoleCentersFromBBoxMm(double leftMm, double rightMm, double bottomMm, double topMm,
        double marginMm, int hCount, int vCount)
    {
        var centers = new List<(double X, double Y)>();
        // Holes sit marginMm inside the rect edge (inset).
        double minX = leftMm + marginMm;
        double maxX = rightMm - marginMm;
        double minY = bottomMm + marginMm;
        double maxY = topMm - marginMm;
        // A margin of at least half the width or height leaves no room, and the result is empty.
        if (maxX <= minX || maxY <= minY) return centers;
        // A count of zero or less adds no holes on that pair of sides. Corner positions are never
        // produced, because t never reaches 0 or 1.
        for (int i = 0; i < hCount; i++)
        {
            // Holes are centred in equal slots. Between x = 10 and 190 with hCount 3, t is 1/6,
            // 1/2 and 5/6, giving x = 40, 100 and 160. A count of one lands in the middle, just as
            // the general formula would.
            double t = hCount == 1 ? 0.5 : (i + 0.5) / hCount;
            double xPos = minX + (maxX - minX) * t;
            centers.Add((xPos, maxY));   // top row
            centers.Add((xPos, minY));   // bottom row
        }
        for (int i = 0; i < vCount; i++)
        {
            double t = vCount == 1 ? 0.5 : (i + 0.5) / vCount;
            double yPos = minY + (maxY - minY) * t;
            centers.Add((minX, yPos));   // left column
            centers.Add((maxX, yPos));   // right column
        }
        return centers;
    }

    /// <summary>
    /// Compute mount hole centers along the INSIDE of an arbitrary outline.
    /// Insets the outline by marginMm, sorts the inset edges into top, bottom,
    /// left and right groups, places holes along each group and snaps them
    /// to marginMm from the original outline.
    /// </summary>
    public List<(double X, double Y)> GetMountHoleCentersMm(List<(double X, double Y)> outline,
        double marginMm, int hCount, int vCount)
    {
        var centers = new List<(double X, double Y)>();
        try
        {
            var inset = InsetPolygonMm(outline, marginMm);
            if (inset == null || inset.Count < 3) return centers;
            int n = inset.Count;
            double minX = inset[0].X, maxX = inset[0].X;
            double minY = inset[0].Y, maxY = inset[0].Y;
            for (int i = 1; i < n; i++)
            {
                if (inset[i].X < minX) minX = inset[i].X;
                if (inset[i].X > maxX) maxX = inset[i].X;
                if (inset[i].Y < minY) minY = inset[i].Y;
                if (inset[i].Y > maxY) maxY = inset[i].Y;
            }

            // Edge end points per side; horizontal-ish edges go to top/bottom by
            // their midpoint, vertical-ish edges to left/right.
            var topPts = new List<(double X, double Y)>();
            var bottomPts = new List<(double X, double Y)>();
            var leftPts = new List<(double X, double Y)>();
            var rightPts = new List<(double X, double Y)>();
            double midX = (minX + maxX) / 2;
            double midY = (maxY + minY) / 2;
            for (int i = 0; i < n; i++)
            {
                var p0 = inset[i];
                var p1 = inset[(i + 1) % n];
                double adx = Math.Abs(p1.X - p0.X);
                double ady = Math.Abs(p1.Y - p0.Y);
                double mx = (p0.X + p1.X) / 2;
                double my = (p0.Y + p1.Y) / 2;
                bool vertical;
                // An edge counts as horizontal when its rise is under a tenth of its run, about
                // 5.7 degrees, and as vertical in the mirrored case. Steeper diagonals go to
                // whichever axis dominates.
                if (ady < 0.1 * adx) vertical = false;
                else if (adx < 0.1 * ady) vertical = true;
                else vertical = ady > adx;

                if (vertical)
                {
                    // The side is chosen by comparing the edge midpoint with the centre of the
                    // inset bounding box, not by the edge's direction.
                    var side = mx >= midX ? rightPts : leftPts;
                    // Each edge adds both of its end points, so a side list is a chain of pairs.
                    // Consecutive entries also pair one edge's end with the next edge's start, and
                    // PointAtAlongAxis walks across that join as well.
                    side.Add(p0);
                    side.Add(p1);
                }
                else
                {
                    var side = my >= midY ? topPts : bottomPts;
                    side.Add(p0);
                    side.Add(p1);
                }
            }

            var allCenters = new List<(double X, double Y)>();
            PlaceHolesAlongSegments(allCenters, topPts, hCount, horizontal: true);
            PlaceHolesAlongSegments(allCenters, bottomPts, hCount, horizontal: true);
            PlaceHolesAlongSegments(allCenters, leftPts, vCount, horizontal: false);
            PlaceHolesAlongSegments(allCenters, rightPts, vCount, horizontal: false);

            foreach (var c in allCenters)
            {
                // The snap measures against the original outline, not the inset, so the final
                // centres sit marginMm from the real edge.
                centers.Add(SnapToInteriorPoint(c, outline, marginMm));
            }
        }
        catch { }
        return centers;
    }

    /// <summary>
    /// Place `count` holes evenly over the span of the given points along the
    /// axis (X when horizontal, Y otherwise), each on the point chain.
    /// </summary>
    private static void PlaceHolesAlongSegments(List<(double X, double Y)> result,
        List<(double X, double Y)> points, int count, bool horizontal)
    {
        // At least two points are needed to form a pair.
        if (count <= 0 || points.Count < 2) return;
        double min = horizontal ? points[0].X : points[0].Y;
        double max = min;
        foreach (var s in points)
        {
            double v0 = horizontal ? s.X : s.Y;
            if (v0 < min) min = v0;
            if (v0 > max) max = v0;
        }
        double span = max - min;
        // When all points share one axis value there is no span to spread holes over, so nothing
        // is added.
        if (span < 1e-9) return;
        double step = span / count;

        for (int i = 0; i < count; i++)
        {
            // Holes are centred in equal slots across the span. For a span of 100 and count 4 the
            // targets are 12.5, 37.5, 62.5 and 87.5.
            double target = min + (i + 0.5) * step;
            var q = PointAtAlongAxis(points, horizontal, target);
            // A target that no pair spans is dropped, so fewer than count holes can come back.
            if (q.HasValue)
                result.Add(horizontal ? (target, q.Value) : (q.Value, target));
        }
    }

    /// <summary>
    /// Walk consecutive point pairs; return the cross coordinate of the first
    /// pair that spans the given axis position.
    /// </summary>
    private static double? PointAtAlongAxis(
        List<(double X, double Y)> points,
        bool horizontal, double axis)
    {
        for (int i = 0; i < points.Count - 1; i++)
        {
            var p0 = points[i]; var p1 = points[i + 1];
            double v0 = horizontal ? p0.X : p0.Y;
            double v1 = horizontal ? p1.X : p1.Y;
            double q0 = horizontal ? p0.Y : p0.X;
            double q1 = horizontal ? p1.Y : p1.X;
            double lo = Math.Min(v0, v1), hi = Math.Max(v0, v1);
            if (!(axis < lo - 1e-9) && !(axis > hi + 1e-9))
            {
                double dv = v1 - v0;
                // A pair that does not move along the axis, such as a vertical edge in horizontal
                // mode, gives the midpoint of its cross coordinates.
                if (Math.Abs(dv) < 1e-9)
                    return (q0 + q1) / 2;
                double t = (axis - v0) / dv;
                return q0 + (q1 - q0) * t;
            }
        }
        return null;
    }

    /// <summary>
    /// Move a candidate so it sits radiusMm from the nearest polygon edge, unless it is
    /// already about that far (within 0.3 mm) or the moved point would fall outside the polygon.
    /// </summary>
    private static (double X, double Y) SnapToInteriorPoint((double X, double Y) c,
        List<(double X, double Y)> poly, double radiusMm)
    {
        // Find the nearest point on the polygon boundary.
        double nearest = double.MaxValue;
        (double X, double Y) nearestPt = c;
        int n = poly.Count;
        for (int i = 0; i < n; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            double tt = lenSq > 1e-12
                ? Math.Max(0, Math.Min(1, ((c.X - a.X) * dx + (c.Y - a.Y) * dy) / lenSq))
                : 0;
            double qx = a.X + tt * dx, qy = a.Y + tt * dy;
            double d = Math.Sqrt((c.X - qx) * (c.X - qx) + (c.Y - qy) * (c.Y - qy));
            if (d < nearest)
            {
                nearest = d;
                nearestPt = (qx, qy);
            }
        }
        // A candidate already within 0.3 mm of radiusMm from the boundary is left exactly where it
        // is.
        if (Math.Abs(nearest - radiusMm) < 0.3)
            return c;                       // keep - already inset
        // A candidate lying on the boundary has no direction to step in, so it is returned
        // unchanged.
        if (nearest < 1e-9)
            return c;
        // Unit vector from nearest boundary point to candidate, then step radiusMm
        // away from the boundary.
        double ux = (c.X - nearestPt.X) / nearest;
        double uy = (c.Y - nearestPt.Y) / nearest;
        var snapped = (X: nearestPt.X + ux * radiusMm,
                       Y: nearestPt.Y + uy * radiusMm);
        // If the snap moves OUTSIDE the polygon, revert to candidate.
        return PointInPolygonCross(snapped, poly) ? snapped : c;
    }

    /// <summary>
    /// Create one curve holding a circle subpath per hole center.
    /// Returns null when there are no centers.
    /// </summary>
    public Corel.Interop.VGCore.Shape? CreateHolesCurve(string layer,
        IEnumerable<(double X, double Y)> centers, double diameterMm)
    {
        var curve = _app.CreateCurve(Doc);
        // The radius is in document units.
        double radius = MmToDocUnit(diameterMm / 2.0);
        int count = 0;
        foreach (var c in centers ?? Enumerable.Empty<(double X, double Y)>())
        {
            curve.AppendSubpathCircle(MmToDocUnit(c.X), MmToDocUnit(c.Y), radius);
            count++;
        }
        // No centres means no shape, although an empty curve has already been created.
        if (count == 0) return null;
        return LayerByName(layer).CreateCurve(curve);
    }

    // ====================================================================

    // Polyline vertices, each followed by the midpoint of the edge to the next vertex.
    private static IEnumerable<(double X, double Y)> WithMidpoints(List<(double X, double Y)> pts)
    {
        for (int i = 0; i < pts.Count; i++)
        {
            yield return pts[i];
            if (i < pts.Count - 1)
                yield return ((pts[i].X + pts[i + 1].X) / 2, (pts[i].Y + pts[i + 1].Y) / 2);
        }
    }

    private static bool SegmentsIntersect((double X, double Y) p1, (double X, double Y) p2,
                                          (double X, double Y) q1, (double X, double Y) q2)
    {
        double d1 = Cross(q1, q2, p1);
        double d2 = Cross(q1, q2, p2);
        double d3 = Cross(p1, p2, q1);
        double d4 = Cross(p1, p2, q2);

        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            return true;
        // Touching or collinear contact within 1e-9 counts as an intersection, so shapes that
        // merely share an edge or a vertex are reported as touching.
        if (Math.Abs(d1) < 1e-9 && OnSegment(q1, q2, p1)) return true;
        if (Math.Abs(d2) < 1e-9 && OnSegment(q1, q2, p2)) return true;
        if (Math.Abs(d3) < 1e-9 && OnSegment(p1, p2, q1)) return true;
        if (Math.Abs(d4) < 1e-9 && OnSegment(p1, p2, q2)) return true;
        return false;
    }

    private static double Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) p)
    {
        return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
    }

    private static bool OnSegment((double X, double Y) a, (double X, double Y) b, (double X, double Y) p)
    {
        // This checks only the bounding box. It is a real on-segment test only because each caller
        // first checks that the cross product is about zero.
        return Math.Min(a.X, b.X) - 1e-9 <= p.X && p.X <= Math.Max(a.X, b.X) + 1e-9
            && Math.Min(a.Y, b.Y) - 1e-9 <= p.Y && p.Y <= Math.Max(a.Y, b.Y) + 1e-9;
    }

    //  Ray-casting point-in-polygon test.
    internal static bool PointInPolygonCross((double X, double Y) p, List<(double X, double Y)> poly)
    {
        bool inside = false;
        int n = poly.Count;
        // j trails i, so the first pair is the last and first points, which closes the polygon.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var pi = poly[i];
            var pj = poly[j];
            if (((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y + 1e-12) + pi.X))
                inside = !inside;
        }
        return inside;
    }
}
