/*
 * Runs the flange-unfold command over every selected shape with one set of parameters. First,
 * modal dialogs collect the flange width, the two secondary lengths, the chamfer flag, an optional
 * corner-hole diameter and an optional promo-hole diameter. Then, inside one undo scope and one
 * progress window, each shape is converted to curves and measured in millimetres. Its unfolded
 * outline, flanges, bend marks and holes are computed and drawn. The new parts are welded and
 * grouped, and the original is deleted when it was not welded in. A failure on one shape is
 * counted and the loop moves on; a failure outside the loop is logged and shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using SheetMetal.Core.Bending;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        // ── 批次處理：套用同一組參數（含打孔符號）至所有選取物件 ──
        private void ProcessSelection(BendMode mode, bool promoBar = false)
        {
            // Options start zeroed. Only promoBar is set here; the remaining fields are filled
            // from the thickness dialog once the user confirms it.
            BendOptions options = default;
            options.promoBar = promoBar;
            // The activation check runs before the connection check, and either one failing leaves
            // without showing any dialog.
            if (!RefreshActivationState())
            {
                return;
            }
            if (!EnsureConnected())
            {
                return;
            }

            // The secondary left/right and top/bottom fields are requested only for the ThreeSides
            // and FourSides modes. Both flags use the same condition.
            bool showSecondaryLR = mode == BendMode.ThreeSides || mode == BendMode.FourSides;
            bool showSecondaryTB = mode == BendMode.ThreeSides || mode == BendMode.FourSides;
            var thicknessDialog = new ThicknessDialog(mode.ToString(), showSecondaryLR, showSecondaryTB)
            {
                Owner = _bendDlg ?? System.Windows.Window.GetWindow(this)
            };
            // Cancelling this dialog, or either optional dialog below, returns before any document
            // change.
            if (thicknessDialog.ShowDialog() != true) return;
            options.flangeW = thicknessDialog.FlangeWidthMm;
            options.secondaryLR = thicknessDialog.SecondaryLRMm;
            options.secondaryTB = thicknessDialog.SecondaryTBMm;
            options.chamfer = thicknessDialog.ChamferEnabled;

            // ── 打孔符號：孔徑（0=不打孔） ──
            double cornerHoleMm = 0;
            // The context is declared here but filled only inside the try block below. Its host is
            // created first and its layer is set after the selection has been checked.
            DocumentContext context = default;
            // A diameter of 0 means no corner holes. The diameter becomes non-zero only when the
            // user enables corner holes and confirms the follow-up dialog.
            if (thicknessDialog.CornerHoleEnabled)
            {
                var cornerHoleDialog = new CornerHoleDialog { Owner = _bendDlg ?? System.Windows.Window.GetWindow(this) };
                if (cornerHoleDialog.ShowDialog() != true) return;
                cornerHoleMm = cornerHoleDialog.DiameterMm;
            }

            // ── 激勵條 ──
            double promoHoleMm = 0;
            // The promo-hole diameter stays 0 unless promo mode is on and its dialog is confirmed.
            // Hole drawing below also requires a value greater than 0.
            if (options.promoBar)
            {
                var promoDialog = new PromoHoleDialog { Owner = _bendDlg ?? System.Windows.Window.GetWindow(this) };
                if (promoDialog.ShowDialog() != true) return;
                promoHoleMm = promoDialog.HoleDiameterMm;
            }

            // The connection is checked a second time because the modal dialogs above may have
            // stayed open for any length of time before the first host call.
            if (!EnsureConnected())
                return;

            try
            {
                // From here on, every size and coordinate is converted from document units to
                // millimetres through this host. Bend calculations and the drawing calls below all
                // work in millimetres.
                context.host = new VGCorelHost(_app);
                Shape selection = _app.ActiveSelection;
                // An empty selection only updates the title text and returns. No layer, undo scope
                // or progress window is created in that case.
                if (selection == null || selection.Shapes.Count < 1)
                {
                    TitleText.Text = Localization.StringTable.TextResource155();
                    return;
                }

                // The selected shapes are copied into a list first. The loop clears the selection,
                // groups and deletes shapes, so iterating the live selection would not be stable.
                // COM collections are 1-based, hence the loop from 1 to Count.
                var origShapes = new List<Shape>();
                for (int i = 1; i <= selection.Shapes.Count; i++)
                    origShapes.Add(selection.Shapes[i]);

                TitleText.Text = string.Format(Localization.StringTable.TextResource156(), origShapes.Count);
                // The output layer is ensured once for the whole batch and is shared by all shapes
                // through the context.
                context.layer = context.host.EnsureLayer(Localization.StringTable.TextResource157());

                int successCount = 0;
                int errorCount = 0;

                // The undo scope wraps the progress window, so the progress window is disposed
                // first and the undo scope closes last, after all results are reported.
                using (context.host.BeginUndoScope(Localization.StringTable.TextResource158()))
                using (var progress = new BatchProgress(_bendDlg ?? System.Windows.Window.GetWindow(this),
                           origShapes.Count,
                           options.promoBar ? Localization.StringTable.TextResource160() : Localization.StringTable.TextResource159()))
                {
                    for (int shapeIndex = 0; shapeIndex < origShapes.Count; shapeIndex++)
                    {
                        // A stop request is checked before each shape and again after the unfold
                        // is computed. Shapes already processed keep their results.
                        if (progress.StopRequested)
                            break;
                        ShapeOrigin origin;
                        origin.origShape = origShapes[shapeIndex];
                        progress.StartItem(string.Format(Localization.StringTable.TextResource143(),
                            shapeIndex + 1, origShapes.Count));
                        try
                        {
                            progress.ReportProgress(20, Localization.StringTable.TextResource161());
                            // Bounding-box edges come from the centre and size. Y grows upward, so
                            // top is centre plus half height. For example, centre (100, 50) with
                            // size 40 x 20 gives left 80, right 120, top 60, bottom 40.
                            double origCx = context.host.DocUnitToMm(origin.origShape.CenterX);
                            double origCy = context.host.DocUnitToMm(origin.origShape.CenterY);
                            double origW = context.host.DocUnitToMm(origin.origShape.SizeWidth);
                            double origH = context.host.DocUnitToMm(origin.origShape.SizeHeight);
                            double origLeft = origCx - origW / 2.0;
                            double origRight = origCx + origW / 2.0;
                            double origTop = origCy + origH / 2.0;
                            double origBottom = origCy - origH / 2.0;

                            // The shape is converted to curves in place before its segments are
                            // read. This conversion stays in the document even if the shape is
                            // later counted as an error.
                            if (origin.origShape.Type != cdrShapeType.cdrCurveShape)
                                origin.origShape.ConvertToCurves();
                            // Node reduction is attempted with a tolerance of 10.0. Any exception
                            // is ignored so that reduction never stops the shape from being
                            // processed.
                            try { origin.origShape.Curve.AutoReduceNodes(10.0, false); } catch { /* best effort */ }

                            // Any segment whose third tuple item is false marks the shape as
                            // having arcs. The scan stops at the first such segment.
                            bool hasArcs = false;
                            var edges = context.host.GetShapeSegmentsMm(origin.origShape);
                            foreach (var e in edges)
                            {
                                if (!e.Item3) { hasArcs = true; break; }
                            }

                            var pts = context.host.GetShapePolylineMm(origin.origShape).ToList();
                            bool isPlainRect = BendCalculator.IsAxisAlignedRectangle(pts);

                            // The calculator path is chosen in this order. With arcs or promo
                            // mode, the line-based unfold is used. With fewer than 3 polyline
                            // points, the shape is an error. An axis-aligned rectangle uses the
                            // polyline unfold. Any other shape uses the line-based unfold only if
                            // a secondary length is positive.
                            BendCalculator.FlangeUnfoldResult computed;
                            if (hasArcs || options.promoBar)
                            {
                                computed = BendCalculator.FlangeUnfoldByLines(edges, options.flangeW, options.secondaryLR, options.secondaryTB, mode, options.chamfer);
                            }
                            else if (pts.Count < 3)
                            {
                                // A degenerate polyline is counted as an error and skipped without
                                // drawing anything and without reporting item progress.
                                errorCount++;
                                continue;
                            }
                            else if (isPlainRect)
                            {
                                computed = BendCalculator.FlangeUnfold(pts, options.flangeW, options.secondaryLR, options.secondaryTB, mode, options.chamfer);
                            }
                            else if (options.secondaryLR > 0 || options.secondaryTB > 0)
                            {
                                // 基底側有有效折彎長度 → 必須使用計算路徑，否則基底側的長度會被忽略
                                computed = BendCalculator.FlangeUnfoldByLines(edges, options.flangeW, options.secondaryLR, options.secondaryTB, mode, options.chamfer);
                            }
                            else
                            {
                                computed = BendCalculator.FlangeUnfold(pts, options.flangeW, options.secondaryLR, options.secondaryTB, mode, options.chamfer);
                            }
                            progress.ReportProgress(50, Localization.StringTable.TextResource162());
                            if (progress.StopRequested)
                                break;

                            var outShapes = new List<Shape>();
                            // Example: an L-shaped outline without arcs and with secondaryLR 5
                            // gives shouldWeld true, so the original is kept. A plain rectangle
                            // gives false, so the original is deleted once the new shapes exist.
                            bool shouldWeld = hasArcs || (!isPlainRect && (options.secondaryLR > 0 || options.secondaryTB > 0));

                            bool hasSeveralSubPaths = false;
                            if (origin.origShape.Curve != null && origin.origShape.Curve.SubPaths != null && origin.origShape.Curve.SubPaths.Count > 1)
                            {
                                hasSeveralSubPaths = true;
                            }
                            // A curve with several subpaths skips the computed outline entirely.
                            // Its flanges are drawn by DrawFlangeOutlines around the bounding box
                            // of the largest subpath.
                            if (hasSeveralSubPaths)
                            {
                                FlangeBounds bounds;
                                List<(double x, double y)> outerPts = null;
                                double maxArea = -1;
                                // The subpath with the largest bounding-box area is taken as the
                                // outer contour. For example, a 200 x 100 plate with a 20 x 20
                                // cutout compares 20000 with 400. Because the comparison is
                                // strict, the first of two equal areas wins, and subpaths with
                                // fewer than 3 nodes are ignored.
                                for (int j = 1; j <= origin.origShape.Curve.SubPaths.Count; j++)
                                {
                                    var sp = origin.origShape.Curve.SubPaths[j];
                                    var subPts = new List<(double x, double y)>();
                                    for (int k = 1; k <= sp.Nodes.Count; k++)
                                    {
                                        var nd = sp.Nodes[k];
                                        subPts.Add((context.host.DocUnitToMm(nd.PositionX), context.host.DocUnitToMm(nd.PositionY)));
                                    }
                                    if (subPts.Count >= 3)
                                    {
                                        double a = (subPts.Max(p => p.x) - subPts.Min(p => p.x)) * (subPts.Max(p => p.y) - subPts.Min(p => p.y));
                                        if (a > maxArea)
                                        {
                                            maxArea = a;
                                            outerPts = subPts;
                                        }
                                    }
                                }
                                if (outerPts == null || outerPts.Count < 3)
                                {
                                    errorCount++;
                                    continue;
                                }
                                // Bounds are the outer subpath's extremes in millimetres, with top
                                // as the largest Y.
                                bounds.leftMm = outerPts.Min(p => p.x);
                                bounds.rightMm = outerPts.Max(p => p.x);
                                bounds.topMm = outerPts.Max(p => p.y);
                                bounds.botMm = outerPts.Min(p => p.y);
                                // These side sets differ per mode. Pillar supports only the
                                // right side, ThreeSides has no bottom, and PromoFourSides supports all four.
                                bool supportsLeft = mode == BendMode.Left || mode == BendMode.LeftRight ||
                                    mode == BendMode.ThreeSides || mode == BendMode.FourSides || mode == BendMode.PromoFourSides;
                                bool supportsRight = mode == BendMode.Right || mode == BendMode.LeftRight ||
                                    mode == BendMode.ThreeSides || mode == BendMode.FourSides || mode == BendMode.PromoFourSides || mode == BendMode.Pillar;
                                bool supportsTop = mode == BendMode.Top || mode == BendMode.TopBottom ||
                                    mode == BendMode.ThreeSides || mode == BendMode.FourSides || mode == BendMode.PromoFourSides;
                                bool supportsBottom = mode == BendMode.Bottom || mode == BendMode.TopBottom ||
                                    mode == BendMode.FourSides || mode == BendMode.PromoFourSides;
                                // The weld list starts with the original shape and the mark list
                                // starts empty. Both, along with the options, context and origin,
                                // are passed by reference to DrawFlangeOutlines together with the
                                // side flags computed above.
                                bounds.weldParts = new List<Shape> { origin.origShape };
                                bounds.markShapes = new List<Shape>();
                                // Mark length 10 matches the length of the L-shaped hint lines
                                // used in the single-path branch.
                                bounds.markLength = 10;
                                bounds.hasSecondaryLR = options.secondaryLR > 0;
                                bounds.hasSecondaryTB = options.secondaryTB > 0;
                                // Marks go to the original shape's layer when its name is
                                // available, and otherwise to the shared output layer.
                                bounds.markLayer = origin.origShape.Layer?.Name ?? context.layer;
                                DrawFlangeOutlines(supportsLeft, supportsRight, supportsTop, supportsBottom, ref options, ref context, ref origin, ref bounds);

                                if (options.promoBar)
                                {
                                    // In promo mode, micro-link curves run along the full left and
                                    // right edges of the outer bounds, from bottom to top, and are
                                    // added to the mark list.
                                    AddMicroLinkCurve(context.host, bounds.markLayer, bounds.markShapes,
                                        (bounds.leftMm, bounds.botMm), (bounds.leftMm, bounds.topMm), 15, 5, 5);
                                    AddMicroLinkCurve(context.host, bounds.markLayer, bounds.markShapes,
                                        (bounds.rightMm, bounds.botMm), (bounds.rightMm, bounds.topMm), 15, 5, 5);
                                }

                                // All collected weld parts are welded into one shape. A null
                                // result falls back to the original shape for both grouping and
                                // the corner holes.
                                Shape weldedShape = context.host.WeldShapes(bounds.weldParts.ToArray());

                                // 激勵條：法蘭高度足夠（>= 60mm）時於左右兩側各放上下兩孔
                                if (options.promoBar && promoHoleMm > 0 && (bounds.topMm - bounds.botMm) >= 60)
                                {
                                    // Example: bounds left 0, right 200, bottom 0, top 100 with
                                    // flange width 20 put hole centres at x -10 and 210 and at y
                                    // 30 and 70. At a height of exactly 60, the upper and lower
                                    // rows fall on the same y. Any ellipse that comes back null is
                                    // not added.
                                    double minX = bounds.leftMm - options.flangeW / 2.0;
                                    double maxX = bounds.rightMm + options.flangeW / 2.0;
                                    double lowerY = bounds.botMm + 30.0;
                                    double upperY = bounds.topMm - 30.0;
                                    Shape pbl = context.host.CreateEllipse(bounds.markLayer, minX, lowerY, promoHoleMm, Localization.StringTable.TextResource145());
                                    if (pbl != null)
                                    {
                                        bounds.markShapes.Add(pbl);
                                    }
                                    Shape ptl = context.host.CreateEllipse(bounds.markLayer, minX, upperY, promoHoleMm, Localization.StringTable.TextResource145());
                                    if (ptl != null)
                                    {
                                        bounds.markShapes.Add(ptl);
                                    }
                                    Shape pbr = context.host.CreateEllipse(bounds.markLayer, maxX, lowerY, promoHoleMm, Localization.StringTable.TextResource145());
                                    if (pbr != null)
                                    {
                                        bounds.markShapes.Add(pbr);
                                    }
                                    Shape ptr = context.host.CreateEllipse(bounds.markLayer, maxX, upperY, promoHoleMm, Localization.StringTable.TextResource145());
                                    if (ptr != null)
                                    {
                                        bounds.markShapes.Add(ptr);
                                    }
                                }
                                // The group is made of the welded or original shape first,
                                // followed by every non-null mark.
                                var groupShapes = new List<Shape>();
                                if (weldedShape != null) groupShapes.Add(weldedShape);
                                else groupShapes.Add(origin.origShape);
                                groupShapes.AddRange(bounds.markShapes.Where(x => x != null));

                                Shape resultShape = weldedShape ?? origin.origShape;
                                // Grouping happens only if at least one mark exists. Otherwise the
                                // result is the welded shape itself.
                                if (groupShapes.Count > 1)
                                {
                                    // 將展開後的原始外形送到最底層（Z 順序）
                                    {
                                        // The unfolded shape is sent to the back so that marks and
                                        // holes draw above it. Any failure is ignored.
                                        Shape unfoldedShape = weldedShape ?? origin.origShape;
                                        try { unfoldedShape.OrderToBack(); }
                                        catch { /* best effort */ }
                                    }
                                    try { context.host.TryClearSelection(); }
                                    catch { /* best effort */ }
                                    // A null group leaves the result as the ungrouped welded or
                                    // original shape.
                                    Shape group = context.host.GroupShapesBySelection(groupShapes.ToArray());
                                    if (group != null) resultShape = group;
                                }
                                // Corner holes are cut only for ThreeSides and FourSides, and only
                                // after grouping, so they are cut into the final group or shape.
                                if (cornerHoleMm > 0)
                                {
                                    if (mode == BendMode.ThreeSides || mode == BendMode.FourSides)
                                    {
                                        // Bend points come from the outer subpath bounds, and the
                                        // holes are placed on the shared output layer rather than
                                        // on the mark layer.
                                        context.host.CutCornerHoles(resultShape, EnumerateBendPoints(bounds.leftMm, bounds.rightMm, bounds.topMm, bounds.botMm, mode),
                                            cornerHoleMm, context.layer);
                                    }
                                }
                                // The original is deleted only when it was not meant to be kept.
                                // Any delete failure is ignored and the shape still counts as a
                                // success.
                                if (!shouldWeld)
                                {
                                    try { origin.origShape.Delete(); }
                                    catch { /* best effort */ }
                                }
                                successCount++;
                                // Continue skips the single-path drawing below, so a multi-subpath
                                // shape is handled entirely by this branch.
                                continue;
                            }

                            // Main tracks the shape that is sent to the back and that receives
                            // corner holes when no group is formed. It stays null if the computed
                            // result has neither an outline nor weldable flanges.
                            Shape main = null;
                            if (computed.Outline != null && computed.Outline.Count > 0)
                            {
                                // The computed outline becomes a closed polyline on the output
                                // layer, and its outline style is copied from the original shape.
                                Shape s = context.host.CreatePolyline(context.layer, computed.Outline, true, Localization.StringTable.TextResource145());
                                context.host.CopyOutline(s, origin.origShape);
                                outShapes.Add(s);
                                main = s;
                            }
                            // Welding happens only when the original and at least one flange with
                            // 3 or more points are present. In that case, the welded shape
                            // replaces the outline polyline as main, although that polyline stays
                            // in the output list.
                            if (computed.Flanges != null && computed.Flanges.Count > 0)
                            {
                                // 先收集所有法蘭 Shape（包含主體），然後一次 WeldShapes
                                var toWeld = new List<Shape>();
                                if (origin.origShape != null) toWeld.Add(origin.origShape);
                                foreach (var flange in computed.Flanges)
                                {
                                    if (flange.Count < 3) continue;
                                    Shape f = context.host.CreatePolyline(context.layer, flange, true, Localization.StringTable.TextResource145());
                                    if (f != null) toWeld.Add(f);
                                }
                                // 至少有主體 + 法蘭才需要焊接
                                if (toWeld.Count > 1)
                                {
                                    // A successful weld takes its outline style from the original.
                                    // A null weld falls back to the first list entry, which is the
                                    // original shape.
                                    Shape welded = context.host.WeldShapes(toWeld.ToArray());
                                    if (welded != null)
                                    {
                                        context.host.CopyOutline(welded, origin.origShape);
                                        outShapes.Add(welded);
                                        main = welded;
                                    }
                                    else if (toWeld.Count > 0)
                                    {
                                        outShapes.Add(toWeld[0]);
                                        main = toWeld[0];
                                    }
                                }
                            }
                            // 激勵條孔：法蘭高度足夠（>= 60mm）時才打孔
                            if (options.promoBar && promoHoleMm > 0 && origTop - origBottom >= 60.0)
                            {
                                double outerMinX = origLeft - options.flangeW / 2.0;
                                double outerMaxX = origRight + options.flangeW / 2.0;
                                double minY = origBottom + 30.0;
                                double maxY = origTop - 30.0;
                                Shape pbl = context.host.CreateEllipse(context.layer, outerMinX, minY, promoHoleMm, Localization.StringTable.TextResource145());
                                if (pbl != null) outShapes.Add(pbl);
                                Shape ptl = context.host.CreateEllipse(context.layer, outerMinX, maxY, promoHoleMm, Localization.StringTable.TextResource145());
                                if (ptl != null) outShapes.Add(ptl);
                                Shape pbr = context.host.CreateEllipse(context.layer, outerMaxX, minY, promoHoleMm, Localization.StringTable.TextResource145());
                                if (pbr != null) outShapes.Add(pbr);
                                Shape ptr = context.host.CreateEllipse(context.layer, outerMaxX, maxY, promoHoleMm, Localization.StringTable.TextResource145());
                                if (ptr != null) outShapes.Add(ptr);
                            }
                            // 有壓痕再加折彎線；否則依模式畫暗示線
                            var markShapes = new List<Shape>();
                            // Each computed bend mark is drawn as a red line of width 1.0. In
                            // promo mode, marks whose endpoints differ in x by less than 0.001 mm
                            // are vertical and are skipped, and the left and right edges then get
                            // micro-link curves below.
                            if (computed.BendMarks != null)
                            {
                                foreach (var m in computed.BendMarks)
                                {
                                    if (options.promoBar && Math.Abs(m.Item1.Item1 - m.Item2.Item1) < 0.001)
                                    {
                                        continue;
                                    }
                                    Shape line = context.host.AddMarkLine(context.layer, m.Item1, m.Item2,
                                        (255, 0, 0), 1.0);
                                    if (line != null) markShapes.Add(line);
                                }
                            }
                            if (options.promoBar)
                            {
                                AddMicroLinkCurve(context.host, context.layer, markShapes,
                                    (origLeft, origBottom), (origLeft, origTop), 15, 5, 5);
                                AddMicroLinkCurve(context.host, context.layer, markShapes,
                                    (origRight, origBottom), (origRight, origTop), 15, 5, 5);
                            }
                            // L-shaped hints are drawn only when no bend mark or micro-link curve
                            // was added. In promo mode, the micro-link curves make the list
                            // non-empty, so no hints are drawn.
                            if (markShapes.Count == 0)
                            {
                                // 沒有壓痕 → 在折彎邊的角落用紅色線畫 L 形暗示線
                                double ml = 10;
                                // These sets match the multi-subpath branch except that PromoFourSides gets no
                                // hints here.
                                bool showLeftL = mode == BendMode.Left ||
                                                 mode == BendMode.LeftRight ||
                                                 mode == BendMode.ThreeSides ||
                                                 mode == BendMode.FourSides;
                                bool showRightL = mode == BendMode.Right ||
                                                  mode == BendMode.LeftRight ||
                                                  mode == BendMode.ThreeSides ||
                                                  mode == BendMode.FourSides ||
                                                  mode == BendMode.Pillar;
                                bool showTopL = mode == BendMode.Top ||
                                                mode == BendMode.TopBottom ||
                                                mode == BendMode.ThreeSides ||
                                                mode == BendMode.FourSides;
                                bool showBottomL = mode == BendMode.Bottom ||
                                                   mode == BendMode.TopBottom ||
                                                   mode == BendMode.FourSides;
                                // Example: for the left side with left 0, bottom 0 and top 100,
                                // the hint lines run from (0, 100) to (0, 90) and from (0, 0) to
                                // (0, 10). Each hint points 10 mm inward from a corner along the
                                // bent edge.
                                if (showLeftL)
                                {
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origLeft, origTop), (origLeft, origTop - ml), (255, 0, 0), 1.0));
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origLeft, origBottom), (origLeft, origBottom + ml), (255, 0, 0), 1.0));
                                }
                                if (showRightL)
                                {
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origRight, origTop), (origRight, origTop - ml), (255, 0, 0), 1.0));
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origRight, origBottom), (origRight, origBottom + ml), (255, 0, 0), 1.0));
                                }
                                if (showTopL)
                                {
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origLeft, origTop), (origLeft + ml, origTop), (255, 0, 0), 1.0));
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origRight - ml, origTop), (origRight, origTop), (255, 0, 0), 1.0));
                                }
                                if (showBottomL)
                                {
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origLeft, origBottom), (origLeft + ml, origBottom), (255, 0, 0), 1.0));
                                    markShapes.Add(context.host.AddMarkLine(context.layer,
                                        (origRight - ml, origBottom), (origRight, origBottom), (255, 0, 0), 1.0));
                                }
                            }
                            // The final shape starts as main and becomes the group only when marks
                            // exist, the combined list holds more than one shape, and grouping
                            // returns a group.
                            Shape finalShape = main;
                            if (markShapes.Count > 0)
                            {
                                var groupList = new List<Shape>();
                                groupList.AddRange(outShapes.Where(x => x != null));
                                groupList.AddRange(markShapes.Where(x => x != null));
                                if (groupList.Count > 1)
                                {
                                    // Main is sent to the back before grouping so that the marks
                                    // stay visible above it. Failures here and in clearing the
                                    // selection are ignored.
                                    if (main != null)
                                    {
                                        try { main.OrderToBack(); }
                                        catch { /* best effort */ }
                                    }
                                    try { context.host.TryClearSelection(); }
                                    catch { /* best effort */ }
                                    Shape group = context.host.GroupShapesBySelection(groupList.ToArray());
                                    if (group != null)
                                    {
                                        finalShape = group;
                                    }
                                }
                            }
                            // Corner holes are cut only for ThreeSides and FourSides, into the
                            // group or main shape, with bend points taken from the original
                            // bounding box.
                            if (cornerHoleMm > 0 && (mode == BendMode.ThreeSides || mode == BendMode.FourSides))
                            {
                                context.host.CutCornerHoles(finalShape,
                                    EnumerateBendPoints(origLeft, origRight, origTop, origBottom, mode),
                                    cornerHoleMm, context.layer);
                            }
                            if (!shouldWeld)
                            {
                                try { origin.origShape.Delete(); }
                                catch { /* best effort */ }
                            }
                            successCount++;
                            // Item progress is finished only here, at the end of the single-path
                            // branch.
                            progress.FinishItem();
                        }
                        catch (Exception ex)
                        {
                            // 個別物件失敗不中斷其他物件；累計錯誤數並繼續
                            errorCount++;
                            // One shape's exception is counted and shown in the title, and the
                            // loop continues with the next shape. A later error message replaces
                            // an earlier one.
                            TitleText.Text = Localization.StringTable.TextResource163() + ex.Message;
                        }
                    }
                    // Totals are logged and shown after the loop, with a message that depends on
                    // whether the user stopped the batch early. The third count passed to
                    // ShowResult is always 0.
                    LogStatistics(Localization.StringTable.TextResource164(), successCount, errorCount, progress.StopRequested);
                    ShowResult(
                        successCount,
                        errorCount,
                        0,
                        progress.StopRequested
                            ? string.Format(Localization.StringTable.TextResource166(), successCount, origShapes.Count)
                            : string.Format(Localization.StringTable.TextResource165(), successCount, origShapes.Count));
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-shape loop, including host creation, layer setup, and
                // opening the undo scope or progress window, end the whole command and are logged
                // and shown once.
                LogAndShowError(Localization.StringTable.TextResource164(), Localization.StringTable.TextResource167(), ex);
            }
        }
    }
}
