/*
 * Turns each selected shape in the active Corel document into a base-fold layout. The layout is
 * the shape's outline mirrored across a strip as tall as the sheet thickness, with optional hooks,
 * end flanges and end marks. RunBaseFold copies the selection into a list and reads hook width,
 * chamfer and thickness from a dialog. For each shape it reads the outline points and segments
 * through VGCorelHost, picks the top, bottom and bend edges with the static helpers, draws and
 * welds the parts on one layer, then deletes the source shape. The whole batch runs inside one
 * undo scope and a progress window that can stop it between shapes. Failed shapes are counted and
 * logged, and the title text reports the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using SheetMetal.Core.Bending;
using Support;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Source of ActiveSelection for the batch and the application handed to each VGCorelHost.
        /// </summary>
        private Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// When not null, used as the owner window for the base-fold dialog and the progress window
        /// instead of the window that hosts this control.
        /// </summary>
        private BendModeDialog _bendDlg;
        private bool _isActivated = false;
        private DispatcherTimer _connectivityTimer;
        private System.Windows.Media.Color? _lastThemeBackground;

        /// <summary>
        /// Draws one link curve between two points in blue (0, 0, 255) with a width argument of
        /// 1.0, and adds it to target only when the host returns a shape.
        /// </summary>
        private static void AddMicroLinkCurve(VGCorelHost host, string layer,
            System.Collections.Generic.List<Shape> target, (double X, double Y) start, (double X, double Y) end,
            double length = 15.0, double width = 5.0, double offset = 5.0)
        {
            Shape curve = host.CreateMicroLinkCurve(layer, start, end, length, width, offset, new ValueTuple<int, int, int>(0, 0, 255), 1.0);
            if (curve != null) target.Add(curve);
        }

        /// <summary>
        /// Stops quietly when activation fails, otherwise runs the shared selection routine in the
        /// four-sided promo mode.
        /// </summary>
        private void StartPromoBar()
        {
            if (!RefreshActivationState()) return;
            ProcessSelection(BendMode.PromoFourSides, true);
        }

        /// <summary>
        /// Activation and connection are checked before the selection is read, so the dialog never
        /// opens without a usable application.
        /// </summary>
        private void RunBaseFold()
        {
            if (!RefreshActivationState()) return;
            if (!EnsureConnected()) return;

            var sel = _app.ActiveSelection;
            // An empty or missing selection only sets the title message and returns before any
            // dialog or undo scope is opened.
            if (sel == null || sel.Shapes == null || sel.Shapes.Count < 1)
            {
                this.TitleText.Text = Localization.StringTable.TextResource139(); return;
            }

            var selected = new System.Collections.Generic.List<Shape>();
            // The selection collection is indexed from 1. The shapes are copied into a list
            // because the loop below deletes each source shape, and the list stays fixed while
            // that happens.
            for (int i = 1; i <= sel.Shapes.Count; i++)
                selected.Add(sel.Shapes[i]);

            // Dialog values are read only after it returns true, and Cancel leaves the document
            // untouched.
            var dlg = new BaseFoldDialog { Owner = _bendDlg ?? System.Windows.Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            double hookMm = dlg.HookWidthMm;
            bool chamferOn = dlg.ChamferEnabled;
            double thicknessMm = dlg.BendThicknessMm;

            try
            {
                var host = new VGCorelHost(_app);
                string layer = host.EnsureLayer(Localization.StringTable.TextResource140());
                host.TryClearSelection();

                // One undo scope wraps the whole batch, so a single undo removes everything drawn
                // for every shape.
                using (host.BeginUndoScope(Localization.StringTable.TextResource141()))
                {
                    int succeeded = 0;
                    int failed = 0;
                    using (var progress = new BatchProgress(_bendDlg ?? System.Windows.Window.GetWindow(this), selected.Count, Localization.StringTable.TextResource142()))
                    {
                        for (int index = 0; index < selected.Count; index++)
                        {
                            // A stop request is checked before each shape, so the shape in
                            // progress always finishes or fails before the batch ends.
                            if (progress.StopRequested) break;

                            Shape shape = selected[index];
                            progress.StartItem(string.Format(Localization.StringTable.TextResource143(), index + 1, selected.Count));
                            try
                            {
                                progress.ReportProgress(20, Localization.StringTable.TextResource144());
                                if (shape == null) { failed++; continue; }
                                // Conversion errors are swallowed, and a shape that still gives no
                                // usable outline is caught by the point and segment checks that
                                // follow.
                                try { if (shape.Type != cdrShapeType.cdrCurveShape) shape.ConvertToCurves(); } catch { }

                                var outline = host.GetShapePolylineMm(shape).ToList();
                                var segments = host.GetShapeSegmentsMm(shape);
                                // Fewer than three outline points cannot form a closed area, and
                                // without segments no edge can be chosen. Either case counts as a
                                // failure and moves on.
                                if (outline.Count < 3 || segments.Count == 0) { failed++; continue; }
                                var topEdge = SelectEdgeSegment(segments, true);
                                var bottomEdge = SelectEdgeSegment(segments, false);
                                if (topEdge == null || bottomEdge == null) { failed++; continue; }
                                (var topStart, var topEnd) = topEdge.Value; (var bottomStart, var bottomEnd) = bottomEdge.Value;
                                double topLength = GetDistance(topStart, topEnd), bottomLength = GetDistance(bottomStart, bottomEnd);
                                // Edges shorter than 1 mm are rejected, which also keeps
                                // degenerate lines out of the flange and mark steps.
                                if (topLength < 1 || bottomLength < 1) { failed++; continue; }

                                // Mirroring uses y' = 2·axis − y about the middle of the thickness
                                // strip. With topStart.Y = 100 and thickness 2, the axis is 101.
                                // The top edge at 100 maps to 102, the strip's upper side, and a
                                // point at 80 maps to 122, so the mirrored copy sits flipped
                                // directly above the strip.
                                double mirrorAxisY = topStart.Y + thicknessMm / 2.0;
                                double thicknessTopY = topStart.Y + thicknessMm;
                                var mirrored = outline.Select(pt => (pt.Item1, 2.0 * mirrorAxisY - pt.Item2)).ToList();
                                var mirroredBottom = ((bottomStart.X, 2.0 * mirrorAxisY - bottomStart.Y), (bottomEnd.X, 2.0 * mirrorAxisY - bottomEnd.Y));
                                // Each fallback keeps a usable line when FindEdgeLine finds no
                                // span. The mirrored image of the bottom edge becomes the top of
                                // the mirrored copy.
                                var outlineBottom = FindEdgeLine(outline, false) ?? bottomEdge.Value;
                                var mirroredTop = FindEdgeLine(mirrored, true) ?? mirroredBottom;

                                var outlineShape = host.CreatePolyline(layer, outline, true, Localization.StringTable.TextResource145());
                                var mirroredShape = host.CreatePolyline(layer, mirrored, true, Localization.StringTable.TextResource145());
                                // The strip spans the top edge's X range from topStart.Y up to
                                // thicknessTopY, joining the outline to its mirror image.
                                double stripLeft = Math.Min(topStart.X, topEnd.X), stripRight = Math.Max(topStart.X, topEnd.X);
                                var stripShape = host.CreatePolyline(layer, new List<(double, double)>
                                {
                                    (stripLeft, topStart.Y), (stripRight, topStart.Y), (stripRight, thicknessTopY), (stripLeft, thicknessTopY)
                                }, true, Localization.StringTable.TextResource145());
                                // The upper hook sits on the highest line of the mirrored copy and
                                // the lower hook on the lowest line of the original outline.
                                double upperHookY = Math.Max(mirroredTop.Start.Y, mirroredTop.End.Y);
                                double upperLeft = Math.Min(mirroredTop.Start.X, mirroredTop.End.X), upperRight = Math.Max(mirroredTop.Start.X, mirroredTop.End.X);
                                double lowerHookY = Math.Min(outlineBottom.Start.Y, outlineBottom.End.Y);
                                double lowerLeft = Math.Min(outlineBottom.Start.X, outlineBottom.End.X), lowerRight = Math.Max(outlineBottom.Start.X, outlineBottom.End.X);
                                Shape upperHook = null, lowerHook = null;
                                // With a hook width of zero or less, both hooks stay null and the
                                // hook end marks below are skipped.
                                if (hookMm > 0)
                                {
                                    // Chamfer is capped at half the edge width. A hook width of 10
                                    // on a 12 mm edge gives a chamfer of 6.
                                    var upperChamfer = chamferOn ? Math.Min(hookMm, (upperRight - upperLeft) / 2.0) : 0.0;
                                    var upperPoints = BuildFlangePolygon(upperLeft, upperRight, upperHookY, hookMm, true, upperChamfer);
                                    upperHook = host.CreatePolyline(layer, upperPoints, true, Localization.StringTable.TextResource145()); host.SetOutline(upperHook, Localization.StringTable.TextResource145(), 1.0, new ValueTuple<int, int, int>(0, 0, 0));
                                    var lowerChamfer = chamferOn ? Math.Min(hookMm, (lowerRight - lowerLeft) / 2.0) : 0.0;
                                    var lowerPoints = BuildFlangePolygon(lowerLeft, lowerRight, lowerHookY, hookMm, false, lowerChamfer);
                                    lowerHook = host.CreatePolyline(layer, lowerPoints, true, Localization.StringTable.TextResource145()); host.SetOutline(lowerHook, Localization.StringTable.TextResource145(), 1.0, new ValueTuple<int, int, int>(0, 0, 0));
                                }

                                // SelectBendSegment with false gives the first candidate and with
                                // true the last, so the two flanges come from opposite ends of the
                                // sorted candidates.
                                var firstBend = SelectBendSegment(segments, false);
                                var lastBend = SelectBendSegment(segments, true);
                                // The flange allowance is never less than 20, and a thicker sheet
                                // raises it to the thickness.
                                double allowance = Math.Max(20.0, thicknessMm);
                                // When no bend segment is found, a tuple with a null first item
                                // stands in, and every later step checks Item1 before using that
                                // flange.
                                var firstFlange = firstBend.HasValue ? DrawFlangeOutline(host, layer, firstBend.Value, allowance, thicknessMm, hookMm, true, chamferOn) : (null, null, null, 0, 0, 0, 0, 0.0);
                                var lastFlange = lastBend.HasValue ? DrawFlangeOutline(host, layer, lastBend.Value, allowance, thicknessMm, hookMm, false, chamferOn) : (null, null, null, 0, 0, 0, 0, 0.0);
                                var mainMarks = new System.Collections.Generic.List<Shape>();
                                AddEndMarkLines(host, layer, mainMarks, topStart, topEnd);
                                AddEndMarkLines(host, layer, mainMarks, (topStart.X, thicknessTopY), (topEnd.X, thicknessTopY));
                                if (hookMm > 0) { AddEndMarkLines(host, layer, mainMarks, outlineBottom.Start, outlineBottom.End); AddEndMarkLines(host, layer, mainMarks, mirroredTop.Start, mirroredTop.End); }
                                var firstMarks = new System.Collections.Generic.List<Shape>();
                                if (firstFlange.Item1 != null) AddEndMarkLines(host, layer, firstMarks, (firstFlange.Item4, firstFlange.Item6), (firstFlange.Item4, firstFlange.Item7));
                                var lastMarks = new System.Collections.Generic.List<Shape>();
                                if (lastFlange.Item1 != null) AddEndMarkLines(host, layer, lastMarks, (lastFlange.Item5, lastFlange.Item6), (lastFlange.Item5, lastFlange.Item7));
                                // The outline, strip, mirror and hooks are welded into one body.
                                // The marks are kept separate and grouped with it afterwards.
                                var mainParts = new Shape[] { outlineShape, stripShape, mirroredShape, lowerHook, upperHook };
                                var mainShape = host.WeldShapes(mainParts);
                                var firstShape = firstFlange.Item1 == null ? null : host.WeldShapes(new Shape[] { firstFlange.Item1, firstFlange.Item2 });
                                var lastShape = lastFlange.Item1 == null ? null : host.WeldShapes(new Shape[] { lastFlange.Item1, lastFlange.Item2 });
                                GroupShapesToBack(host, mainShape, mainMarks); GroupShapesToBack(host, firstShape, firstMarks); GroupShapesToBack(host, lastShape, lastMarks);
                                progress.ReportProgress(90, Localization.StringTable.TextResource146());

                                // The source shape is removed only after its layout is built. A
                                // delete error is ignored and the shape still counts as a success.
                                try { shape.Delete(); } catch { }
                                succeeded++;
                                progress.FinishItem();
                            }
                            catch (Exception ex)
                            {
                                failed++;
                                DiagnosticLog.WriteLog(Localization.StringTable.TextResource147(), string.Format(Localization.StringTable.TextResource148(), index, ex.Message));
                                TitleText.Text = Localization.StringTable.TextResource149() + ex.Message;
                            }
                        }

                        // The title reports a stop with the success count, full success, or
                        // successes and failures, in that order of precedence.
                        host.Refresh();
                        LogStatistics(Localization.StringTable.TextResource150(), succeeded, failed, progress.StopRequested);
                        TitleText.Text = progress.StopRequested ? string.Format(Localization.StringTable.TextResource153(), succeeded) : (failed == 0 ? string.Format(Localization.StringTable.TextResource152(), succeeded) : string.Format(Localization.StringTable.TextResource151(), succeeded, failed));
                    }
                }
            }
            catch (Exception ex)
            {
                LogAndShowError(Localization.StringTable.TextResource150(), Localization.StringTable.TextResource154(), ex);
            }
        }

        /// <summary>
        /// Each segment is (start, end, flag). Only segments with the flag set are considered, and
        /// a near-horizontal test of under 1 mm in Y picks the candidates.
        /// </summary>
        private static ((double X, double Y) Start, (double X, double Y) End)? SelectEdgeSegment(System.Collections.Generic.List<((double, double), (double, double), bool)> segments, bool top)
        {
            // Keeps only straight segments (Item3) whose ends differ by under 1 mm in Y, sorted by
            // mid Y from largest to smallest. The top edge is therefore the highest
            // near-horizontal line and the bottom edge the lowest.
            var filtered = segments.Where(s => s.Item3).Where(s => Math.Abs(s.Item2.Item2 - s.Item1.Item2) < 1.0)
                .OrderByDescending(s => (s.Item1.Item2 + s.Item2.Item2) / 2.0).ToList();
            // Reversing puts the smallest mid Y first, so the bottom edge is the lowest
            // candidate; the list must be sorted before this step for that to hold.
            if (!top) filtered.Reverse();
            // With no candidate the caller gets null and counts the shape as failed.
            if (filtered.Count == 0) return null;
            var best = filtered[0];
            return (best.Item1, best.Item2);
        }

        /// <summary>
        /// Finds the horizontal extent of the points at the highest (top) or lowest Y. For example,
        /// bottom points (0,0), (50,0.4), (50,30) and (0,30) give extreme Y 0 and keep the first
        /// two, returning (0,0.2) to (50,0.2) at their average Y.
        /// </summary>
        private static ((double X, double Y) Start, (double X, double Y) End)? FindEdgeLine(IReadOnlyList<(double X, double Y)> points, bool top)
        {
            if (points == null || points.Count < 2) return null;
            double extremeY = top ? points.Max(p => p.Y) : points.Min(p => p.Y);
            var filtered = points.Where(p => Math.Abs(p.Y - extremeY) < 1.0).ToList();
            // If only one point lies within 1 mm of the extreme, the two points closest to it are
            // used instead.
            if (filtered.Count < 2)
                filtered = points.OrderBy(p => Math.Abs(p.Y - extremeY)).Take(2).ToList();
            double minX = filtered.Min(p => p.X);
            double maxX = filtered.Max(p => p.X);
            // A span narrower than 1 mm is treated as no edge.
            if (maxX - minX < 1.0) return null;
            double sharedY = filtered.Average(p => p.Y);
            return ((minX, sharedY), (maxX, sharedY));
        }

        /// <summary>
        /// The first choice is flagged near-horizontal segments ordered by mid X.
        /// </summary>
        private static ((double X, double Y) Start, (double X, double Y) End)? SelectBendSegment(System.Collections.Generic.List<((double, double), (double, double), bool)> segments, bool top)
        {
            var filtered = segments.Where(s => s.Item3).Where(s => Math.Abs(s.Item1.Item2 - s.Item2.Item2) < 1.0)
                .OrderBy(s => (s.Item1.Item1 + s.Item2.Item1) / 2.0).ToList();
            // When none exist, the fallback takes unflagged segments whose X ends differ by under
            // 1 mm, ordered by mid Y.
            if (filtered.Count == 0)
            {
                filtered = segments.Where(s => !s.Item3).Where(s => Math.Abs(s.Item1.Item1 - s.Item2.Item1) < 1.0)
                    .OrderBy(s => (s.Item1.Item2 + s.Item2.Item2) / 2.0).ToList();
            }
            if (filtered.Count == 0) return null;
            // top picks the last entry in the order (largest mid X or Y) and otherwise the first
            // (smallest).
            var best = top ? filtered[filtered.Count - 1] : filtered[0];
            return (best.Item1, best.Item2);
        }

        /// <summary>
        /// Builds a body band offset from an edge and, when hookLength is positive, a hook beyond
        /// it plus end marks. All shapes come back in one list, and nothing is grouped.
        /// </summary>
        private static System.Collections.Generic.List<Shape> CreateFlangeShapes(
            VGCorelHost host, string layer,
            (double X, double Y) edgeStart, (double X, double Y) edgeEnd,
            double offset, double depth, double hookLength, bool chamferOn, (double X, double Y) referencePoint)
        {
            var shapes = new System.Collections.Generic.List<Shape>();
            double dx = edgeEnd.X - edgeStart.X;
            double dy = edgeEnd.Y - edgeStart.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // An edge under 1 mm returns an empty list, which also avoids dividing by a near-zero
            // length.
            if (length < 1.0) return shapes;
            double ux = dx / length, uy = dy / length;
            // The normal is the edge direction turned 90° counter-clockwise.
            double nx = -uy;
            double ny = ux;
            double midX = (edgeStart.X + edgeEnd.X) / 2, midY = (edgeStart.Y + edgeEnd.Y) / 2;
            // The normal is flipped when it points toward referencePoint, so the flange grows away
            // from it. For edge (0,0) to (10,0) and reference (5,5), the dot product is 5, which
            // is positive, so the normal becomes (0,−1).
            if ((referencePoint.X - midX) * nx + (referencePoint.Y - midY) * ny > 0) { nx = -nx; ny = -ny; }

            (double, double) pa = (edgeStart.X + nx * offset, edgeStart.Y + ny * offset);
            (double, double) pb = (edgeEnd.X + nx * offset, edgeEnd.Y + ny * offset);
            (double, double) pc = (pa.Item1 + nx * depth, pa.Item2 + ny * depth);
            (double, double) pd = (pb.Item1 + nx * depth, pb.Item2 + ny * depth);

            // 본체 A-B-D-C
            Shape body = host.CreatePolyline(layer, new System.Collections.Generic.List<(double, double)> { pa, pb, pd, pc }, true, Localization.StringTable.TextResource145());
            // Null results from the host are skipped, so the list may hold fewer shapes than were
            // requested.
            if (body != null) shapes.Add(body);

            if (hookLength > 0)
            {
                // Hook chamfer is capped at half the edge length, which is the most that can be
                // trimmed from both ends.
                double hookChamfer = chamferOn ? Math.Min(hookLength, length / 2.0) : 0;
                Shape hook = host.CreatePolyline(layer, BuildHookPoints(pc, pd, nx, ny, hookLength, ux, uy, hookChamfer), true, Localization.StringTable.TextResource145());
                if (hook != null) shapes.Add(hook);

                AddEndMarkLines(host, layer, shapes, pa, pb);
                AddEndMarkLines(host, layer, shapes, pc, pd);
                // The third mark line lies at the hook's outer edge, hookLength beyond pc and pd.
                AddEndMarkLines(host, layer, shapes, (pc.Item1 + nx * hookLength, pc.Item2 + ny * hookLength), (pd.Item1 + nx * hookLength, pd.Item2 + ny * hookLength));
            }
            return shapes;
        }

        /// <summary>
        /// E and F start 0.05 back along the normal from the given edge, so the hook overlaps the
        /// shape it attaches to. G and H lie length units out.
        /// </summary>
        private static System.Collections.Generic.List<(double x, double y)> BuildHookPoints((double X, double Y) start, (double X, double Y) end,
            double nx, double ny, double length, double ux, double uy, double chamfer)
        {
            (double, double) E = (start.X - nx * 0.05, start.Y - ny * 0.05);
            (double, double) F = (end.X - nx * 0.05, end.Y - ny * 0.05);
            (double, double) G = (start.X + nx * length, start.Y + ny * length);
            (double, double) H = (end.X + nx * length, end.Y + ny * length);
            if (chamfer <= 0) return new System.Collections.Generic.List<(double, double)> { E, F, H, G };
            // With chamfer, all four corners move inward along the edge by chamfer, narrowing the
            // hook by twice that amount. A 10 mm edge with chamfer 5 reaches zero width.
            return new System.Collections.Generic.List<(double, double)>
            {
                (E.Item1 + ux * chamfer, E.Item2 + uy * chamfer),
                (F.Item1 - ux * chamfer, F.Item2 - uy * chamfer),
                (H.Item1 - ux * chamfer, H.Item2 - uy * chamfer),
                (G.Item1 + ux * chamfer, G.Item2 + uy * chamfer)
            };
        }

        /// <summary>
        /// Builds a rectangle from left to right and y1 to y2. A positive chamfer trims only one
        /// side: the left side when trimLeft is true, otherwise the right.
        /// </summary>
        private static System.Collections.Generic.List<(double x, double y)> BuildNotchRectangle(double left, double right, double y1, double y2, bool trimLeft, double chamfer)
        {
            if (chamfer <= 0) return new System.Collections.Generic.List<(double, double)> { (left, y1), (right, y1), (right, y2), (left, y2) };
            if (trimLeft) return new System.Collections.Generic.List<(double, double)> { (left + chamfer, y1), (right, y1), (right, y2), (left + chamfer, y2) };
            return new System.Collections.Generic.List<(double, double)> { (left, y1), (right - chamfer, y1), (right - chamfer, y2), (left, y2) };
        }

        /// <summary>
        /// Null entries are dropped first, and an empty or null list does nothing.
        /// </summary>
        private static void GroupAndOrder(VGCorelHost host, System.Collections.Generic.List<Shape> shapes)
        {
            var items = shapes?.Where(s => s != null).ToArray() ?? Array.Empty<Shape>();
            if (items.Length == 0) return;
            // Only the first shape is sent to the back, and an error there is ignored.
            try { items[0].OrderToBack(); } catch { }
            if (items.Length == 1) return;
            // Grouping all shapes at once is tried first, and success returns.
            try { host.GroupShapesBySelection(items); return; } catch { }
            // After a failed full grouping, two shapes have no fallback. With three or more, the
            // first two are grouped and that group is then grouped with the rest, and any error
            // there is ignored.
            if (items.Length < 3) return;
            try
            {
                var firstTwo = items.Take(2).ToArray();
                var firstGroup = host.GroupShapesBySelection(firstTwo);
                if (firstGroup == null) return;
                var rest = new[] { firstGroup }.Concat(items.Skip(2)).ToArray();
                if (rest.Length > 1) host.GroupShapesBySelection(rest);
            }
            catch { }
        }
    }
}
