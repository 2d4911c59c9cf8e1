/*
 * Unrolls selected outlines into flat strips: each outline's edges are laid end to end along X, so
 * a strip's length is the sum of its edge lengths. BuildStripsAndPipes makes straight strips of
 * one width with junction marks and pipe-hole cutouts. RunSlopedLetters collects outlines from the
 * selection, shows a dialog, then for each outline calls BuildSlopedLetterPart, whose top and
 * bottom edges follow the outline's Y values. Edge lists are first turned to start at the
 * outline's first point (ReverseEdges) and near-straight corners are merged (MergeShortEdges). All
 * shapes of one run go on one layer inside one undo scope.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SheetMetal.Core;
using Support;

namespace SheetMetal.Addon
{
    /// <summary>
    /// DockerUI.xaml 的交互逻辑
    /// </summary>
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Lays each edge out as a rectangle StripWidthMm high, placed one after another from
        /// startX. For example, edges of 30 and 50 mm give rectangles spanning startX..startX+30
        /// and startX+30..startX+80. Junction marks, optional tag, pipe holes and thumbnail are
        /// added around that strip. The return value counts the hole shapes, not the strips.
        /// </summary>
        private static int BuildStripsAndPipes(VGCorelHost host, string layerName, CenterlineExtractor.Centerline item, 
                                            List<CenterlineExtractor.Target> pipeHoles, PipeHoleDialog dialog, 
                                            double startX, double startY)
        {
            // Edge data for one sub-path, in millimetres, with the turn angle at each end of every
            // edge.
            List<((double X, double Y) StartPoint, (double X, double Y) EndPoint, double LengthMm, double StartTurnAngleDeg, double EndTurnAngleDeg)> edges = host.GetShapeEdgeDataMm(item.Shape, item.SubPathIndex);
            // Reverses the list when the first edge does not begin at item.Points[0], so the
            // strip's left end matches the point later passed as the start to the tag and
            // thumbnail builders.
            if (edges.Count > 0 && !PointsEqual(edges[0].StartPoint, item.Points[0]))
            {
                edges = ReverseEdges(edges);
            }
            // Edges that meet at a turn below IgnoreAngleDeg become one longer edge, so no
            // junction mark is drawn there.
            edges = MergeShortEdges(edges, dialog.IgnoreAngleDeg, out int mergedCorners);
            var stripShapes = new List<Shape>();
            var marks = new List<Shape>();
            double currentX = startX;
            foreach (var edge in edges)
            {
                // Edges of 0.001 mm or less get no rectangle and do not advance currentX. They
                // still count in the junction loop below, where their near-zero length barely
                // moves a mark.
                if (edge.LengthMm <= 0.001) continue;
                
                Shape stripShape = host.CreatePolyline(layerName, new List<(double, double)> { 
                    (currentX, startY), (currentX + edge.LengthMm, startY), 
                    (currentX + edge.LengthMm, startY + dialog.StripWidthMm), (currentX, startY + dialog.StripWidthMm) 
                }, true, Localization.StringTable.TextResource145());
                
                // A failed rectangle is skipped, but currentX still advances, so the later
                // rectangles keep their positions.
                if (stripShape != null) {
                    if (dialog.ColorStrips) host.CopyOutlineColorToFill(stripShape, item.Shape);
                    stripShapes.Add(stripShape);
                }
                currentX += edge.LengthMm;
            }
            // With no rectangle created, the method returns before any mark, hole or thumbnail is
            // drawn.
            if (stripShapes.Count == 0) return 0;
            
            // [注入标线]：拼装长线起点裁切标线
            if (dialog.StartMark)
            {
                double midY = startY + dialog.StripWidthMm / 2.0;
                marks.Add(host.AddMarkLine(layerName, (startX, midY), (startX + 20.0, midY), (255, 0, 0), 1.0));
            }
            
            double cumulativeLength = 0;
            // Marks every boundary between consecutive edges. Edge i starts after the lengths of
            // edges 0..i-1, so lengths 30, 50 and 20 put junctions at startX+30 and startX+80.
            for (int i = 1; i < edges.Count; i++) 
            {
                // In break mode the pieces stay separate, so this exits on the first pass and no
                // junction mark is made.
                if (dialog.IsBreakMode) break; 
                
                cumulativeLength += edges[i - 1].LengthMm;
                double junctionX = startX + cumulativeLength;
                var startPt = (junctionX, startY);
                var endPt = (junctionX, startY + dialog.StripWidthMm);
                if (dialog.UseMicroLink) 
                {
                    AddMicroLinkCurve(host, layerName, marks, startPt, endPt, dialog.MicroLinkSegmentMm, dialog.MicroLinkGapMm, 5.0);
                }
                else
                {
                    // Each tick is at most 10 mm and at most half the width. A 12 mm strip gets
                    // two 6 mm ticks that meet at the midline. A 40 mm strip gets 10 mm ticks with
                    // a 20 mm gap between them.
                    double markLen = Math.Min(10.0, dialog.StripWidthMm / 2.0);
                    marks.Add(host.AddMarkLine(layerName, startPt, (startPt.Item1, startPt.Item2 + markLen), (255, 0, 0), 1.0));
                    marks.Add(host.AddMarkLine(layerName, (endPt.Item1, endPt.Item2 - markLen), endPt, (255, 0, 0), 1.0));
                }
            }
            
            // In break mode every rectangle stays its own body. Otherwise they are welded into one
            // body, and the weld is skipped when there is only one rectangle.
            var stripBodies = dialog.IsBreakMode ? stripShapes : new List<Shape> { stripShapes.Count > 1 ? host.WeldShapes(stripShapes.ToArray()) : stripShapes[0] };
            Shape thumbnailPack = null;
            // The tag builder returns a replacement main body, which takes the place of the first
            // strip body, plus a separate pack that is grouped with it below.
            if (dialog.UseThumbnailTag && stripBodies.Count > 0 && stripBodies[0] != null)
            {
                var tagPack = TagBuilder.CreateThumbnailPack(
                    host, layerName, stripBodies[0],
                    item.Points, item.Points[0], false,
                    dialog.TagSizeMm, startX, startY + dialog.StripWidthMm / 2.0);
                stripBodies[0] = tagPack.MainBody;
                thumbnailPack = tagPack.ThumbnailPack;
            }
            var holeShapes = new List<Shape>();
            foreach (var hole in pipeHoles)
            {
                // Each overlap is used as two positions along the centerline, measured from its
                // start, plus an overlap length. An overlap from 100 to 130 with length 30 gives a
                // 30 mm wide hole centred at startX+115.
                var overlaps = PolygonClipper.ClipLineToPolygon(item.Points, hole.Points);
                foreach (var overlap in overlaps)
                {
                    // Overlaps shorter than 0.1 mm make no hole.
                    if (overlap.Item3 < 0.1) continue;
                    double finalCenterX = startX + (overlap.Item1 + overlap.Item2) / 2.0;
                    double holeW = overlap.Item3;
                    // Both hole kinds fill the same box: holeW wide and PipeDiameterMm high,
                    // centred on the strip's midline. With width 40 and diameter 20, the rectangle
                    // spans startY+10 to startY+30.
                    Shape holeShape = dialog.RoundPipe ? 
                        host.CreateEllipseShape(layerName, finalCenterX, startY + dialog.StripWidthMm / 2.0, holeW, dialog.PipeDiameterMm) :
                        host.CreatePolyline(layerName, new List<(double, double)> {
                            (finalCenterX - holeW / 2.0, startY + (dialog.StripWidthMm - dialog.PipeDiameterMm)/2.0),
                            (finalCenterX + holeW / 2.0, startY + (dialog.StripWidthMm - dialog.PipeDiameterMm)/2.0),
                            (finalCenterX + holeW / 2.0, startY + (dialog.StripWidthMm + dialog.PipeDiameterMm)/2.0),
                            (finalCenterX - holeW / 2.0, startY + (dialog.StripWidthMm + dialog.PipeDiameterMm)/2.0)
                        }, true, Localization.StringTable.TextResource145()); 
                    if (holeShape != null) holeShapes.Add(holeShape);
                }
            }
            
            // Null shapes from failed host calls are dropped so that grouping only receives real
            // shapes.
            var targetShapesForGroup = new List<Shape>();
            targetShapesForGroup.AddRange(stripBodies.Where(s => s != null));
            targetShapesForGroup.AddRange(holeShapes.Where(s => s != null));
            targetShapesForGroup.AddRange(marks.Where(s => s != null)); 
            if (thumbnailPack != null) targetShapesForGroup.Add(thumbnailPack);
            
            // Grouping needs at least two shapes. The strip is sent to the back so holes and marks
            // sit over it, and the tag pack is brought to the front. Ordering errors are swallowed
            // so the group is still formed.
            if (targetShapesForGroup.Count > 1) 
            {
                if (stripBodies.Count > 0) { try { stripBodies[0].OrderToBack(); } catch { } }
                if (thumbnailPack != null) { try { thumbnailPack.OrderToFront(); } catch { } }
                host.GroupShapes(targetShapesForGroup.ToArray());
            }
            
            // Without a tag, a separate thumbnail goes StripWidthMm+30 to the left of the strip
            // and is not grouped with it.
            if (!dialog.UseThumbnailTag)
            {
                double namingX = startX - dialog.StripWidthMm - 30; 
                Shape thumbnail, startMarker;
                thumbnail = ThumbnailBuilder.CreateThumbnail(
                    host, layerName, item.Points, namingX, startY,
                    dialog.StripWidthMm, item.Points[0], out startMarker,
                    false,
                    dialog.StripWidthMm / 10.0);

                var thumbnailParts = new List<Shape>();
                if (thumbnail != null) thumbnailParts.Add(thumbnail);
                if (startMarker != null) thumbnailParts.Add(startMarker);

                // The thumbnail and its start marker are grouped only when both were created.
                if (thumbnailParts.Count > 1)
                {
                    var thumbnailGroup = host.GroupShapes(thumbnailParts.ToArray());
                    if (thumbnailGroup != null) { try { thumbnailGroup.OrderToFront(); } catch { } }
                }
            }
            return holeShapes.Count;
        }

        /// <summary>
        /// Points count as equal when both coordinates differ by at most 0.00001.
        /// </summary>
        private static bool PointsEqual((double X, double Y) a, (double X, double Y) b)
        {
            return Math.Abs(a.X - b.X) <= 0.00001 && Math.Abs(a.Y - b.Y) <= 0.00001;
        }


        /// <summary>
        /// Reverses the order of the edges and swaps each edge's start and end, along with its
        /// start and end turn angles, so every angle stays with the same corner. For example,
        /// A(P0→P1), B(P1→P2) becomes B(P2→P1), A(P1→P0). Lengths are unchanged.
        /// </summary>
        private static List<((double X, double Y) StartPoint, (double X, double Y) EndPoint, double LengthMm, double StartTurnAngleDeg, double EndTurnAngleDeg)> ReverseEdges(List<((double X, double Y) StartPoint, (double X, double Y) EndPoint, double LengthMm, double StartTurnAngleDeg, double EndTurnAngleDeg)> edges)
        {
            return edges
                .AsEnumerable()
                .Reverse()
                .Select(edge => (
                    edge.EndPoint,
                    edge.StartPoint,
                    edge.LengthMm,
                    StartTurnAngleDeg: edge.EndTurnAngleDeg,
                    EndTurnAngleDeg: edge.StartTurnAngleDeg))
                .ToList();
        }

        /// <summary>
        /// Walks the edges in order. An edge whose start turn angle is below ignoreAngleDeg is
        /// folded into the last merged entry: its end point and end angle are taken over and the
        /// lengths are added. Any other edge starts a new entry. With a threshold of 5, edges 10
        /// (start 0°), 20 (start 3°) and 15 (start 90°) become 30 and 15, with one merged corner. A
        /// merged entry's start and end are no longer joined by a straight edge of that length.
        /// </summary>
        private static List<((double X, double Y) StartPoint, (double X, double Y) EndPoint, double LengthMm, double StartTurnAngleDeg, double EndTurnAngleDeg)> MergeShortEdges(List<((double X, double Y) StartPoint, (double X, double Y) EndPoint, double LengthMm, double StartTurnAngleDeg, double EndTurnAngleDeg)> edges, double ignoreAngleDeg, out int mergedCornerCount)
        {
            mergedCornerCount = 0;
            // Null input, fewer than two edges, or a threshold of zero or less returns the same
            // list untouched, with a count of 0.
            if (edges == null || edges.Count < 2 || ignoreAngleDeg <= 0.0)
            {
                return edges;
            }

            var merged = new List<PolyEdge>();
            for (int i = 0; i < edges.Count; i++)
            {
                var edge = edges[i];
                if (merged.Count > 0 && i > 0 && edge.StartTurnAngleDeg < ignoreAngleDeg)
                {
                    var last = merged[merged.Count - 1];
                    last.End = edge.EndPoint;
                    last.LengthMm = last.LengthMm + edge.LengthMm;
                    last.EndTurnAngleDeg = edge.EndTurnAngleDeg;
                    mergedCornerCount++;
                }
                else
                {
                    merged.Add(new PolyEdge
                    {
                        Start = edge.StartPoint,
                        End = edge.EndPoint,
                        LengthMm = edge.LengthMm,
                        StartTurnAngleDeg = edge.StartTurnAngleDeg,
                        EndTurnAngleDeg = edge.EndTurnAngleDeg
                    });
                }
            }

            return merged.Select(e => (e.Start, e.End, e.LengthMm, e.StartTurnAngleDeg, e.EndTurnAngleDeg)).ToList();
        }


        /// <summary>
        /// Sum of the straight distances between consecutive points; 0 for fewer than two points.
        /// </summary>
        private static double MeasurePathLength(IReadOnlyList<(double X, double Y)> points)
        {
            double length = 0;
            for (int i = 1; i < points.Count; i++)
            {
                length += GetDistance(points[i - 1], points[i]);
            }
            return length;
        }

        /// <summary>
        /// Entry point for sloped letters: it checks activation and connection, collects outlines,
        /// asks for settings, then builds one row per outline, stacked downward in Y. The height
        /// drawings are added at the end.
        /// </summary>
        private void RunSlopedLetters()
        {
            // Either check failing ends the run here, before the selection is read.
            if (!RefreshActivationState()) return;
            if (!EnsureConnected()) return;
            
            Shape selShape = _app.ActiveSelection;
            // Without at least one selected child shape, only a message in the title text is
            // shown.
            if (selShape == null || selShape.Shapes == null || selShape.Shapes.Count < 1)
            {
                TitleText.Text = Localization.StringTable.TextResource245(); 
                return;
            }
            try
            {
                VGCorelHost host = new VGCorelHost(_app);
                var selectedShapes = new List<Shape>();
                // The host's shape collection is indexed from 1.
                for (int i = 1; i <= selShape.Shapes.Count; i++)
                {
                    selectedShapes.Add(selShape.Shapes[i]);
                }
                var parsed = OutlineExtractor.CollectOutlines(host, selectedShapes);
                // Rows are built in order of bottom edge, then left edge.
                var items = parsed.Items.OrderBy(item => item.BottomMm).ThenBy(item => item.LeftMm).ToList();
                if (items.Count == 0)
                {
                    TitleText.Text = Localization.StringTable.TextResource246(); 
                    return;
                }
                
                // Total vertical span of all items, top-most top minus bottom-most bottom, floored
                // at 0.001. For example, tops up to 120 and bottoms down to 20 give 100. This
                // value seeds the dialog and is the strip width used for every part.
                double stripWidthMm = Math.Max(0.001, parsed.Items.Max(item => item.TopMm) - parsed.Items.Min(item => item.BottomMm));
                // The shared Y band of all thumbnail points. Every part maps its Y values against
                // this same band, so parts stay comparable.
                double minY = parsed.Items.Min(item => item.ThumbnailPoints.Min(p => p.Item2));
                double maxY = parsed.Items.Max(item => item.ThumbnailPoints.Max(p => p.Item2));

                var dialog = new SlopedLetterDialog(stripWidthMm) { Owner = System.Windows.Window.GetWindow(this) };
                // Cancelling returns before the layer or undo scope is created, so nothing is
                // drawn.
                if (dialog.ShowDialog() != true) return;

                string layerName = host.EnsureLayer(Localization.StringTable.TextResource247()); 
                // Every shape made below falls in this one scope, so a single undo removes the
                // whole batch.
                using (var undoScope = host.BeginUndoScope(Localization.StringTable.TextResource248()))
                {
                    // Output starts StripWidthMm+320 right of the selection and 100 above its top.
                    // Thumbnails sit 190 left of startX.
                    double startX = parsed.LeftMm + stripWidthMm + 320;
                    double currentY = parsed.TopMm + 100;
                    int successCount = 0;
                    int failCount = 0;
                    int mergedCornerCount = 0;
                    double labelEdgeX = startX - 140 - 50;
                    using (var progress = new BatchProgress(System.Windows.Window.GetWindow(this), items.Count, Localization.StringTable.TextResource249()))
                    {
                        foreach (var item in items)
                        {
                            if (progress.StopRequested) break;
                            progress.StartItem(string.Format(Localization.StringTable.TextResource250(), successCount + failCount + 1, items.Count));
                            progress.ReportProgress(20, Localization.StringTable.TextResource144());

                            // Row step for skipped items: the item's thumbnail height, at least
                            // 20, plus 50. A height of 80 gives 130, and a height of 5 gives 70.
                            double rowPitch = Math.Max(20, item.ThumbnailPoints.Max(p => p.Item2) - item.ThumbnailPoints.Min(p => p.Item2)) + 50;
                            
                            List<((double X, double Y) StartPoint, (double X, double Y) EndPoint, double LengthMm, double StartTurnAngleDeg, double EndTurnAngleDeg)> edges = host.GetShapeEdgeDataMm(item.Shape, item.SubPathIndex);
                            // Failed items still advance currentY, so later rows keep their
                            // places.
                            if (edges.Count == 0)
                            {
                                failCount++;
                                progress.FinishItem();
                                currentY += rowPitch;
                                continue;
                            }
                            List<PolyEdge> polyEdges;
                            // Closed outlines go through EdgeContour. Open ones are turned to
                            // start at ThumbnailPoints[0] and merged here, and their turn angles
                            // are not carried into PolyEdge.
                            if (item.IsClosed)
                            {
                                polyEdges = EdgeContour.BuildEdges(edges);
                                polyEdges = EdgeContour.SimplifyEdges(polyEdges, dialog.IgnoreAngleDeg, out int mergedClosed);
                                mergedCornerCount += mergedClosed;
                            }
                            else
                            {
                                if (!PointsEqual(edges[0].StartPoint, item.ThumbnailPoints[0]))
                                {
                                    edges = ReverseEdges(edges);
                                }
                                edges = MergeShortEdges(edges, dialog.IgnoreAngleDeg, out int mergedOpen);
                                mergedCornerCount += mergedOpen;
                                polyEdges = edges.Select(edge => new PolyEdge { Start = edge.StartPoint, End = edge.EndPoint, LengthMm = edge.LengthMm }).ToList();
                            }
                            if (polyEdges.Count == 0)
                            {
                                failCount++;
                                progress.FinishItem();
                                currentY += rowPitch;
                                continue;
                            }

                            progress.ReportProgress(45, Localization.StringTable.TextResource251());

                            // Returns false when the front height would be negative or the path is
                            // degenerate. The item is then counted as a failure.
                            if (!BuildSlopedLetterPart(host, layerName, item, polyEdges, dialog,
                                stripWidthMm, minY, maxY, startX, currentY, out double groupHeight))
                            {
                                failCount++;
                                progress.FinishItem();
                                currentY += rowPitch;
                                continue;
                            }
                            // The thumbnail is 140 high and starts 40 below the row base. It uses
                            // the first edge's start as its start marker.
                            double namingY = currentY - 40;  
                            double namingH = 140;
                            Shape startMarker;
                            ThumbnailBuilder.CreateThumbnail(
                                host, layerName, item.ThumbnailPoints, labelEdgeX, namingY,
                                namingH, polyEdges[0].Start, out startMarker,
                                item.IsClosed,
                                20);
                            successCount++;
                            progress.FinishItem();
                            // The next row moves down by the largest of rowPitch, the part height
                            // plus 50, and 185. For example, rowPitch 130 with a back height of
                            // 200 gives 250.
                            currentY += Math.Max(Math.Max(rowPitch, groupHeight + 50), 185);
                        }
                        if (successCount > 0) 
                        {
                            // The height drawings are added only when at least one part was built,
                            // and start at the first row's base.
                            AddHeightDimensions(host, layerName, items, parsed, dialog, stripWidthMm, startX, parsed.TopMm + 100);
                        }
                        
                        host.Refresh();
                        LogStatistics(Localization.StringTable.TextResource252(), successCount, failCount, progress.StopRequested);
                        DiagnosticLog.WriteLog(Localization.StringTable.TextResource253(), string.Format(Localization.StringTable.TextResource227(), mergedCornerCount));
                        // A stopped run reports only the success count; a completed run also
                        // reports merged corners.
                        ShowResult(successCount, failCount, 0, progress.StopRequested
                            ? string.Format(Localization.StringTable.TextResource255(), successCount)
                            : string.Format(Localization.StringTable.TextResource254(), successCount, mergedCornerCount));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the batch ends up here. The using blocks have already disposed
                // the progress window and the undo scope.
                LogAndShowError(Localization.StringTable.TextResource252(), Localization.StringTable.TextResource256(), ex);
            }
        }

        /// <summary>
        /// Each path point becomes one top and one bottom point: X from distance along the path, Y
        /// from ComputeTopEdge and ComputeBottomEdge with the shared layout. The cut drops are
        /// width × tan(angle), so a width of 100 and 10° gives about 17.63. The method returns
        /// false before drawing when the computed front height is negative. groupHeight is set to
        /// the back height only after that check.
        /// </summary>
        private static bool BuildSlopedLetterPart(VGCorelHost host, string layerName, OutlineExtractor.SubPathInfo item, List<PolyEdge> edges, SlopedLetterDialog dialog,
           double stripWidthMm, double minY, double maxY,
           double startX, double rowBaseY, out double groupHeight)
        {
            RowLayout layout = new RowLayout();
            layout.rowBaseY = rowBaseY;
            groupHeight = 0;
            layout.minY = minY;
            // Floored at 0.000001 so the source height is always positive, even when all points
            // share one Y.
            layout.sourceHeight = Math.Max(0.000001, maxY - minY);
            layout.backHeight = dialog.BackHeightMm;
            layout.topDrop = stripWidthMm * Math.Tan(dialog.TopCutAngleDeg * Math.PI / 180.0);
            layout.bottomDrop = stripWidthMm * Math.Tan(dialog.BottomCutAngleDeg * Math.PI / 180.0);
            if (SlopedLetterDialog.CalculateFrontHeight(layout.backHeight, stripWidthMm, dialog.TopCutAngleDeg, dialog.BottomCutAngleDeg) < 0) return false;
            groupHeight = layout.backHeight;

            var marks = new List<Shape>();
            double totalLength = edges.Sum(edge => Math.Max(0.0, edge.LengthMm));
            List<(double, double)> path = OrientPathToFirstEdge(host, item, edges);
            if (path.Count < 2 || totalLength <= 0.001) return false;

            // The first sample sits at startX. Every sample keeps its top and bottom Y, for
            // slicing in break mode.
            var topPoints = new List<(double X, double Y)> { (startX, ComputeTopEdge(path[0].Item2, ref layout)) };
            var bottomPoints = new List<(double X, double Y)> { (startX, ComputeBottomEdge(path[0].Item2, ref layout)) };
            var samples = new List<(double X, double Top, double Bottom)> { (startX, ComputeTopEdge(path[0].Item2, ref layout), ComputeBottomEdge(path[0].Item2, ref layout)) };

            double pathLength = 0;
            for (int i = 1; i < path.Count; i++)
            {
                pathLength += GetDistance(path[i - 1], path[i]);
            }
            if (pathLength <= 0.001) return false;

            // Stretches path distances to the edge total so the last point lands at
            // startX+totalLength. A total of 300 over a path of 250 gives a scale of 1.2, so a
            // point 100 along is placed at startX+120.
            double scale = totalLength / pathLength;
            double walked = 0;
            for (int i = 1; i < path.Count; i++)
            {
                walked += GetDistance(path[i - 1], path[i]);
                double x = startX + walked * scale;
                double topY = ComputeTopEdge(path[i].Item2, ref layout);
                double bottomY = ComputeBottomEdge(path[i].Item2, ref layout);
                topPoints.Add((x, topY));
                bottomPoints.Add((x, bottomY));
                samples.Add((x, topY, bottomY));
            }

            Shape outlineShape = null;
            Shape thumbnailPack = null;
            Shape firstPiece = null;
            bool created = false;
            // Each edge becomes a slice of the sampled profile between its running X bounds.
            // Negative lengths count as 0, and the last slice ends exactly at startX+totalLength.
            if (dialog.IsBreakMode)
            {
                double segmentStart = startX;
                for (int i = 0; i < edges.Count; i++)
                {
                    double segmentEnd = i == edges.Count - 1 ? startX + totalLength : segmentStart + Math.Max(0, edges[i].LengthMm);
                    Shape piece = BuildSlopePolyline(host, layerName, samples, segmentStart, segmentEnd);
                    if (firstPiece == null) firstPiece = piece;
                    created |= piece != null;
                    segmentStart = segmentEnd;
                }
            }
            else
            {
                // One closed outline: the top edge left to right, then the bottom edge right to
                // left.
                var reversedBottom = bottomPoints.AsEnumerable().Reverse().ToList();
                var outline = new List<(double X, double Y)>();
                outline.AddRange(topPoints);
                outline.AddRange(reversedBottom);
                outlineShape = host.CreatePolyline(layerName, outline, true, Localization.StringTable.TextResource145());
                created = outlineShape != null;
            }

            // A mark goes at every interior edge boundary. Its ends are the top and bottom Y
            // computed from that edge's end point.
            if (!dialog.IsBreakMode)
            {
                double markX = startX;
                for (int i = 0; i < edges.Count - 1; i++)
                {
                    markX += edges[i].LengthMm;
                    AddSegmentMarks(host, layerName, marks,
                        (markX, ComputeTopEdge(edges[i].End.Item2, ref layout)),
                        (markX, ComputeBottomEdge(edges[i].End.Item2, ref layout)),
                        dialog.UseMicroLink, dialog.MicroLinkSegmentMm, dialog.MicroLinkGapMm);
                }
            }

            // In break mode only the first slice gets the tag and grouping; the other slices stay
            // ungrouped.
            Shape mainBody = dialog.IsBreakMode ? firstPiece : outlineShape;
            if (dialog.UseThumbnailTag && mainBody != null)
            {
                // The tag is placed halfway up the back height above the row base.
                double tagY = layout.rowBaseY + layout.backHeight / 2;
                var tagPack = TagBuilder.CreateThumbnailPack(
                    host, layerName, mainBody,
                    item.ThumbnailPoints, edges[0].Start, item.IsClosed,
                    dialog.TagSizeMm, startX, tagY);
                mainBody = tagPack.MainBody;
                thumbnailPack = tagPack.ThumbnailPack;
            }

            var groupItems = new List<Shape>();
            if (mainBody != null) groupItems.Add(mainBody);
            if (thumbnailPack != null) groupItems.Add(thumbnailPack);
            groupItems.AddRange(marks.Where(s => s != null));
            // Same order as for straight strips: body to the back, tag to the front, ordering
            // errors ignored, and grouping only with two or more shapes.
            if (groupItems.Count > 1)
            {
                if (mainBody != null) { try { mainBody.OrderToBack(); } catch { } }
                if (thumbnailPack != null) { try { thumbnailPack.OrderToFront(); } catch { } }
                host.GroupShapes(groupItems.ToArray());
            }
            // True when at least one shape was made: the outline, or any break-mode slice.
            return created;
        }

        /// <summary>
        /// Builds one closed slice of the profile between xStart and xEnd. Both ends are read
        /// through SampleProfile, and only samples more than 0.001 inside either end are kept,
        /// which avoids near-duplicate vertices. The points run top left to right, then bottom
        /// right to left. Fewer than two samples, or a span of 0.001 or less, returns null.
        /// </summary>
        private static Shape BuildSlopePolyline(
            VGCorelHost host, string layerName,
            IReadOnlyList<(double X, double Top, double Bottom)> samples,
            double xStart, double xEnd)
        {
            SampleSet sampleSet = new SampleSet();
            sampleSet.samples = samples;
            if (sampleSet.samples.Count < 2 || xEnd - xStart <= 0.001) return null;

            var topPoints = new List<(double X, double Y)>();
            var bottomPoints = new List<(double X, double Y)>();

            var inStart = SampleProfile(xStart, ref sampleSet);
            var inEnd   = SampleProfile(xEnd, ref sampleSet);

            topPoints.Add((inStart.Item1, inStart.Item2));
            bottomPoints.Add((inStart.Item1, inStart.Item3));

            foreach (var s in sampleSet.samples)
            {
                if (s.Item1 <= xStart + 0.001 || s.Item1 >= xEnd - 0.001) continue;
                topPoints.Add((s.Item1, s.Item2));
                bottomPoints.Add((s.Item1, s.Item3));
            }

            topPoints.Add((inEnd.Item1, inEnd.Item2));
            bottomPoints.Add((inEnd.Item1, inEnd.Item3));

            var final = new List<(double X, double Y)>();
            final.AddRange(topPoints);
            bottomPoints.Reverse();
            final.AddRange(bottomPoints);

            return host.CreatePolyline(layerName, final, true, Localization.StringTable.TextResource145());
        }

        /// <summary>
        /// Draws the reference drawings once per batch: a notch outline at the left, and two rows
        /// at the right built from all items. Each row uses a slanted cut length, √(width² +
        /// drop²), as its height. For example, a width of 100 with a drop of 17.63 gives about
        /// 101.54.
        /// </summary>
        private static void AddHeightDimensions(VGCorelHost host, string layerName, IReadOnlyList<OutlineExtractor.SubPathInfo> items, OutlineExtractor.OutlineCollection parsed, SlopedLetterDialog dialog, double stripWidthMm, double startX, double yPos)
        {
            double topDrop = stripWidthMm * Math.Tan(dialog.TopCutAngleDeg * Math.PI / 180.0);
            double bottomDrop = stripWidthMm * Math.Tan(dialog.BottomCutAngleDeg * Math.PI / 180.0);
            double topHyp = Math.Sqrt(stripWidthMm * stripWidthMm + topDrop * topDrop);
            double bottomHyp = Math.Sqrt(stripWidthMm * stripWidthMm + bottomDrop * bottomDrop);

            double refMinX = parsed.Items.Min(item => item.ThumbnailPoints.Min(p => p.Item1));
            double refMaxX = parsed.Items.Max(item => item.ThumbnailPoints.Max(p => p.Item1));
            double refMinY = parsed.Items.Min(item => item.ThumbnailPoints.Min(p => p.Item2));
            double refMaxY = parsed.Items.Max(item => item.ThumbnailPoints.Max(p => p.Item2));

            // Floored at 1 so the reference spans stay positive for a single point or a flat
            // outline.
            double refLenX = Math.Max(1, refMaxX - refMinX);
            double refLenY = Math.Max(1, refMaxY - refMinY);

            double baseY = yPos - 40;
            // The notch outline is placed StripWidthMm+140 left of the leftmost reference point,
            // 30 below yPos.
            CreateNotchOutline(host, layerName, refMinX - stripWidthMm - 140, baseY + 10, stripWidthMm, dialog.BackHeightMm, topDrop, bottomDrop);

            // Both rows start 140 right of the references. The top row sits topHyp below the top
            // reference point, and the bottom row another bottomHyp+80 below that.
            double placeX = refMaxX + 140;
            double topRowY = refMaxY - topHyp;
            double bottomRowY = topRowY - bottomHyp - 80;

            Shape topShape = CreatePathShapes(host, layerName, items, placeX, topRowY, refMinX, refMinY, refLenX, refLenY, topHyp);
            if (topShape != null)
            {
                ContourCombiner.CombineShape(host, topShape);
            }
            // The label sits below the row, at least 18 down or 0.28 × the slanted length. Its
            // size is 0.2 × that length, converted to points.
            host.AddText(layerName, placeX, topRowY - Math.Max(18, topHyp * 0.28),
                Localization.StringTable.TextResource257(), ToFontPoints(topHyp * 0.2));

            Shape bottomShape = CreatePathShapes(host, layerName, items, placeX, bottomRowY, refMinX, refMinY, refLenX, refLenY, bottomHyp);
            if (bottomShape != null)
            {
                ContourCombiner.CombineShape(host, bottomShape);
            }
            host.AddText(layerName, placeX, bottomRowY - Math.Max(18, bottomHyp * 0.28),
                Localization.StringTable.TextResource258(), ToFontPoints(bottomHyp * 0.2));
        }

        /// <summary>
        /// Converts millimetres to points at 72 points per 25.4 mm, with a minimum of 8. For
        /// example, 10 mm gives 28.35 points, while 2 mm gives 5.67, which is raised to 8.
        /// </summary>
        private static double ToFontPoints(double mm)
        {
            return Math.Max(8, mm * 72.0 / 25.4);
        }
    }
}
