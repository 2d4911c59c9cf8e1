/*
 * Finds where selected closed shapes touch, draws weld marks along those joints, then welds the
 * parts and groups the result with the marks and any leftover shapes. The flow runs from
 * ShowWeldMarkDialog, which collects settings, to RunWeldMarking. RunWeldMarking flattens groups,
 * converts shapes to curves, looks for shared edges between each pair of parts, and falls back to
 * touching bounding boxes when none are found. It merges the joints and draws either end marks or
 * micro-link curves before welding. The same partial class also holds the docker's constructors,
 * load-time connection and activation checks, and the coloured result bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Support;
using Shape = Corel.Interop.VGCore.Shape;
using Strings = Localization.StringTable;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Builds one polyline per usable sub-path and merges them into a single shape. A closed
        /// sub-path needs at least 3 thumbnail points and an open one at least 2; shorter or null
        /// ones are skipped. Only the vertical axis is rescaled, for example targetHeight 20 over
        /// sourceHeight 40 gives scaleY 0.5, while scaleX stays 1. The result is null when nothing
        /// was created, the lone shape when there is one, and otherwise the output of
        /// CombineShapes.
        /// </summary>
        private static Shape CreatePathShapes(VGCorelHost host, string layer, IReadOnlyList<OutlineExtractor.SubPathInfo> subPaths, double left, double bottom, double sourceMinX, double sourceMinY, double targetWidth, double sourceHeight, double targetHeight)
        {
            var mapping = new PointMapping();
            mapping.left = left;
            mapping.sourceMinX = sourceMinX;
            mapping.bottom = bottom;
            mapping.sourceMinY = sourceMinY;
            mapping.scaleX = 1d;
            mapping.scaleY = targetHeight / sourceHeight;

            var created = new List<Shape>();
            foreach (var subPath in subPaths)
            {
                if (subPath.ThumbnailPoints == null)
                    continue;
                if (subPath.ThumbnailPoints.Count < (subPath.IsClosed ? 3 : 2))
                    continue;

                List<(double, double)> points = subPath.ThumbnailPoints.Select(mapping.MapPoint).ToList();
                Shape shape = host.CreatePolyline(layer, points, subPath.IsClosed, Strings.TextResource145());
                if (shape != null)
                {
                    host.SetOutline(shape, Strings.TextResource145(), 1d, (0, 0, 0));
                    created.Add(shape);
                }
            }

            // FirstOrDefault covers both the empty case, which returns null, and the single-shape
            // case, so CombineShapes is called only with two or more shapes.
            if (created.Count <= 1)
                return created.FirstOrDefault();
            return host.CombineShapes(created.ToArray());
        }

        /// <summary>
        /// Returns a sub-path's millimetre points, rotated to begin at the vertex nearest the first
        /// edge's start and walked in whichever direction better follows that edge. Raw lists
        /// shorter than 2 points, or an empty edge list, come back unchanged and unrotated.
        /// </summary>
        private static List<(double, double)> OrientPathToFirstEdge(VGCorelHost host, OutlineExtractor.SubPathInfo subPath, List<PolyEdge> edges)
        {
            PathWalk sample = default;
            sample.item = subPath;
            sample.raw = host.GetShapePolylineMm(sample.item.Shape, sample.item.SubPathIndex).ToList();
            if (sample.raw.Count < 2 || edges.Count == 0)
                return sample.raw;

            // A closed path that repeats its first point at the end would otherwise be counted
            // twice when it is walked from a new start index.
            if (sample.item.IsClosed && PointsEqual(sample.raw[0], sample.raw[sample.raw.Count - 1]))
                sample.raw.RemoveAt(sample.raw.Count - 1);
            if (sample.raw.Count < 2)
                return sample.raw;

            sample.start = 0;
            double bestDistance = double.MaxValue;
            // A strict less-than comparison keeps the lowest index when several vertices are
            // equally close to edges[0].Start.
            for (int i = 0; i < sample.raw.Count; i++)
            {
                double distance = GetDistance(sample.raw[i], edges[0].Start);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    sample.start = i;
                }
            }

            var forward = BuildForwardPath(ref sample);
            var reverse = BuildReversePath(ref sample);
            // The chord is the first edge's direction vector, and MeasureAlignment scores each
            // walk against it. On a tie the forward walk is kept.
            sample.chord = (edges[0].End.Item1 - edges[0].Start.Item1, edges[0].End.Item2 - edges[0].Start.Item2);
            return MeasureAlignment(forward, ref sample) >= MeasureAlignment(reverse, ref sample) ? forward : reverse;
        }

        /// <summary>
        /// Draws the marks for one straight segment. Segments of 0.1 mm or less are ignored.
        /// Micro-link mode hands the whole segment to AddMicroLinkCurve with no end gap. Otherwise
        /// a short line is drawn inward from each end.
        /// </summary>
        private static void AddSegmentMarks(VGCorelHost host, string layer, List<Shape> marks, (double, double) start, (double, double) end, bool useMicroLink, double segmentLengthMm, double gapMm)
        {
            double length = GetDistance(start, end);
            if (length <= 0.1)
                return;

            if (useMicroLink)
            {
                AddMicroLinkCurve(host, layer, marks, start, end, segmentLengthMm, gapMm, 0d);
                return;
            }

            // Each mark is at most 10 mm and at most half the segment. For a 12 mm segment the two
            // 6 mm marks meet in the middle. For a 50 mm segment each end gets 10 mm and 30 mm
            // stays unmarked.
            double markLength = Math.Min(10d, length / 2d);
            double dx = (end.Item1 - start.Item1) / length;
            double dy = (end.Item2 - start.Item2) / length;
            Shape first = host.AddMarkLine(layer, start, (start.Item1 + dx * markLength, start.Item2 + dy * markLength), (255, 0, 0), 1d);
            Shape second = host.AddMarkLine(layer, (end.Item1 - dx * markLength, end.Item2 - dy * markLength), end, (255, 0, 0), 1d);
            if (first != null)
                marks.Add(first);
            if (second != null)
                marks.Add(second);
        }

        /// <summary>
        /// Draws a closed four-point outline whose right side spans the full height and whose left
        /// side is shortened by the two offsets. For x=0, y=0, width 5, height 20, topOffset 2 and
        /// bottomOffset 3, the points are (0,3), (5,0), (5,20) and (0,18). The created shape is not
        /// returned.
        /// </summary>
        private static void CreateNotchOutline(VGCorelHost host, string layer, double x, double y, double width, double height, double topOffset, double bottomOffset)
        {
            var points = new List<(double, double)>
            {
                (x, y + bottomOffset),
                (x + width, y),
                (x + width, y + height),
                (x, y + height - topOffset)
            };
            host.CreatePolyline(layer, points, true, Strings.TextResource145());
        }

        /// <summary>
        /// Activation is checked before the dialog opens. The dialog starts from 15, 5 and 5 mm. It
        /// is owned by the bend dialog when one exists, otherwise by the window hosting this
        /// control. Cancelling does nothing.
        /// </summary>
        private void ShowWeldMarkDialog()
        {
            if (!RefreshActivationState())
                return;

            var dlg = new WeldMarkDialog(15d, 5d, 5d) { Owner = _bendDlg ?? Window.GetWindow(this) };
            if (dlg.ShowDialog() != true)
                return;

            RunWeldMarking(dlg.UseMicroLink, dlg.SegmentLengthMm, dlg.GapMm, dlg.EndGapMm);
        }

        /// <summary>
        /// Each failure before the undo scope opens writes a message to TitleText and stops, so
        /// nothing in the document is touched until a connection, a selection and its shapes have
        /// all been read.
        /// </summary>
        private void RunWeldMarking(bool useMicroLink, double segmentLengthMm = 15d, double gapMm = 5d, double endGapMm = 5d)
        {
            if (!RefreshActivationState())
                return;

            try
            {
                // The connection is made lazily, because OnLoaded may have cleared _app when no
                // valid document was open.
                if (_app == null)
                    _app = AddonGlobals.Connect();
            }
            catch (Exception ex)
            {
                TitleText.Text = Strings.TextResource193() + ex.Message;
                return;
            }
            if (_app == null)
            {
                TitleText.Text = Strings.TextResource194();
                return;
            }

            Shape selection;
            try
            {
                selection = _app.ActiveSelection;
            }
            catch (Exception ex)
            {
                TitleText.Text = Strings.TextResource259() + ex.Message;
                return;
            }
            if (selection == null || selection.Shapes == null || selection.Shapes.Count < 1)
            {
                TitleText.Text = Strings.TextResource260();
                return;
            }

            var shapes = new List<Shape>();
            try
            {
                // COM shape collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= selection.Shapes.Count; i++)
                    shapes.Add(selection.Shapes[i]);
            }
            catch (Exception ex)
            {
                TitleText.Text = Strings.TextResource261() + ex.Message;
                return;
            }

            try
            {
                var context = new ShapeQueries();
                context.host = new VGCorelHost(_app);
                // Everything from here on, including layer creation, ungrouping, curve conversion,
                // marks, welding and grouping, happens inside one undo scope. A single undo
                // reverts the whole run, including early returns taken inside it.
                using (context.host.BeginUndoScope(Strings.TextResource262()))
                {
                    string layer = context.host.EnsureLayer(Strings.TextResource263());
                    context.host.TryClearSelection();
                    // Flattening ungroups selected groups, so the parts can be welded and
                    // regrouped individually.
                    shapes = FlattenShapes(shapes);

                    foreach (var shape in shapes)
                    {
                        try
                        {
                            // Conversion errors are ignored. A shape that stays non-curve remains
                            // in the list and is then judged by HasClosedArea like any other.
                            if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrCurveShape)
                                shape.ConvertToCurves();
                        }
                        catch
                        {
                        }
                    }

                    // Only shapes with a closed area take part in joint finding and welding. The
                    // rest are carried along untouched and regrouped with the result at the end.
                    var parts = shapes.Where(context.HasClosedArea).ToList();
                    var others = shapes.Except(parts).ToList();
                    // Welding needs at least two closed parts. With fewer, the run stops after the
                    // layer and any ungrouping have already been applied.
                    if (parts.Count < 2)
                    {
                        TitleText.Text = Strings.TextResource264();
                        return;
                    }

                    // The progress total is one item per part plus one final item for drawing
                    // marks, welding and grouping.
                    using (var progress = new BatchProgress(_bendDlg ?? Window.GetWindow(this), parts.Count + 1, Strings.TextResource265()))
                    {
                        // The same 0.1 mm tolerance is used for edge overlap, bounding-box
                        // contact, joint merging and discarding tiny joints.
                        double tolerance = 0.1;
                        var joints = new List<((double, double), (double, double))>();
                        var bounds = parts.Select(context.ShapeBoundsMm).ToList();
                        var edges = parts.Select(context.ShapeEdges).ToList();

                        for (int i = 0; i < parts.Count; i++)
                        {
                            if (progress.StopRequested)
                                break;

                            progress.StartItem(string.Format(Strings.TextResource266(), i + 1, parts.Count));
                            progress.ReportProgress(25d, Strings.TextResource267());

                            // Every unordered pair (i, j) with j > i is tested once, so n parts
                            // cost n(n-1)/2 pair checks, each comparing all edges of one part
                            // against all edges of the other.
                            for (int j = i + 1; j < parts.Count; j++)
                            {
                                try
                                {
                                    int before = joints.Count;
                                    foreach (var edgeA in edges[i])
                                    {
                                        foreach (var edgeB in edges[j])
                                        {
                                            var overlap = SegmentMerger.IntersectCollinearEdges(edgeA, edgeB, tolerance);
                                            if (overlap.HasValue)
                                                joints.Add(overlap.Value);
                                        }
                                    }
                                    // The bounding-box fallback below runs only when the pair
                                    // shared no collinear edge overlap.
                                    if (joints.Count != before)
                                        continue;

                                    // Item1 and Item3 are used as the horizontal extent and Item2
                                    // and Item4 as the vertical extent. A box edge within
                                    // tolerance of the facing edge of the other box forms a joint
                                    // along their overlap. For example, a's Item4 is 50 and b's
                                    // Item2 is 50.05, with x ranges 0–30 and 10–40, which gives
                                    // the joint (10,50)–(30,50).
                                    var a = bounds[i];
                                    var b = bounds[j];
                                    if (Math.Abs(a.Item4 - b.Item2) < tolerance)
                                    {
                                        double x0 = Math.Max(a.Item1, b.Item1);
                                        double x1 = Math.Min(a.Item3, b.Item3);
                                        if (x1 - x0 > tolerance)
                                            joints.Add(((x0, a.Item4), (x1, a.Item4)));
                                    }
                                    if (Math.Abs(a.Item2 - b.Item4) < tolerance)
                                    {
                                        double x0 = Math.Max(a.Item1, b.Item1);
                                        double x1 = Math.Min(a.Item3, b.Item3);
                                        if (x1 - x0 > tolerance)
                                            joints.Add(((x0, a.Item2), (x1, a.Item2)));
                                    }
                                    if (Math.Abs(a.Item3 - b.Item1) < tolerance)
                                    {
                                        double y0 = Math.Max(a.Item2, b.Item2);
                                        double y1 = Math.Min(a.Item4, b.Item4);
                                        if (y1 - y0 > tolerance)
                                            joints.Add(((a.Item3, y0), (a.Item3, y1)));
                                    }
                                    if (Math.Abs(a.Item1 - b.Item3) < tolerance)
                                    {
                                        double y0 = Math.Max(a.Item2, b.Item2);
                                        double y1 = Math.Min(a.Item4, b.Item4);
                                        if (y1 - y0 > tolerance)
                                            joints.Add(((a.Item1, y0), (a.Item1, y1)));
                                    }
                                }
                                catch
                                {
                                }
                            }

                            progress.FinishItem();
                        }

                        // Joints are merged before drawing, so the joint count shown in the result
                        // is of merged segments.
                        joints = SegmentMerger.MergeSegments(joints, tolerance);
                        var marks = new List<Shape>();
                        // A stop during the pair loop ends the run here, before any marks are
                        // drawn or any welding happens.
                        if (progress.StopRequested)
                        {
                            TitleText.Text = Strings.TextResource268();
                            return;
                        }

                        progress.StartItem(Strings.TextResource269());
                        foreach (var joint in joints)
                        {
                            double dxTotal = joint.Item2.Item1 - joint.Item1.Item1;
                            double dyTotal = joint.Item2.Item2 - joint.Item1.Item2;
                            double length = Math.Sqrt(dxTotal * dxTotal + dyTotal * dyTotal);
                            // Merged joints no longer than the tolerance get no mark.
                            if (length <= tolerance)
                                continue;

                            // This branch repeats AddSegmentMarks. The difference is that
                            // micro-link mode passes the dialog's end gap, whereas AddSegmentMarks
                            // always passes 0.
                            if (useMicroLink)
                            {
                                AddMicroLinkCurve(context.host, layer, marks, joint.Item1, joint.Item2, segmentLengthMm, gapMm, endGapMm);
                            }
                            else
                            {
                                double markLength = Math.Min(10d, length / 2d);
                                double dx = dxTotal / length;
                                double dy = dyTotal / length;
                                Shape first = context.host.AddMarkLine(layer, (joint.Item1.Item1, joint.Item1.Item2), (joint.Item1.Item1 + dx * markLength, joint.Item1.Item2 + dy * markLength), (255, 0, 0), 1d);
                                Shape second = context.host.AddMarkLine(layer, (joint.Item2.Item1 - dx * markLength, joint.Item2.Item2 - dy * markLength), (joint.Item2.Item1, joint.Item2.Item2), (255, 0, 0), 1d);
                                if (first != null)
                                    marks.Add(first);
                                if (second != null)
                                    marks.Add(second);
                            }
                        }

                        progress.ReportProgress(75d, Strings.TextResource270());
                        // Only the closed parts are welded. The others list and the marks are kept
                        // as separate shapes.
                        Shape welded = context.host.WeldShapes(parts.ToArray());
                        context.host.TryClearSelection();

                        var groupItems = new List<Shape>();
                        if (welded != null)
                            groupItems.Add(welded);
                        groupItems.AddRange(others);
                        groupItems.AddRange(marks);
                        // A group is formed only when there are at least two items. A lone welded
                        // shape is left ungrouped.
                        if (groupItems.Count > 1)
                        {
                            if (welded != null)
                            {
                                try
                                {
                                    // Sending the welded outline to the back keeps the marks and
                                    // the other shapes stacked above it within the group. A
                                    // failure here is ignored.
                                    welded.OrderToBack();
                                }
                                catch
                                {
                                }
                            }
                            context.host.GroupShapesBySelection(groupItems.ToArray());
                        }

                        progress.FinishItem();
                        context.host.Refresh();
                        // When stopped, zero successes are logged and shown. The formatted summary
                        // receives the part count, the merged joint count and the count of
                        // non-closed shapes.
                        LogStatistics(Strings.TextResource271(), progress.StopRequested ? 0 : parts.Count, 0, progress.StopRequested);
                        ShowResult(progress.StopRequested ? 0 : parts.Count, 0, 0,
                            progress.StopRequested
                                ? Strings.TextResource268()
                                : string.Format(Strings.TextResource272(), parts.Count, joints.Count, others.Count));
                    }
                }
            }
            catch (Exception ex)
            {
                LogAndShowError(Strings.TextResource271(), Strings.TextResource273(), ex);
            }
        }

        /// <summary>
        /// Returns true when the shape is a curve with a closed sub-path and its whole polyline
        /// encloses more than 0.01 square millimetres in absolute signed area. The check returns on
        /// the first closed sub-path it finds. Any COM error, a null shape or a non-curve shape
        /// gives false.
        /// </summary>
        private static bool HasClosedSubPath(VGCorelHost host, Shape shape)
        {
            try
            {
                if (shape == null || shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrCurveShape || shape.Curve?.SubPaths == null)
                    return false;

                for (int i = 1; i <= shape.Curve.SubPaths.Count; i++)
                {
                    try
                    {
                        if (shape.Curve.SubPaths[i].Closed)
                            return Math.Abs(CalculateSignedArea(host.GetShapePolylineMm(shape).ToList())) > 0.01;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Computes the shoelace signed area. A closing point that repeats the first within 1e-6 is
        /// dropped, and fewer than 3 distinct points give 0. For the square (0,0), (10,0), (10,10),
        /// (0,10) the cross terms sum to 200, so the result is 100. Reversing the point order makes
        /// it −100.
        /// </summary>
        private static double CalculateSignedArea(IReadOnlyList<(double, double)> points)
        {
            if (points == null || points.Count < 3)
                return 0d;

            int count = points.Count;
            var first = points[0];
            var last = points[count - 1];
            if (Math.Abs(first.Item1 - last.Item1) <= 1e-06 && Math.Abs(first.Item2 - last.Item2) <= 1e-06)
                count--;
            if (count < 3)
                return 0d;

            double sum = 0d;
            for (int i = 0; i < count; i++)
            {
                // The modulo wraps the last point back to the first, closing the polygon without a
                // repeated point.
                int next = (i + 1) % count;
                sum += points[i].Item1 * points[next].Item2 - points[next].Item1 * points[i].Item2;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Expands groups into their leaf shapes and skips guidelines and nulls. Each group is
        /// ungrouped after its leaves are collected, so the leaves stand alone in the document. If
        /// reading or ungrouping a shape throws, the shape itself is kept as-is.
        /// </summary>
        private static List<Shape> FlattenShapes(IEnumerable<Shape> shapes)
        {
            var result = new List<Shape>();
            foreach (var shape in shapes)
            {
                if (shape == null)
                    continue;
                try
                {
                    if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGuidelineShape)
                        continue;
                    if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                    {
                        result.Add(shape);
                        continue;
                    }
                    CollectLeafShapes(shape, result);
                    shape.UngroupAll();
                }
                catch
                {
                    result.Add(shape);
                }
            }
            // The final filter drops anything still classed as a group. Distinct removes a shape
            // that was reached twice, for example when it was selected both on its own and inside
            // a selected group.
            return result.Where(ShapeTypeFilter.Instance.IsNonGroupShape).Distinct().ToList();
        }

        /// <summary>
        /// Recursively adds every non-group, non-guideline descendant to target. An error partway
        /// through leaves whatever was already collected and silently skips the rest of that
        /// branch.
        /// </summary>
        private static void CollectLeafShapes(Shape shape, ICollection<Shape> target)
        {
            if (shape == null)
                return;
            try
            {
                if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                {
                    if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrGuidelineShape)
                        target.Add(shape);
                    return;
                }
                var children = shape.Shapes;
                for (int i = 1; i <= children.Count; i++)
                    CollectLeafShapes(children[i], target);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists each segment of every sub-path as a start/end pair in millimetres. Only node
        /// positions are read, so a curved segment is recorded as its straight chord. A shape
        /// without a curve yields an empty list.
        /// </summary>
        private static List<((double, double), (double, double))> GetSegmentPairs(Shape shape, VGCorelHost host)
        {
            var pairs = new List<((double, double), (double, double))>();
            if (shape?.Curve == null)
                return pairs;

            var subPaths = shape.Curve.SubPaths;
            for (int i = 1; i <= subPaths.Count; i++)
            {
                var segments = subPaths[i].Segments;
                for (int k = 1; k <= segments.Count; k++)
                {
                    var segment = segments[k];
                    (double, double) start = (host.DocUnitToMm(segment.StartNode.PositionX), host.DocUnitToMm(segment.StartNode.PositionY));
                    (double, double) end = (host.DocUnitToMm(segment.EndNode.PositionX), host.DocUnitToMm(segment.EndNode.PositionY));
                    pairs.Add((start, end));
                }
            }
            return pairs;
        }

        /// <summary>
        /// If the XAML fails to load, the error text is shown in the title. The Loaded handler is
        /// attached either way, so connection and activation checks still run.
        /// </summary>
        public DockerUI()
        {
            try { InitializeComponent(); }
            catch (Exception ex) { TitleText.Text = Strings.TextResource274() + ex.Message; }
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Storing the host application here lets OnLoaded skip its own connection attempt.
        /// </summary>
        public DockerUI(Corel.Interop.VGCore.Application app)
            : this()
        {
            _app = app;
        }

        /// <summary>
        /// Connects if needed and checks that a document is active. If the check fails, _app is
        /// cleared so later commands reconnect instead of using a bad handle. Theme, activation
        /// state, button states and the connectivity timer are then set up whether or not
        /// connection succeeded. The account dialog opens only when not activated.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string statusText;
                if (_app != null)
                    statusText = Strings.TextResource275();
                else
                    AddonGlobals.TryConnect(out _app, out statusText);

                DiagnosticLog.WriteLog(Strings.TextResource276(), string.Format(Strings.TextResource277(), _app != null, statusText));
                string initErr = string.Empty;
                if (_app != null && !AppValidator.TryCheckActiveDocument(_app, out initErr))
                {
                    TitleText.Text = initErr;
                    DiagnosticLog.WriteLog(Strings.TextResource278(), Strings.TextResource279() + initErr);
                    _app = null;
                }
                else if (_app != null)
                    DiagnosticLog.WriteLog(Strings.TextResource278(), initErr);
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLog(Strings.TextResource276(), string.Format(Strings.TextResource280(), ex));
                TitleText.Text = Strings.TextResource281() + ex.Message;
            }

            RefreshState();
            _isActivated = Activation.IsActivated();

            UpdateButtonStates();
            UpdateActivationTooltip();
            StartConnectivityTimer();

            if (!_isActivated)
                ShowAccountDialog();
        }

        private void RefreshState()
        {
            ApplyThemeColors();
        }

        /// <summary>
        /// Shows msg and a list of only the non-zero counts, joined by a separator. The title shows
        /// msg alone when there are no counts, or msg with the counts appended otherwise. Failure
        /// takes precedence over warning, and warning over success, when choosing the icon, text
        /// colour and bar colours.
        /// </summary>
        private void ShowResult(int success, int warned, int failed, string msg)
        {
            ResultText.Text = msg;
            var parts = new List<string>();
            if (success > 0) parts.Add(string.Format(Strings.TextResource282(), success));
            if (warned > 0) parts.Add(string.Format(Strings.TextResource283(), warned));
            if (failed > 0) parts.Add(string.Format(Strings.TextResource284(), failed));
            ResultCounts.Text = string.Join(Strings.TextResource285(), parts);

            TitleText.Text = string.IsNullOrWhiteSpace(ResultCounts.Text)
                ? msg
                : msg + Strings.TextResource286() + ResultCounts.Text + Strings.TextResource287();

            bool hasFail = failed > 0;
            bool isWarn = warned > 0;
            // FindResource results that are not SolidColorBrush fall back to fixed colours built
            // here.
            var successBrush = (FindResource(Strings.TextResource288()) as SolidColorBrush) ?? new SolidColorBrush(Color.FromRgb(0x16, 0xa3, 0x4a));
            var successBg = (FindResource(Strings.TextResource289()) as SolidColorBrush) ?? new SolidColorBrush(Color.FromRgb(0xe6, 0xf6, 0xec));
            var warnBrush = (FindResource(Strings.TextResource290()) as SolidColorBrush) ?? new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b));
            var warnBg = (FindResource(Strings.TextResource291()) as SolidColorBrush) ?? new SolidColorBrush(Color.FromRgb(0xfe, 0xf3, 0xdc));
            var errBrush = (FindResource(Strings.TextResource292()) as SolidColorBrush) ?? new SolidColorBrush(Color.FromRgb(0xdc, 0x26, 0x26));
            var errBg = (FindResource(Strings.TextResource293()) as SolidColorBrush) ?? new SolidColorBrush(Color.FromRgb(0xfd, 0xeb, 0xeb));

            ResultIcon.Text = hasFail ? Strings.TextResource295() : Strings.TextResource294();
            ResultIcon.Foreground = hasFail ? errBrush : (isWarn ? warnBrush : successBrush);
            ResultText.Foreground = hasFail ? errBrush : (isWarn ? warnBrush : successBrush);
            ResultBar.Background = hasFail ? errBg : (isWarn ? warnBg : successBg);
            ResultBar.BorderBrush = hasFail ? errBrush : (isWarn ? warnBrush : successBrush);

            ResultBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Any message passed here is shown with one failure and no successes or warnings, so the
        /// bar always takes the error styling.
        /// </summary>
        private void ShowError(string msg)
        {
            ShowResult(0, 0, 1, msg);
        }
    }
}
