/*
 * Runs three selection-based commands from the docker: a piece count of combined contours, an
 * outline-flange layout that unrolls each selected path into a row of flat strips, and a pipe-hole
 * layout built from centerlines. Each command first checks activation, then connects to the host
 * application once and keeps it in _app, reads the active selection, and works inside an undo
 * scope on a layer that EnsureLayer provides. The flange command sorts the extracted sub-paths and
 * sends open paths to PlaceFlangeEdges and closed paths through EdgeContour. Both routes place one
 * rectangle per edge end to end along X, mark the bends, then weld, tag and group the result. Each
 * finished item moves the next row along Y. A non-modal progress dialog is kept responsive by
 * calling RefreshProgress after each step, and its stop flag is checked between items and between
 * segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Localization;
using Corel.Interop.VGCore;
using Support;
using Window = System.Windows.Window;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Combines contours in the current selection and reports the numbers. One of three
        /// outcomes is shown: no sources, sources that produced no pieces (the only case passing 1
        /// as the third ShowResult argument), or pieces with a message that names skipped sources
        /// only when there were any.
        /// </summary>
        private void ReportPieceCounts()
        {
            // Nothing runs, and no host connection is made, unless the activation check passes.
            if (!RefreshActivationState()) return;
            // The connection is made lazily and cached in _app, so later commands reuse it. A
            // throw here puts the exception message in the title and ends the command.
            try { if (_app == null) _app = AddonGlobals.Connect(); }
            catch (Exception ex) { TitleText.Text = StringTable.TextResource193() + ex.Message; return; }
            // Connect can also return null without throwing; that case gets its own message.
            if (_app == null) { TitleText.Text = StringTable.TextResource194(); return; }

            try
            {
                var result = ContourCombiner.CombineSelection(_app);
                DiagnosticLog.WriteLog(StringTable.TextResource207(), result.Pieces, result.Skipped, 0, false);
                DiagnosticLog.WriteLog(StringTable.TextResource208(), string.Format(StringTable.TextResource209(), result.Sources));

                // Example: 3 sources and 0 pieces takes the second branch; 3 sources, 5 pieces and
                // 0 skipped takes the shorter message, with the sources and pieces as format
                // arguments.
                if (result.Sources == 0)
                    ShowResult(0, 0, 0, StringTable.TextResource210());
                else if (result.Pieces == 0)
                    ShowResult(0, 0, 1, StringTable.TextResource211());
                else
                    ShowResult(result.Pieces, result.Skipped, 0, result.Skipped == 0
                                              ? string.Format(StringTable.TextResource213(), result.Sources, result.Pieces)
                                              : string.Format(StringTable.TextResource212(), result.Sources, result.Pieces, result.Skipped));
            }
            catch (Exception ex)
            {
                // The log receives the whole exception text, while the user sees only its message.
                DiagnosticLog.WriteLog(StringTable.TextResource207(), StringTable.TextResource201() + ex);
                ShowError(StringTable.TextResource214() + ex.Message);
            }
        }

        /// <summary>
        /// Builds outline flanges for the selected paths after the options dialog is confirmed.
        /// Every item starts its row at the same X. A successful item advances currentY by the edge
        /// width plus 50 mm, and a skipped item leaves currentY where it is, so the next item
        /// reuses that row.
        /// </summary>
        private void RunOutlineFlange()
        {
            if (!RefreshActivationState()) return;
            // The dialog is owned by the bend dialog when one is held in _bendDlg, otherwise by
            // the window hosting this control.
            var dlg = new OutlineFlangeDialog { Owner = _bendDlg ?? Window.GetWindow(this) };
            // ShowDialog returns a nullable bool; both null and false count as cancel.
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            if (_app == null) _app = AddonGlobals.Connect();
            if (_app == null) { TitleText.Text = StringTable.TextResource194(); return; }

            // ActiveSelection wraps the selected shapes in its Shapes collection. An empty
            // selection stops here, before any layer or undo scope is created.
            Shape? workingShape = _app.ActiveSelection;
            if (workingShape == null || workingShape.Shapes == null || workingShape.Shapes.Count < 1)
            {
                TitleText.Text = StringTable.TextResource215();
                return;
            }

            try
            {
                var helper = new VGCorelHost(_app);
                // The returned layer name is passed to every shape-creating call below, so all
                // output lands on one layer.
                string layerName = helper.EnsureLayer(StringTable.TextResource216());

                // The using block disposes the undo scope on every exit, including the early
                // return when nothing is eligible and any exception that escapes the loop.
                using (helper.BeginUndoScope(StringTable.TextResource217()))
                {
                    var selectedShapes = new List<Shape>();
                    // The host's Shapes collection is indexed from 1, hence the loop from 1 to
                    // Count inclusive.
                    for (int i = 1; i <= workingShape.Shapes.Count; i++) selectedShapes.Add(workingShape.Shapes[i]);

                    // Besides the sub-path items, CollectOutlines returns the selection's top and
                    // left in millimetres, which anchor the whole layout.
                    var sourceData = OutlineExtractor.CollectOutlines(helper, selectedShapes);
                    var items = sourceData.Items;
                    double selectionTop = sourceData.TopMm;
                    double selectionLeft = sourceData.LeftMm;
                    var counters = SelectionReports.CreateResult(selectedShapes.Count, items.Count);
                    DiagnosticLog.WriteLog(StringTable.TextResource218(), counters.Summary);

                    // With nothing eligible, the summary is shown in the title and the method
                    // returns without opening the progress window.
                    if (counters.EligibleCount == 0)
                    {
                        TitleText.Text = counters.Summary;
                        return;
                    }

                    // Sorting by the first thumbnail point's X and then its Y makes output rows
                    // follow the sources from left to right. Each item must have at least one
                    // thumbnail point.
                    items = items.OrderBy(i => i.ThumbnailPoints[0].X).ThenBy(i => i.ThumbnailPoints[0].Y).ToList();

                    // Example: a selection left of 20 mm and an edge width of 50 mm give a start X
                    // of 100 mm, leaving room on the left where thumbnails are placed at
                    // selectionLeft.
                    double currentX = selectionLeft + dlg.EdgeWidthMm + 30.0;
                    double currentY = selectionTop + 100.0;
                    int successCount = 0;
                    int skippedCount = 0;
                    int mergedCornerCount = 0;

                    // The window is shown non-modally so this loop keeps running. Its stop flag is
                    // read between items and between segments.
                    var progressWindow = new OutlineProgressDialog
                    {
                        Owner = _bendDlg ?? Window.GetWindow(this)
                    };
                    progressWindow.Show();
                    RefreshProgress(progressWindow);

                    for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                    {
                        // A stop request is honoured before the next item starts, so no partial
                        // item is begun.
                        if (progressWindow.StopRequested) break;

                        var item = items[itemIndex];
                        progressWindow.BeginItem(itemIndex + 1, items.Count, string.Format(StringTable.TextResource219(), itemIndex + 1, items.Count));
                        RefreshProgress(progressWindow);

                        try
                        {
                            progressWindow.UpdateCurrent(10, StringTable.TextResource144());
                            RefreshProgress(progressWindow);

                            // The edge list comes from the item's own sub-path, so one shape with
                            // several sub-paths yields several rows.
                            var edges = helper.GetShapeEdgeDataMm(item.Shape, item.SubPathIndex);

                            // Open paths are laid out entirely by PlaceFlangeEdges, which returns
                            // false when it drew nothing. Only a true result moves currentY to the
                            // next row.
                            if (!item.IsClosed)
                            {
                                bool ok = PlaceFlangeEdges(
                                         helper,
                                         layerName,
                                         item,
                                         edges,
                                         dlg,
                                         currentX,
                                         currentY,
                                         ref mergedCornerCount);

                                if (!ok)
                                {
                                    skippedCount++;
                                    progressWindow.CompleteItem(itemIndex + 1, items.Count);
                                    RefreshProgress(progressWindow);
                                }
                                else
                                {
                                    successCount++;
                                    progressWindow.CompleteItem(itemIndex + 1, items.Count);
                                    RefreshProgress(progressWindow);
                                    currentY += dlg.EdgeWidthMm + 50.0;
                                }
                                continue;
                            }

                            // Closed paths first have their edges built and then simplified with
                            // the dialog's ignore angle. The number of joints removed is added to
                            // the total reported at the end.
                            var segments = EdgeContour.SimplifyEdges(
                                EdgeContour.BuildEdges(edges),
                                dlg.IgnoreAngleDeg,
                                out int removedJoints);
                            mergedCornerCount += removedJoints;

                            // A contour that simplifies to nothing counts as skipped and does not
                            // take up a row.
                            if (segments.Count < 1)
                            {
                                skippedCount++;
                                progressWindow.CompleteItem(itemIndex + 1, items.Count);
                                RefreshProgress(progressWindow);
                                continue;
                            }

                            progressWindow.UpdateCurrent(25, StringTable.TextResource220());
                            RefreshProgress(progressWindow);

                            // Sticks are kept apart from bend marks because only the sticks are
                            // welded, while marks are only grouped.
                            var createdSticks = new List<Shape>();
                            var createdMarks = new List<Shape>();
                            double currentXForItem = currentX;

                            // Each segment becomes a rectangle of its length by the edge width,
                            // placed right after the previous one. Example: segments of 40 and 60
                            // mm starting at X 100 give sticks over 100–140 and 140–200.
                            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
                            {
                                var seg = segments[segmentIndex];
                                double stickLength = seg.LengthMm;

                                var stickPoints = new List<(double X, double Y)>
                                {
                                    (currentXForItem, currentY),
                                    (currentXForItem + stickLength, currentY),
                                    (currentXForItem + stickLength, currentY + dlg.EdgeWidthMm),
                                    (currentXForItem, currentY + dlg.EdgeWidthMm)
                                };

                                // The polyline is created closed. A null result is dropped, but X
                                // still advances by the segment length.
                                var stickShape = helper.CreatePolyline(layerName, stickPoints, true, StringTable.TextResource145());
                                if (stickShape != null) createdSticks.Add(stickShape);

                                // Bend marks go only between consecutive sticks, never after the
                                // last one, and are not drawn at all in break mode.
                                if (segmentIndex < segments.Count - 1)
                                {
                                    if (!dlg.IsBreakMode)
                                    {
                                        // The bend sits at the right end of the current stick;
                                        // start and end are the strip's two long edges at that X.
                                        var breakLocationStart = (currentXForItem + stickLength, currentY);
                                        var breakLocationEnd = (currentXForItem + stickLength, currentY + dlg.EdgeWidthMm);

                                        if (dlg.UseMicroLink)
                                        {
                                            double microSegmentStartOffset = 0.0;

                                            // This lays micro-links down the bend line with the
                                            // dialog's link length and gap. For example, with 15
                                            // mm links, 5 mm gaps and a 50 mm width the links run
                                            // 0–15, 20–35 and 40–50, and the last one is clipped
                                            // to the width. The 0.000001
                                            // tolerance stops rounding error from producing a
                                            // zero-length link at the far edge. With a 35 mm width
                                            // the loop ends after 0–15 and 20–35, because the next
                                            // start (40) is past the edge.
                                            while (microSegmentStartOffset < dlg.EdgeWidthMm - 0.000001)
                                            {
                                                double microSegmentEndOffset = Math.Min(microSegmentStartOffset + dlg.MicroLinkSegmentMm, dlg.EdgeWidthMm);

                                                var microStart = (breakLocationStart.Item1, breakLocationStart.Item2 + microSegmentStartOffset);
                                                var microEnd = (breakLocationStart.Item1, breakLocationStart.Item2 + microSegmentEndOffset);

                                                // The tuple is an RGB color for the link line;
                                                // shapes that come back null are left out of the
                                                // group.
                                                var microLink = helper.CreateMarkLine(layerName, microStart, microEnd, StringTable.TextResource145(), (0, 90, 170), 1);
                                                if (microLink != null) createdMarks.Add(microLink);

                                                // The next link starts one gap past the end of this
                                                // one.
                                                microSegmentStartOffset = microSegmentEndOffset + dlg.MicroLinkGapMm;
                                            }
                                        }
                                        else
                                        {
                                            // Notches are at most 10 mm but never longer than half
                                            // the width. A 50 mm width gives 10 mm notches, and a
                                            // 12 mm width gives 6 mm notches that meet at the
                                            // middle without overlapping.
                                            double notchSizeMm = Math.Min(10.0, dlg.EdgeWidthMm / 2.0);

                                            // One notch runs inward from the strip's first long
                                            // edge, and the other runs back from the opposite
                                            // edge.
                                            var topNotch = helper.AddMarkLine(
                                                 layerName,
                                                 breakLocationStart,
                                                 (breakLocationStart.Item1, breakLocationStart.Item2 + notchSizeMm),
                                                 (255, 0, 0),
                                                 1);

                                            var bottomNotch = helper.AddMarkLine(
                                                 layerName,
                                                 (breakLocationEnd.Item1, breakLocationEnd.Item2 - notchSizeMm),
                                                 breakLocationEnd,
                                                 (255, 0, 0),
                                                 1);

                                            if (topNotch != null) createdMarks.Add(topNotch);
                                            if (bottomNotch != null) createdMarks.Add(bottomNotch);
                                        }
                                    }
                                }

                                // X always advances by the segment length, whether or not the
                                // stick was created, so later bend positions stay true to the
                                // source.
                                currentXForItem += stickLength;

                                // This step fills 25–70% of the item's progress. Example: with 4
                                // segments, the second finished segment reports 25 + 45 × 2 / 4 =
                                // 47.5.
                                progressWindow.UpdateCurrent(
                                     25.0 + 45.0 * (segmentIndex + 1) / segments.Count,
                                     StringTable.TextResource221());
                                RefreshProgress(progressWindow);

                                // Breaking here leaves this item's sticks and marks on the page
                                // ungrouped and uncounted. The check after the loop then ends the
                                // item loop too.
                                if (progressWindow.StopRequested) break;
                            }

                            if (progressWindow.StopRequested) break;

                            progressWindow.UpdateCurrent(78, dlg.IsBreakMode ? StringTable.TextResource223() : StringTable.TextResource222());
                            RefreshProgress(progressWindow);

                            // Outside break mode, several sticks are welded into one body and a
                            // single stick is used as it is. In break mode the sticks stay
                            // separate and no body is made.
                            Shape? mainOutlineBody = dlg.IsBreakMode
                                 ? null
                                 : (createdSticks.Count > 1 ? helper.WeldShapes(createdSticks.ToArray()) : createdSticks.FirstOrDefault());

                            Shape? thumbnailPack = null;
                            // In break mode the tag is attached to the first stick only.
                            Shape? selectableGeometry = dlg.IsBreakMode ? createdSticks.FirstOrDefault() : mainOutlineBody;

                            if (dlg.UseThumbnailTag && selectableGeometry != null)
                            {
                                // The tag pack is placed at the selection's left edge, level with
                                // the middle of the strip. The first segment's start point is
                                // passed along with the source thumbnail points; this route passes
                                // true where the open-path route passes false.
                                var tagParts = TagBuilder.CreateThumbnailPack(
                                     helper,
                                     layerName,
                                     selectableGeometry,
                                     item.ThumbnailPoints,
                                     segments[0].Start,
                                     true,
                                     dlg.TagSizeMm,
                                     selectionLeft,
                                     currentY + dlg.EdgeWidthMm / 2.0);

                                // The tag builder returns the body to use from now on, which
                                // replaces the welded or first-stick geometry.
                                selectableGeometry = tagParts.MainBody;
                                thumbnailPack = tagParts.ThumbnailPack;
                            }

                            var finalParts = new List<Shape>();

                            if (!dlg.IsBreakMode)
                            {
                                if (selectableGeometry != null)
                                    finalParts.Add(selectableGeometry);

                                if (thumbnailPack != null)
                                    finalParts.Add(thumbnailPack);

                                // Null marks are filtered out so GroupShapes receives only real
                                // shapes.
                                finalParts.AddRange(createdMarks.Where(x => x != null));

                                // Grouping needs at least two parts. Before grouping, the body is
                                // sent to the back and the tag to the front so the tag is not
                                // hidden. Ordering failures are swallowed so that grouping still
                                // happens.
                                if (finalParts.Count > 1)
                                {
                                    if (selectableGeometry != null)
                                    {
                                        try { selectableGeometry.OrderToBack(); } catch { }
                                    }

                                    if (thumbnailPack != null)
                                    {
                                        try { thumbnailPack.OrderToFront(); } catch { }
                                    }

                                    helper.GroupShapes(finalParts.ToArray());
                                }
                            }
                            else if (dlg.UseThumbnailTag)
                            {
                                // In break mode only the tag's body and pack are grouped, and the
                                // remaining sticks and marks stay loose.
                                var geometryParts = new List<Shape>();
                                if (selectableGeometry != null) geometryParts.Add(selectableGeometry);
                                if (thumbnailPack != null) geometryParts.Add(thumbnailPack);

                                if (geometryParts.Count > 1)
                                {
                                    if (selectableGeometry != null) { try { selectableGeometry.OrderToBack(); } catch { } }
                                    if (thumbnailPack != null) { try { thumbnailPack.OrderToFront(); } catch { } }
                                    helper.GroupShapes(geometryParts.ToArray());
                                }
                            }

                            // Without a tag, a separate thumbnail and marker are drawn at the
                            // selection's left edge, with one tenth of the edge width passed as
                            // the last argument.
                            if (!dlg.UseThumbnailTag)
                            {
                                progressWindow.UpdateCurrent(90, StringTable.TextResource224());
                                RefreshProgress(progressWindow);

                                var thumbVisual = ThumbnailBuilder.CreateThumbnail(
                                         helper,
                                         layerName,
                                         item.ThumbnailPoints,
                                         selectionLeft,
                                         currentY,
                                         dlg.EdgeWidthMm,
                                         segments[0].Start,
                                         out var thumbnailMarker,
                                         true,
                                         dlg.EdgeWidthMm / 10.0);

                                var thumbParts = new List<Shape>();

                                if (thumbVisual != null)
                                    thumbParts.Add(thumbVisual);

                                if (thumbnailMarker != null)
                                    thumbParts.Add(thumbnailMarker);

                                // The thumbnail and marker are grouped only when both exist, and
                                // the group is brought to the front.
                                if (thumbParts.Count > 1)
                                {
                                    var thumbAssembly = helper.GroupShapes(thumbParts.ToArray());
                                    if (thumbAssembly != null)
                                    {
                                        try { thumbAssembly.OrderToFront(); } catch { }
                                    }
                                }
                            }

                            // Example: with a 50 mm edge width, the next item's row starts 100 mm
                            // further along Y.
                            successCount++;
                            progressWindow.CompleteItem(itemIndex + 1, items.Count);
                            RefreshProgress(progressWindow);
                            currentY += dlg.EdgeWidthMm + 50.0;
                        }
                        catch (Exception ex)
                        {
                            // A failure counts the item as skipped, logs it with its one-based
                            // number, and lets the loop go on to the next item. Shapes already
                            // created for the item stay on the page, and currentY does not move.
                            skippedCount++;
                            DiagnosticLog.WriteLog(StringTable.TextResource226(), string.Format(StringTable.TextResource148(), itemIndex + 1, ex.Message));
                            progressWindow.CompleteItem(itemIndex + 1, items.Count);
                        }
                    }

                    // The stop state is read before the progress window is closed, because closing
                    // it counts as a stop; the window closes before the refresh and the reporting.
                    bool stopped = progressWindow.StopRequested;
                    progressWindow.Close();
                    // The host view is refreshed once, after all items are done, instead of after
                    // every item.
                    helper.Refresh();

                    // The stopped flag picks the final message. The stopped message reports only
                    // the success count, and the normal one also gives the merged-corner total.
                    LogStatistics(StringTable.TextResource225(), successCount, skippedCount, stopped);
                    DiagnosticLog.WriteLog(StringTable.TextResource226(), string.Format(StringTable.TextResource227(), mergedCornerCount));

                    ShowResult(successCount, skippedCount, 0, stopped
                         ? string.Format(StringTable.TextResource229(), successCount)
                         : string.Format(StringTable.TextResource228(), successCount, mergedCornerCount));
                }
            }
            catch (Exception ex) { LogAndShowError(StringTable.TextResource225(), StringTable.TextResource230(), ex); }
        }

        /// <summary>
        /// Lays out an open sub-path as a single row of sticks. It returns false, having drawn
        /// nothing, when there are no edges, when merging leaves none, or when no stick could be
        /// created. The two unnamed doubles in each edge tuple are not read here.
        /// </summary>
        private static bool PlaceFlangeEdges(
            VGCorelHost helper,
            string layerName,
            OutlineExtractor.SubPathInfo item,
            List<((double X, double Y) Start, (double X, double Y) End, double LengthMm, double, double)> edges,
            OutlineFlangeDialog dlg,
            double currentX,
            double currentY,
            ref int mergedCornerCount)
        {
            if (edges.Count == 0) return false;
            // Edges are reversed when the first one does not begin at the item's first thumbnail
            // point, so the strip runs from the same end the thumbnail marks.
            if (!PointsEqual(edges[0].Start, item.ThumbnailPoints[0]))
                edges = ReverseEdges(edges);

            // Merged joints are added to the caller's counter through ref. This happens even when
            // the method later returns false.
            edges = MergeShortEdges(edges, dlg.IgnoreAngleDeg, out int ignoredJoints);
            mergedCornerCount += ignoredJoints;
            if (edges.Count == 0) return false;

            var createdSticks = new List<Shape>();
            var createdMarks = new List<Shape>();
            double currentXForItem = currentX;

            foreach (var edge in edges)
            {
                // Edges of 0.001 mm or shorter get no stick and do not advance X.
                if (edge.LengthMm <= 0.001) continue;
                double stickLength = edge.LengthMm;
                var stickPoints = new List<(double X, double Y)>
                {
                    (currentXForItem, currentY),
                    (currentXForItem + stickLength, currentY),
                    (currentXForItem + stickLength, currentY + dlg.EdgeWidthMm),
                    (currentXForItem, currentY + dlg.EdgeWidthMm)
                };

                var shape = helper.CreatePolyline(layerName, stickPoints, true, StringTable.TextResource145());
                if (shape != null) createdSticks.Add(shape);
                currentXForItem += stickLength;
            }

            if (createdSticks.Count == 0) return false;

            if (!dlg.IsBreakMode)
            {
                // Bend X positions are the running sums of edge lengths from currentX. Example:
                // edges of 30, 20 and 50 mm give marks at currentX + 30 and currentX + 50.
                for (int i = 1; i < edges.Count; i++)
                {
                    double x = currentX + edges.Take(i).Sum(e => e.LengthMm);
                    var start = (x, currentY);
                    var end = (x, currentY + dlg.EdgeWidthMm);

                    if (dlg.UseMicroLink)
                    {
                        // Micro-link drawing is handed to AddMicroLinkCurve, which adds the shapes
                        // it creates to createdMarks.
                        AddMicroLinkCurve(helper, layerName, createdMarks, start, end, dlg.MicroLinkSegmentMm, dlg.MicroLinkGapMm, 5.0);
                    }
                    else
                    {
                        double notch = Math.Min(10.0, dlg.EdgeWidthMm / 2.0);
                        // Results go straight into createdMarks; any nulls are filtered out when
                        // the group parts are assembled.
                        createdMarks.Add(helper.AddMarkLine(layerName, start, (start.Item1, start.Item2 + notch), (255, 0, 0), 1));
                        createdMarks.Add(helper.AddMarkLine(layerName, (end.Item1, end.Item2 - notch), end, (255, 0, 0), 1));
                    }
                }

                Shape? finalBody = createdSticks.Count > 1 ? helper.WeldShapes(createdSticks.ToArray()) : createdSticks[0];
                Shape? selectableBody = finalBody;
                Shape? thumbnailPack = null;
                if (dlg.UseThumbnailTag && finalBody != null)
                {
                    // For open paths the tag is anchored at currentX instead of the selection's
                    // left edge, and false is passed where closed contours pass true.
                    var tagParts = TagBuilder.CreateThumbnailPack(helper, layerName, finalBody, item.ThumbnailPoints, edges[0].Start, false, dlg.TagSizeMm, currentX, currentY + dlg.EdgeWidthMm / 2);
                    selectableBody = tagParts.MainBody;
                    thumbnailPack = tagParts.ThumbnailPack;
                }

                // The body goes first, so sending it to the back keeps it under the tag and the
                // marks within the group.
                var parts = new List<Shape> { selectableBody };
                if (thumbnailPack != null) parts.Add(thumbnailPack);
                parts.AddRange(createdMarks.Where(x => x != null));

                if (parts.Count > 1)
                {
                    if (selectableBody != null) try { selectableBody.OrderToBack(); } catch { }
                    if (thumbnailPack != null) try { thumbnailPack.OrderToFront(); } catch { }
                    helper.GroupShapes(parts.ToArray());
                }
            }
            else if (dlg.UseThumbnailTag)
            {
                // In break mode only the first stick is tagged and grouped with its pack; the
                // other sticks stay separate.
                var geometry = createdSticks.FirstOrDefault();
                if (geometry != null)
                {
                    var tagParts = TagBuilder.CreateThumbnailPack(helper, layerName, geometry, item.ThumbnailPoints, edges[0].Start, false, dlg.TagSizeMm, currentX, currentY + dlg.EdgeWidthMm / 2);
                    var parts = new List<Shape>();
                    if (tagParts.MainBody != null) parts.Add(tagParts.MainBody);
                    if (tagParts.ThumbnailPack != null) parts.Add(tagParts.ThumbnailPack);
                    if (parts.Count > 1)
                    {
                        try { tagParts.MainBody?.OrderToBack(); } catch { }
                        try { tagParts.ThumbnailPack?.OrderToFront(); } catch { }
                        helper.GroupShapes(parts.ToArray());
                    }
                }
            }

            if (!dlg.UseThumbnailTag)
            {
                // Since the caller's currentX is selectionLeft plus the edge width plus 30 mm,
                // this X works back to selectionLeft. Example: 100 − 50 − 30 = 20.
                var thumbnail = ThumbnailBuilder.CreateThumbnail(helper, layerName, item.ThumbnailPoints, currentX - dlg.EdgeWidthMm - 30.0, currentY, dlg.EdgeWidthMm, edges[0].Start, out var thumbnailMarker, false, dlg.EdgeWidthMm / 10.0);
                var parts = new List<Shape>();
                if (thumbnail != null) parts.Add(thumbnail);
                if (thumbnailMarker != null) parts.Add(thumbnailMarker);
                if (parts.Count > 1) helper.GroupShapes(parts.ToArray());
            }

            // Reaching here means at least one stick was created.
            return true;
        }

        /// <summary>
        /// Invoking an empty action at Background priority blocks until the dispatcher has handled
        /// pending higher-priority work such as input and rendering. That lets the dialog repaint
        /// and register stop clicks while the layout loop runs on the UI thread. A null or hidden
        /// dialog makes this a no-op.
        /// </summary>
        private static void RefreshProgress(OutlineProgressDialog? dialog)
        {
            if (dialog == null || !dialog.IsVisible) return;
            dialog.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds pipe strips from the centerlines in the selection and cuts holes against the
        /// target shapes found with them. It follows the same steps as the flange command:
        /// activation, connection, selection, layer, undo scope, sorted items, and rows that
        /// advance along Y.
        /// </summary>
        private void RunPipeHole()
        {
            if (!RefreshActivationState()) return;
            // Unlike the flange dialog, this one is always owned by the window hosting the
            // control.
            var dlg = new PipeHoleDialog { Owner = Window.GetWindow(this) };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            if (_app == null) _app = AddonGlobals.Connect();
            if (_app == null) { TitleText.Text = StringTable.TextResource194(); return; }

            Shape? workingShape = _app.ActiveSelection;
            if (workingShape == null || workingShape.Shapes == null || workingShape.Shapes.Count < 1)
            {
                TitleText.Text = StringTable.TextResource231();
                return;
            }

            try
            {
                var helper = new VGCorelHost(_app);
                var selectedShapes = new List<Shape>();
                for (int i = 1; i <= workingShape.Shapes.Count; i++) selectedShapes.Add(workingShape.Shapes[i]);

                string layerName = helper.EnsureLayer(StringTable.TextResource232());

                using (helper.BeginUndoScope(StringTable.TextResource233()))
                {
                    // The extraction splits the selection into centerlines to lay out and targets
                    // to check for holes, and also returns the source's top and left in
                    // millimetres.
                    var sourceData = CenterlineExtractor.ExtractCenterlines(helper, selectedShapes);
                    var items = sourceData.Centerlines;
                    var targetItems = sourceData.Targets;
                    double selectionTop = sourceData.SourceTopMm;
                    double selectionLeft = sourceData.SourceLeftMm;
                    var counters = SelectionReports.CreateResultWithChecks(selectedShapes.Count, items.Count, targetItems.Count);
                    DiagnosticLog.WriteLog(StringTable.TextResource234(), counters.Summary);

                    if (counters.EligibleCount == 0)
                    {
                        TitleText.Text = counters.Summary;
                        return;
                    }

                    // Items are sorted by the X and then the Y of their first point, so each must
                    // have at least one point.
                    items = items.OrderBy(i => i.Points[0].x).ThenBy(i => i.Points[0].y).ToList();

                    int successfulHoles = 0;
                    int successfulPipes = 0;
                    // Having no targets does not stop the run; strips are still built, and the
                    // final message changes.
                    bool noTargetsFound = (targetItems.Count == 0);

                    // Example: a left of 20 mm and a strip width of 40 mm put every strip's start
                    // at X 90.
                    double stripX = selectionLeft + dlg.StripWidthMm + 30.0;
                    double currentY = selectionTop + 100.0;

                    // The progress window is created with the item count and is disposed in the
                    // finally block below, even when an item throws.
                    var progressWindow = new BatchProgress(Window.GetWindow(this), items.Count, StringTable.TextResource235());

                    try
                    {
                        foreach (var item in items)
                        {
                            if (progressWindow.StopRequested) break;

                            // successfulPipes + 1 equals the item's position, because every item
                            // that finishes increments the counter.
                            progressWindow.StartItem(string.Format(StringTable.TextResource236(), (successfulPipes + 1), items.Count));
                            progressWindow.ReportProgress(20, StringTable.TextResource237());

                            // There is no per-item catch here. An exception from one item ends the
                            // whole loop, and the outer handler reports it.
                            int holesCreated = BuildStripsAndPipes(helper, layerName, item, targetItems, dlg, stripX, currentY);

                            successfulHoles += holesCreated;
                            successfulPipes++;

                            progressWindow.FinishItem();

                            // Example: a 40 mm strip width moves each following row 90 mm along Y.
                            currentY += dlg.StripWidthMm + 50.0;
                        }

                        // The stop flag is read before the window is disposed, and it chooses the
                        // first of the three messages. Otherwise the no-targets message wins over
                        // the normal one that counts holes.
                        helper.Refresh();
                        LogStatistics(StringTable.TextResource238(), successfulPipes, 0, progressWindow.StopRequested);
                        DiagnosticLog.WriteLog(StringTable.TextResource239(), string.Format(StringTable.TextResource240(), successfulHoles, noTargetsFound));
                        ShowResult(successfulPipes, 0, 0, progressWindow.StopRequested
                             ? string.Format(StringTable.TextResource243(), successfulPipes)
                             : noTargetsFound ? string.Format(StringTable.TextResource242(), successfulPipes)
                             : string.Format(StringTable.TextResource241(), successfulPipes, successfulHoles));
                    }
                    finally
                    {
                        progressWindow.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // This handles failures from host setup, extraction or any item. The progress
                // window has already been disposed by the inner finally.
                LogAndShowError(StringTable.TextResource238(), StringTable.TextResource244(), ex);
            }
        }
    }
}
