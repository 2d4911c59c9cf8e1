/*
 * Turns each selected drawing shape into flat sheet-metal layouts, and also starts two batch tasks
 * that are handed off to other classes. Each fold method first copies the active selection into a
 * list and asks a modal dialog for sizes. It then builds new shapes in millimetres on a named
 * layer through a VGCorelHost, groups each outline with its red fold marks, and deletes the source
 * shape once its layout is built. Box and canopy folds run inside one undo scope with a stoppable
 * progress window and count processed and skipped shapes. Base folds mirror the outline across a
 * bend strip and weld the pieces into one outline. Mount holes and part numbering pass the work to
 * MountHoleProcessor and ShapeNumbering and only report the counts they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using SheetMetal.Core;
using Support;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// For each selected shape, builds two flat parts from its bounding box. Part A grows the
        /// box by t along Y on both sides and can put holes in those strips. Part B is placed to
        /// the right, grows the box by t along X on both sides and can put side holes there.
        /// </summary>
        private void CreateBoxFolds()
        {
            // Both guards must pass before _app is used; if either fails, the method returns
            // without touching the document.
            if (!RefreshActivationState())
                return;
            if (!EnsureConnected())
                return;

            Shape sel = _app.ActiveSelection;
            // An empty or missing selection sets the status text and stops before any dialog
            // opens.
            if (sel == null || sel.Shapes == null || sel.Shapes.Count < 1)
            {
                TitleText.Text = Localization.StringTable.TextResource168();
                return;
            }

            List<Shape> selected = new List<Shape>();
            // The shape collection is indexed from 1, so the loop runs from 1 to Count inclusive.
            // The list fixes the set of shapes before the batch deletes any of them.
            for (int i = 1; i <= sel.Shapes.Count; i++) selected.Add(sel.Shapes[i]);

            var dlg = new BoxDialog();
            // The dialog is owned by the bend dialog when one exists, otherwise by the window that
            // hosts this control.
            dlg.Owner = _bendDlg ?? System.Windows.Window.GetWindow(this);
            // ShowDialog returns a nullable bool, and GetValueOrDefault turns null into false.
            // Cancelling ends the method before any layer, undo scope or progress window is
            // created.
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            // All three values are in millimetres. A hole diameter of zero or less turns off that
            // set of holes.
            double t = dlg.ThicknessMm;
            double hole = dlg.HoleDiameterMm;
            double sideHole = dlg.SideHoleDiameterMm;

            try
            {
                // Every coordinate below is in millimetres. DocUnitToMm converts the source's
                // document-unit geometry into millimetres before the host draws.
                var host = new VGCorelHost(_app);
                string layer = host.EnsureLayer(Localization.StringTable.TextResource169());
                host.TryClearSelection();

                // The undo scope is disposed only after the whole batch, the refresh and the
                // status text, so all items share one scope.
                using (host.BeginUndoScope(Localization.StringTable.TextResource170()))
                {
                    int processed = 0, skipped = 0;
                    // StopRequested is checked at the start of each item, so a stop takes effect
                    // between shapes and never in the middle of one.
                    using (var progress = new BatchProgress(_bendDlg ?? System.Windows.Window.GetWindow(this), selected.Count, Localization.StringTable.TextResource171()))
                    {
                        for (int idx = 0; idx < selected.Count; idx++)
                        {
                            if (progress.StopRequested) break;
                            Shape src = selected[idx];
                            // The item label uses a 1-based position, for example 3 of 7, while
                            // the log in the catch below uses the 0-based idx.
                            progress.StartItem(string.Format(Localization.StringTable.TextResource143(), idx + 1, selected.Count));
                            try
                            {
                                progress.ReportProgress(20, Localization.StringTable.TextResource172());

                                // The bottom-left corner is the centre minus half the size. For
                                // example, a centre X of 100 and a width of 40 give a left edge of
                                // 80 before conversion.
                                double x = host.DocUnitToMm(src.CenterX - src.SizeWidth / 2.0);
                                double y = host.DocUnitToMm(src.CenterY - src.SizeHeight / 2.0);
                                double w = host.DocUnitToMm(src.SizeWidth);
                                double h = host.DocUnitToMm(src.SizeHeight);

                                double x2 = x + w;
                                double y2 = y + h;

                                // The mark length is at most 10 mm or a quarter of the shorter
                                // side. For example, w=60 and h=20 give min(10, 5) = 5.
                                double ml = Math.Min(10, Math.Min(w, h) / 4);
                                double midX = (x + x2) / 2;

                                // ---- PART A ----
                                var pathA = new List<(double X, double Y)>
                                {
                                    (x, y - t),
                                    (x2, y - t),
                                    (x2, y2 + t),
                                    (x, y2 + t)
                                };

                                // The closed rectangle runs from (x, y-t) to (x2, y2+t). The
                                // original bottom and top edges become fold lines inside it.
                                Shape outA = host.CreatePolyline(layer, pathA, true, Localization.StringTable.TextResource145());

                                // Four red lines of width 1.0 and length ml mark those fold lines,
                                // one inward from each end of the bottom edge and the top edge.
                                var marksA = new List<Shape>
                                {
                                    host.AddMarkLine(layer, (x, y),       (x + ml, y),      (255,0,0), 1.0),
                                    host.AddMarkLine(layer, (x2 - ml, y), (x2, y),          (255,0,0), 1.0),
                                    host.AddMarkLine(layer, (x, y2),      (x + ml, y2),     (255,0,0), 1.0),
                                    host.AddMarkLine(layer, (x2 - ml, y2),(x2, y2),         (255,0,0), 1.0)
                                };

                                var holesA = new List<Shape>();
                                if (hole > 0)
                                {
                                    // The holes sit at the mid X of the part, centred in each
                                    // t-wide strip. For example, t=2 puts them 1 mm below y and 1
                                    // mm above y2.
                                    var h1 = host.CreateEllipse(layer, midX, y - t / 2, hole, Localization.StringTable.TextResource145());
                                    if (h1 != null) holesA.Add(h1);
                                    var h2 = host.CreateEllipse(layer, midX, y2 + t / 2, hole, Localization.StringTable.TextResource145());
                                    if (h2 != null) holesA.Add(h2);
                                }

                                // Marks and holes that came back null are left out, so the group
                                // holds only shapes that were created.
                                var groupA = new List<Shape> { outA }
                                    .Concat(marksA.Where(s => s != null))
                                    .Concat(holesA.Where(s => s != null))
                                    .ToList();
                                // Grouping happens only when something besides the outline exists.
                                // The outline is sent to the back first so marks and holes draw
                                // above it. An ordering failure is ignored so that grouping still
                                // runs.
                                if (groupA.Count > 1)
                                {
                                    try { outA.OrderToBack(); } catch { }
                                    host.GroupShapesBySelection(groupA.ToArray());
                                }

                                // ---- PART B ----
                                double gap = Math.Max(50, w / 2.0);
                                // The gap is at least 50 mm, or half the width if that is larger.
                                // For example, w=60 gives a gap of 50, and w=140 gives 70. Part
                                // B's core spans xStart to xEnd, which is the same width as the
                                // source.
                                double xStart = x2 + gap;
                                double xEnd = xStart + w;

                                var pathB = new List<(double X, double Y)>
                                {
                                    (xStart - t, y),
                                    (xEnd + t, y),
                                    (xEnd + t, y2),
                                    (xStart - t, y2)
                                };

                                Shape outB = host.CreatePolyline(layer, pathB, true, Localization.StringTable.TextResource145());

                                // The marks are vertical this time, ml long, at the top and bottom
                                // ends of the lines x=xStart and x=xEnd.
                                var marksB = new List<Shape>
                                {
                                    host.AddMarkLine(layer, (xStart, y),  (xStart, y + ml),  (255,0,0), 1.0),
                                    host.AddMarkLine(layer, (xStart, y2 - ml),  (xStart, y2), (255,0,0), 1.0),
                                    host.AddMarkLine(layer, (xEnd, y),    (xEnd, y + ml),    (255,0,0), 1.0),
                                    host.AddMarkLine(layer, (xEnd, y2 - ml),    (xEnd, y2),  (255,0,0), 1.0)
                                };

                                // Side holes on PART B (vertical edges: xStart - t/2 and xEnd + t/2)
                                double cy = (y + y2) / 2;
                                var holesB = new List<Shape>();
                                if (sideHole > 0)
                                {
                                    // The side holes are centred in the t-wide strips outside
                                    // xStart and xEnd, at the mid-height cy.
                                    double lx = xStart - t / 2, rx = xEnd + t / 2;
                                    var lh = host.CreateEllipse(layer, lx, cy, sideHole, Localization.StringTable.TextResource145());
                                    if (lh != null) holesB.Add(lh);
                                    var rh = host.CreateEllipse(layer, rx, cy, sideHole, Localization.StringTable.TextResource145());
                                    if (rh != null) holesB.Add(rh);
                                }

                                var groupB = new List<Shape> { outB }
                                    .Concat(marksB.Where(s => s != null))
                                    .Concat(holesB.Where(s => s != null))
                                    .ToList();
                                if (groupB.Count > 1)
                                {
                                    try { outB.OrderToBack(); } catch { }
                                    host.GroupShapesBySelection(groupB.ToArray());
                                }

                                // The source is deleted only after both parts are built. If any
                                // step throws, the catch skips the deletion, but shapes already
                                // drawn for that item stay in the document.
                                src.Delete();
                                processed++;
                                progress.FinishItem();
                            }
                            catch (Exception ex)
                            {
                                // The failure is counted and logged, and the loop moves on to the
                                // next shape.
                                skipped++;
                                DiagnosticLog.WriteLog(Localization.StringTable.TextResource173(), string.Format(Localization.StringTable.TextResource148(), idx, ex.Message));
                            }
                        }
                        host.Refresh();
                        LogStatistics(Localization.StringTable.TextResource174(), processed, skipped, progress.StopRequested);
                        // The status text shows one of three messages: a stopped message with the
                        // processed count, a full-success message, or processed and skipped
                        // counts.
                        TitleText.Text = progress.StopRequested
                            ? string.Format(Localization.StringTable.TextResource177(), processed)
                            : skipped == 0
                            ? string.Format(Localization.StringTable.TextResource176(), processed)
                            : string.Format(Localization.StringTable.TextResource175(), processed, skipped);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-item catch, such as layer, undo scope or progress
                // setup, end the whole batch here.
                LogAndShowError(Localization.StringTable.TextResource174(), Localization.StringTable.TextResource178(), ex);
            }

        }

        /// <summary>
        /// For each selected shape, draws a blank as wide as the source and tall enough for groove,
        /// panel, thickness, panel and groove stacked along Y, centred on the source. A separate
        /// strip is drawn below the blank. The guards, batch loop, undo scope and status handling
        /// match the box folds.
        /// </summary>
        private void CreateCanopyFolds()
        {
            if (!RefreshActivationState())
                return;
            if (!EnsureConnected())
                return;

            Shape sel = _app.ActiveSelection;
            if (sel == null || sel.Shapes == null || sel.Shapes.Count < 1)
            {
                TitleText.Text = Localization.StringTable.TextResource168();
                return;
            }

            List<Shape> selected = new List<Shape>();
            for (int i = 1; i <= sel.Shapes.Count; i++) selected.Add(sel.Shapes[i]);

            var dlg = new CanopyDialog();
            dlg.Owner = _bendDlg ?? System.Windows.Window.GetWindow(this);
            if (!dlg.ShowDialog().GetValueOrDefault())
                return;

            double t = dlg.ThicknessMm;
            double groove = dlg.GrooveMm;

            try
            {
                var host = new VGCorelHost(_app);
                string layer = host.EnsureLayer(Localization.StringTable.TextResource179());
                host.TryClearSelection();

                using (host.BeginUndoScope(Localization.StringTable.TextResource180()))
                {
                    int processed = 0;
                    int skipped = 0;

                    using (var progress = new BatchProgress(_bendDlg ?? System.Windows.Window.GetWindow(this), selected.Count, Localization.StringTable.TextResource181()))
                    {
                        for (int idx = 0; idx < selected.Count; idx++)
                        {
                            if (progress.StopRequested) break;

                            Shape src = selected[idx];
                            progress.StartItem(string.Format(Localization.StringTable.TextResource143(), idx + 1, selected.Count));

                            try
                            {
                                progress.ReportProgress(20, Localization.StringTable.TextResource172());

                                double x = host.DocUnitToMm(src.CenterX - src.SizeWidth / 2.0);
                                double y = host.DocUnitToMm(src.CenterY - src.SizeHeight / 2.0);
                                double w = host.DocUnitToMm(src.SizeWidth);
                                double h = host.DocUnitToMm(src.SizeHeight);
                                double x2 = x + w;
                                double y2 = y + h;

                                // Example: h=100, groove=5 and t=2 give a blankHeight of
                                // 5+100+2+100+5 = 212, split evenly about centerY.
                                double blankHeight = 2 * groove + 2 * h + t;
                                double centerY = (y + y2) / 2.0;
                                double blankBottom = centerY - blankHeight / 2.0;
                                double blankTop = centerY + blankHeight / 2.0;

                                var blankPath = new List<(double X, double Y)>
                                {
                                    (x,  blankBottom),
                                    (x2, blankBottom),
                                    (x2, blankTop),
                                    (x,  blankTop)
                                };

                                Shape blank = host.CreatePolyline(layer, blankPath, true, Localization.StringTable.TextResource145());

                                // The mark length here depends only on the width: at most 10 mm,
                                // or w/4.
                                double ml = Math.Min(10, w / 4);
                                // The bend lines sit at the boundaries between the stacked
                                // sections. With the numbers above, they are at blankBottom+5,
                                // +105, +107 and +207, which leaves 5 mm of groove under blankTop.
                                double[] bendYs = { blankBottom + groove, blankBottom + groove + h, blankBottom + groove + h + t, blankBottom + groove + 2 * h + t };
                                var bendMarks = new List<Shape>();
                                foreach (double bendY in bendYs)
                                {
                                    // Each fold line gets two red marks of length ml, one inward
                                    // from each side of the blank.
                                    bendMarks.Add(host.AddMarkLine(layer, (x, bendY), (x + ml, bendY), (255, 0, 0), 1.0));
                                    bendMarks.Add(host.AddMarkLine(layer, (x2 - ml, bendY), (x2, bendY), (255, 0, 0), 1.0));
                                }

                                var groupShapes = new List<Shape>();
                                if (blank != null) groupShapes.Add(blank);
                                groupShapes.AddRange(bendMarks.Where(s => s != null));
                                // The group needs at least two shapes. If the blank is null, the
                                // marks alone can still be grouped.
                                if (groupShapes.Count > 1)
                                {
                                    if (blank != null) { try { blank.OrderToBack(); } catch { } }
                                    host.GroupShapesBySelection(groupShapes.ToArray());
                                }

                                // The strip height is t - groove, held at zero or more. For
                                // example, t=3 and groove=1 give 2. The gap is at least 30 mm, or
                                // h/2 if that is larger.
                                double stripHeight = Math.Max(0, t - groove);
                                double stripGap = Math.Max(30, h / 2.0);
                                double stripTop = blankBottom - stripGap;
                                double stripBottom = stripTop - stripHeight;
                                // The strip sits at lower Y than the blank and is not added to the
                                // blank's group.
                                host.CreatePolyline(layer, new List<(double X, double Y)>
                                {
                                    (x,  stripBottom),
                                    (x2, stripBottom),
                                    (x2, stripTop),
                                    (x,  stripTop)
                                }, true, Localization.StringTable.TextResource145());

                                src.Delete();
                                processed++;
                                progress.FinishItem();
                            }
                            catch (Exception ex)
                            {
                                skipped++;
                                DiagnosticLog.WriteLog(Localization.StringTable.TextResource182(), string.Format(Localization.StringTable.TextResource148(), idx, ex.Message));
                            }
                        }

                        host.Refresh();
                        LogStatistics(Localization.StringTable.TextResource183(), processed, skipped, progress.StopRequested);
                        TitleText.Text = progress.StopRequested
                            ? string.Format(Localization.StringTable.TextResource186(), processed)
                            : skipped == 0
                            ? string.Format(Localization.StringTable.TextResource185(), processed)
                            : string.Format(Localization.StringTable.TextResource184(), processed, skipped);
                    }
                }
            }
            catch (Exception ex)
            {
                LogAndShowError(Localization.StringTable.TextResource183(), Localization.StringTable.TextResource187(), ex);
            }
        }

        /// <summary>
        /// For each selected shape, takes its outline and two edges, mirrors the outline across a
        /// t-thick bend strip, and can add hooks on the opposite edges. It adds t-wide side strips,
        /// welds all pieces into one outline, then groups it with its marks. There is no progress
        /// window or undo scope, and per-item failures are only counted.
        /// </summary>
        private void CreateBaseFolds()
        {
            Shape sel = _app.ActiveSelection;
            if (sel == null || sel.Shapes == null || sel.Shapes.Count < 1)
            {
                TitleText.Text = Localization.StringTable.TextResource139();
                return;
            }

            List<Shape> selected = new List<Shape>();
            for (int i = 1; i <= sel.Shapes.Count; i++) selected.Add(sel.Shapes[i]);

            var dlg = new BaseFoldDialog();
            dlg.Owner = _bendDlg ?? System.Windows.Window.GetWindow(this);
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            // Bend thickness and hook width are in millimetres. A hook width of zero or less turns
            // off both hooks and their marks.
            double t = dlg.BendThicknessMm;
            double hook = dlg.HookWidthMm;
            bool useChamfer = dlg.ChamferEnabled;

            try
            {
                var host = new VGCorelHost(_app);
                string layer = host.EnsureLayer(Localization.StringTable.TextResource188());
                host.TryClearSelection();

                int ok = 0, sk = 0;
                foreach (Shape src in selected)
                {
                    try
                    {
                        if (src == null)
                        {
                            sk++;
                            continue;
                        }

                        try
                        {
                            // Shapes that are not curves are converted so their outline and
                            // segments can be read. A failed conversion is ignored, and the checks
                            // below then decide whether to skip.
                            if (src.Type != cdrShapeType.cdrCurveShape)
                                src.ConvertToCurves();
                        }
                        catch { }

                        List<(double X, double Y)> outline = host.GetShapePolylineMm(src).ToList();
                        var segments = host.GetShapeSegmentsMm(src);
                        // The true and false arguments choose the bend edge and the opposite edge
                        // from the same segment list.
                        var bendEdgeOpt = SelectEdgeSegment(segments, true);
                        var oppositeEdgeOpt = SelectEdgeSegment(segments, false);
                        // Fewer than three outline points, or a missing edge, skips the shape
                        // without drawing anything.
                        if (outline.Count < 3 || !bendEdgeOpt.HasValue || !oppositeEdgeOpt.HasValue)
                        {
                            sk++;
                            continue;
                        }

                        var bendEdge = bendEdgeOpt.Value;
                        var oppositeEdge = oppositeEdgeOpt.Value;
                        double bendLen = GetDistance(bendEdge.Item1, bendEdge.Item2);
                        double oppositeLen = GetDistance(oppositeEdge.Item1, oppositeEdge.Item2);
                        // Edges shorter than 1 mm are treated as unusable, and the shape is
                        // skipped.
                        if (bendLen < 1 || oppositeLen < 1)
                        {
                            sk++;
                            continue;
                        }

                        // The mirror axis is the bend edge's first Y plus t/2. With a bend edge at
                        // Y=50 and t=2, the axis is 51, a point at Y=10 maps to 92, and the bend
                        // edge maps to 52, which equals flangeY.
                        double mirrorAxisY = bendEdge.Item1.Item2 + t / 2.0;
                        double flangeY = bendEdge.Item1.Item2 + t;
                        // Each point keeps its X and has Y reflected across the axis. The opposite
                        // edge is reflected the same way so the hook can follow the copy.
                        List<(double X, double Y)> mirrored = outline.Select(p => (p.X, 2.0 * mirrorAxisY - p.Y)).ToList();
                        var mirroredEdge = ((oppositeEdge.Item1.Item1, 2.0 * mirrorAxisY - oppositeEdge.Item1.Item2),
                                            (oppositeEdge.Item2.Item1, 2.0 * mirrorAxisY - oppositeEdge.Item2.Item2));

                        Shape outA = host.CreatePolyline(layer, outline, true, Localization.StringTable.TextResource145());
                        Shape outMirror = host.CreatePolyline(layer, mirrored, true, Localization.StringTable.TextResource145());

                        // The bend strip spans the X extent of the bend edge and runs from the
                        // edge's Y to flangeY, joining the original outline to the mirror.
                        double stripLeft = Math.Min(bendEdge.Item1.Item1, bendEdge.Item2.Item1);
                        double stripRight = Math.Max(bendEdge.Item1.Item1, bendEdge.Item2.Item1);
                        Shape bendStrip = host.CreatePolyline(layer, new List<(double X, double Y)>
                        {
                            (stripLeft, bendEdge.Item1.Item2),
                            (stripRight, bendEdge.Item1.Item2),
                            (stripRight, flangeY),
                            (stripLeft, flangeY)
                        }, true, Localization.StringTable.TextResource145());

                        // Hook on the mirrored opposite edge
                        Shape hookMirror = null;
                        if (hook > 0)
                        {
                            // On the mirrored edge the larger Y is used, and on the original
                            // opposite edge the smaller Y is used. The true and false arguments
                            // then select each hook's build mode.
                            double edgeY = Math.Max(mirroredEdge.Item1.Item2, mirroredEdge.Item2.Item2);
                            double minX = Math.Min(mirroredEdge.Item1.Item1, mirroredEdge.Item2.Item1);
                            double maxX = Math.Max(mirroredEdge.Item1.Item1, mirroredEdge.Item2.Item1);
                            // The chamfer is limited to the hook width and to half the edge
                            // length. For example, a 30 mm edge with a 20 mm hook gives a 15 mm
                            // chamfer.
                            double chamfer = useChamfer ? Math.Min(hook, (maxX - minX) / 2.0) : 0.0;
                            hookMirror = host.CreatePolyline(layer, BuildFlangePolygon(minX, maxX, edgeY, hook, true, chamfer), true, Localization.StringTable.TextResource145());
                        }

                        // Hook on the original opposite edge
                        Shape hookOpposite = null;
                        if (hook > 0)
                        {
                            double edgeY = Math.Min(oppositeEdge.Item1.Item2, oppositeEdge.Item2.Item2);
                            double minX = Math.Min(oppositeEdge.Item1.Item1, oppositeEdge.Item2.Item1);
                            double maxX = Math.Max(oppositeEdge.Item1.Item1, oppositeEdge.Item2.Item1);
                            double chamfer = useChamfer ? Math.Min(hook, (maxX - minX) / 2.0) : 0.0;
                            hookOpposite = host.CreatePolyline(layer, BuildFlangePolygon(minX, maxX, edgeY, hook, false, chamfer), true, Localization.StringTable.TextResource145());
                        }

                        // The side strips use the source's bounding box for their X positions and
                        // the outline's Y span for their height.
                        double partLeft = host.DocUnitToMm(src.CenterX - src.SizeWidth / 2.0);
                        double partRight = host.DocUnitToMm(src.CenterX + src.SizeWidth / 2.0);
                        double outlineMinY = outline.Min(p => p.Y);
                        double outlineMaxY = outline.Max(p => p.Y);
                        double blankMinY = Math.Min(outlineMinY, mirrored.Min(p => p.Y));
                        double blankMaxY = Math.Max(outlineMaxY, mirrored.Max(p => p.Y));
                        double blankMidY = (blankMinY + blankMaxY) / 2;
                        // partHeight is the height of the original part only, so each side strip is as
                        // tall as one half, centred on the combined blank.
                        double partHeight = outlineMaxY - outlineMinY;
                        double sideBottom = blankMidY - partHeight / 2;
                        double sideTop = blankMidY + partHeight / 2;

                        Shape sideLeft = host.CreatePolyline(layer, new List<(double X, double Y)>
                        {
                            (partLeft - t, sideBottom),
                            (partLeft, sideBottom),
                            (partLeft, sideTop),
                            (partLeft - t, sideTop)
                        }, true, Localization.StringTable.TextResource145());

                        Shape sideRight = host.CreatePolyline(layer, new List<(double X, double Y)>
                        {
                            (partRight, sideBottom),
                            (partRight + t, sideBottom),
                            (partRight + t, sideTop),
                            (partRight, sideTop)
                        }, true, Localization.StringTable.TextResource145());

                        // End marks go on the bend edge and on its copy at flangeY. Only when
                        // hooks exist do they also go on both opposite edges, where the mirrored
                        // one is taken at its largest Y.
                        List<Shape> edgeMarks = new List<Shape>();
                        AddEndMarkLines(host, layer, edgeMarks, bendEdge.Item1, bendEdge.Item2);
                        AddEndMarkLines(host, layer, edgeMarks, (bendEdge.Item1.Item1, flangeY), (bendEdge.Item2.Item1, flangeY));
                        if (hook > 0)
                        {
                            AddEndMarkLines(host, layer, edgeMarks, oppositeEdge.Item1, oppositeEdge.Item2);
                            AddEndMarkLines(host, layer, edgeMarks,
                                (Math.Min(mirroredEdge.Item1.Item1, mirroredEdge.Item2.Item1), Math.Max(mirroredEdge.Item1.Item2, mirroredEdge.Item2.Item2)),
                                (Math.Max(mirroredEdge.Item1.Item1, mirroredEdge.Item2.Item1), Math.Max(mirroredEdge.Item1.Item2, mirroredEdge.Item2.Item2)));
                        }

                        List<Shape> sideMarks = new List<Shape>();
                        // A micro-link curve is added along the inner edge of each side strip,
                        // from sideBottom to sideTop.
                        AddMicroLinkCurve(host, layer, sideMarks, (partLeft, sideBottom), (partLeft, sideTop), 15.0, 5.0, 5.0);
                        AddMicroLinkCurve(host, layer, sideMarks, (partRight, sideBottom), (partRight, sideTop), 15.0, 5.0, 5.0);

                        // ---- Weld all parts into one ----
                        var weldParts = new Shape[] { outA, bendStrip, outMirror, hookOpposite, hookMirror, sideLeft, sideRight };
                        // Every piece, including null hooks when hooks are off, is passed to
                        // WeldShapes to merge into a single outline.
                        Shape weldedA = host.WeldShapes(weldParts);

                        var allMarks = new List<Shape>();
                        if (weldedA != null) allMarks.Add(weldedA);
                        allMarks.AddRange(edgeMarks.Where(s => s != null));   // edge marks OUTSIDE weld
                        allMarks.AddRange(sideMarks.Where(s => s != null));      // side marks OUTSIDE weld
                        // The welded outline is sent to the back so that the marks, which are left
                        // out of the weld, draw on top of it.
                        if (weldedA != null) { try { weldedA.OrderToBack(); } catch { } }
                        host.GroupShapesBySelection(allMarks.ToArray());

                        // A failed deletion of the source is ignored, and the item still counts as
                        // done.
                        try { src.Delete(); } catch { }
                        ok++;
                    }
                    catch { sk++; }
                }

                host.Refresh();
                // No progress window exists here, so the stopped flag is always false.
                LogStatistics(Localization.StringTable.TextResource189(), ok, sk, false);
                ShowResult(ok, sk, 0, sk == 0
                    ? string.Format(Localization.StringTable.TextResource191(), ok)
                    : string.Format(Localization.StringTable.TextResource190(), ok, sk));
            }
            catch (Exception ex)
            {
                LogAndShowError(Localization.StringTable.TextResource189(), Localization.StringTable.TextResource192(), ex);
            }
        }

        /// <summary>
        /// The connected-shapes grouping runs only when the activation check passes.
        /// </summary>
        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            if (RefreshActivationState())
                GroupConnectedShapes();
        }

        /// <summary>
        /// Connects to the application if needed, then hands hole placement to MountHoleProcessor
        /// with the offset, the hole counts per side pair and the diameter.
        /// </summary>
        private void RunMountHoles(double edgeOffsetMm, int topBottomHoles, int leftRightHoles, double holeDiameterMm)
        {
            if (!RefreshActivationState())
                return;

            // When _app is null, a connection is attempted. A throw shows its message in the
            // title, and a null result shows a separate message.
            if (_app == null)
            {
                try { _app = AddonGlobals.Connect(); } catch (System.Exception ex) { TitleText.Text = Localization.StringTable.TextResource193() + ex.Message; return; }
            }
            if (_app == null) { TitleText.Text = Localization.StringTable.TextResource194(); return; }

            try
            {
                var selectionSummary = MountHoleProcessor.CountTargetShapes(_app);
                DiagnosticLog.WriteLog(Localization.StringTable.TextResource195(), selectionSummary.Summary);

                // If no eligible shapes are selected, the method shows the selection summary and
                // never calls the processor.
                if (selectionSummary.EligibleCount == 0)
                {
                    TitleText.Text = selectionSummary.Summary;
                    return;
                }

                var result = MountHoleProcessor.ProcessMountHoles(_app, edgeOffsetMm, topBottomHoles, leftRightHoles, holeDiameterMm);
                // A non-blank Error in the result is reported in place of the counts.
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    ShowError(Localization.StringTable.TextResource196() + result.Error);
                    return;
                }

                DiagnosticLog.WriteLog(Localization.StringTable.TextResource197(), result.ProcessedShapes, result.SkippedShapes, 0, false);
                DiagnosticLog.WriteLog(Localization.StringTable.TextResource198(), string.Format(Localization.StringTable.TextResource199(), result.SourceShapes, result.HoleCount));
                ShowResult(result.ProcessedShapes, result.SkippedShapes, 0, string.Format(
                    Localization.StringTable.TextResource200(),
                    result.ProcessedShapes,
                    result.HoleCount));
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged with their full text, and only the message is
                // shown to the user.
                DiagnosticLog.WriteLog(Localization.StringTable.TextResource197(), Localization.StringTable.TextResource201() + ex.ToString());
                ShowError(Localization.StringTable.TextResource196() + ex.Message);
            }
        }

        /// <summary>
        /// Connects in the same way as the mount-hole method, asks a dialog for tag size and
        /// prefix, and lets ShapeNumbering number the selection.
        /// </summary>
        private void CreatePartNumbers()
        {
            if (!RefreshActivationState())
                return;

            if (_app == null)
            {
                try { _app = AddonGlobals.Connect(); } catch (System.Exception ex) { TitleText.Text = Localization.StringTable.TextResource193() + ex.Message; return; }
            }
            if (_app == null) { TitleText.Text = Localization.StringTable.TextResource194(); return; }

            try
            {
                var dlg = new PartNumberingDialog();
                dlg.Owner = _bendDlg ?? System.Windows.Window.GetWindow(this);
                if (!dlg.ShowDialog().GetValueOrDefault()) return;

                var spec = new ShapeNumbering.NumberingOptions(dlg.TagSizeMm, dlg.Prefix);
                var result = ShapeNumbering.NumberSelectedShapes(_app, spec, 1);

                DiagnosticLog.WriteLog(Localization.StringTable.TextResource202(), result.Numbered, result.Skipped, 0, false);

                // When nothing was numbered, a single fixed message is shown with the skipped
                // count. Otherwise the message depends on whether any shapes were skipped.
                if (result.Numbered == 0)
                    ShowResult(0, result.Skipped, 0, Localization.StringTable.TextResource203());
                else
                    ShowResult(result.Numbered, result.Skipped, 0,
                        result.Skipped == 0
                            ? string.Format(Localization.StringTable.TextResource205(), result.Numbered)
                            : string.Format(Localization.StringTable.TextResource204(), result.Numbered, result.Skipped));
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLog(Localization.StringTable.TextResource202(), Localization.StringTable.TextResource201() + ex.ToString());
                ShowError(Localization.StringTable.TextResource206() + ex.Message);
            }
        }
    }
}
