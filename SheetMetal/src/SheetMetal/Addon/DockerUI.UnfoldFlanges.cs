/*
 * Draws the unfolded sheet-metal layout around a part's bounding box and provides the helpers used
 * while building bent shapes. DrawFlangeOutlines adds a rectangular flange on each requested side,
 * and optionally a second flange beyond it. It adds each new shape to metrics.weldParts and its
 * red fold marks to metrics.markShapes, so callers read the results from the FlangeBounds passed
 * by ref. The static helpers interpolate a height profile, derive slope-scaled edges, order a
 * curve's points from a start index and score a path's first step against a chord. BatchProgress
 * wraps a progress dialog for multi-item runs, and the small instance methods route toolbar and
 * bend-mode actions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using SheetMetal.Core.Bending;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Y grows upward here: the top flange spans topMm to topMm + flangeW and the bottom one
        /// botMm - flangeW to botMm. Each primary flange borders the part's edge and each secondary
        /// flange sits flangeW out from it. Every shape that is created takes the original shape's
        /// outline and joins weldParts; a null result from CreatePolyline is skipped without a mark
        /// being dropped.
        /// </summary>
        private static void DrawFlangeOutlines(bool left, bool right, bool top, bool bot,
            ref BendOptions options, ref DocumentContext corel, ref ShapeOrigin orig,
            ref FlangeBounds metrics)
        {
            if (left)
            {
                var shp = corel.host.CreatePolyline(corel.layer, new List<(double X, double Y)>
                {
                    (metrics.leftMm - options.flangeW, metrics.topMm),
                    (metrics.leftMm - options.flangeW, metrics.botMm),
                    (metrics.leftMm, metrics.botMm),
                    (metrics.leftMm, metrics.topMm),
                    (metrics.leftMm - options.flangeW, metrics.topMm)
                }, true, Localization.StringTable.TextResource145());
                if (shp != null) { corel.host.CopyOutline(shp, orig.origShape); metrics.weldParts.Add(shp); }

                // With promoBar set, a left or right flange gets its outline only, with no fold
                // marks and no secondary flange.
                if (!options.promoBar)
                {
                    // The marks run markLength inward from each corner along the fold line, one from the
                    // top and one from the bottom.
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm, metrics.topMm), (metrics.leftMm, metrics.topMm - metrics.markLength), (255, 0, 0), 1.0));
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm, metrics.botMm), (metrics.leftMm, metrics.botMm + metrics.markLength), (255, 0, 0), 1.0));
                }

                // The secondary flange's fold line is the outer edge of the primary flange, at
                // leftMm - flangeW.
                if (metrics.hasSecondaryLR && !options.promoBar)
                {
                    double a = options.flangeW, b = options.secondaryLR;
                    // Chamfered, the secondary becomes a trapezoid whose outer edge is b shorter
                    // at each end, giving 45-degree corners. With leftMm 0, a 10, b 5, topMm 100
                    // and botMm 0, the points are (-10,100), (-10,0), (-15,5) and (-15,95).
                    if (options.chamfer)
                    {
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.leftMm - a, metrics.topMm),
                            (metrics.leftMm - a, metrics.botMm),
                            (metrics.leftMm - a - b, metrics.botMm + b),
                            (metrics.leftMm - a - b, metrics.topMm - b)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    else
                    {
                        // Unchamfered, it is a plain b-wide rectangle from leftMm - a - b to
                        // leftMm - a, closed by repeating its first point.
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.leftMm - a - b, metrics.topMm),
                            (metrics.leftMm - a - b, metrics.botMm),
                            (metrics.leftMm - a, metrics.botMm),
                            (metrics.leftMm - a, metrics.topMm),
                            (metrics.leftMm - a - b, metrics.topMm)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    // These marks sit on the fold between the primary and secondary flange and run
                    // inward from the top and bottom corners.
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm - options.flangeW, metrics.topMm), (metrics.leftMm - options.flangeW, metrics.topMm - metrics.markLength), (255, 0, 0), 1.0));
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm - options.flangeW, metrics.botMm), (metrics.leftMm - options.flangeW, metrics.botMm + metrics.markLength), (255, 0, 0), 1.0));
                }
            }
            // Mirrors the left case with x growing outward from rightMm.
            if (right)
            {
                var shp = corel.host.CreatePolyline(corel.layer, new List<(double X, double Y)>
                {
                    (metrics.rightMm, metrics.topMm),
                    (metrics.rightMm, metrics.botMm),
                    (metrics.rightMm + options.flangeW, metrics.botMm),
                    (metrics.rightMm + options.flangeW, metrics.topMm),
                    (metrics.rightMm, metrics.topMm)
                }, true, Localization.StringTable.TextResource145());
                if (shp != null) { corel.host.CopyOutline(shp, orig.origShape); metrics.weldParts.Add(shp); }

                if (!options.promoBar)
                {
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm, metrics.topMm), (metrics.rightMm, metrics.topMm - metrics.markLength), (255, 0, 0), 1.0));
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm, metrics.botMm), (metrics.rightMm, metrics.botMm + metrics.markLength), (255, 0, 0), 1.0));
                }

                if (metrics.hasSecondaryLR && !options.promoBar)
                {
                    double a = options.flangeW, b = options.secondaryLR;
                    // Same trapezoid as on the left, mirrored. With rightMm 50, a 10 and b 5, the
                    // inner edge is at x 60 and the shortened outer edge at x 65.
                    if (options.chamfer)
                    {
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.rightMm + a, metrics.topMm),
                            (metrics.rightMm + a, metrics.botMm),
                            (metrics.rightMm + a + b, metrics.botMm + b),
                            (metrics.rightMm + a + b, metrics.topMm - b)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    else
                    {
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.rightMm + a, metrics.topMm),
                            (metrics.rightMm + a, metrics.botMm),
                            (metrics.rightMm + a + b, metrics.botMm),
                            (metrics.rightMm + a + b, metrics.topMm),
                            (metrics.rightMm + a, metrics.topMm)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm + options.flangeW, metrics.topMm), (metrics.rightMm + options.flangeW, metrics.topMm - metrics.markLength), (255, 0, 0), 1.0));
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm + options.flangeW, metrics.botMm), (metrics.rightMm + options.flangeW, metrics.botMm + metrics.markLength), (255, 0, 0), 1.0));
                }
            }
            // Top and bottom flanges span the full width from leftMm to rightMm. Unlike the left
            // and right flanges, their marks and secondaries are drawn whatever promoBar holds.
            if (top)
            {
                var shp = corel.host.CreatePolyline(corel.layer, new List<(double X, double Y)>
                {
                    (metrics.leftMm, metrics.topMm),
                    (metrics.rightMm, metrics.topMm),
                    (metrics.rightMm, metrics.topMm + options.flangeW),
                    (metrics.leftMm, metrics.topMm + options.flangeW),
                    (metrics.leftMm, metrics.topMm)
                }, true, Localization.StringTable.TextResource145());
                if (shp != null) { corel.host.CopyOutline(shp, orig.origShape); metrics.weldParts.Add(shp); }

                // Top and bottom marks run horizontally, markLength inward from each corner.
                metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm, metrics.topMm), (metrics.leftMm + metrics.markLength, metrics.topMm), (255, 0, 0), 1.0));
                metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm - metrics.markLength, metrics.topMm), (metrics.rightMm, metrics.topMm), (255, 0, 0), 1.0));

                // Top and bottom secondaries depend on hasSecondaryTB and secondaryTB, separate from the
                // left and right settings.
                if (metrics.hasSecondaryTB)
                {
                    double a = options.flangeW, b = options.secondaryTB;
                    // The chamfer here narrows along x instead of y. The outer edge runs from
                    // leftMm + b to rightMm - b at height topMm + a + b.
                    if (options.chamfer)
                    {
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.leftMm, metrics.topMm + a),
                            (metrics.rightMm, metrics.topMm + a),
                            (metrics.rightMm - b, metrics.topMm + a + b),
                            (metrics.leftMm + b, metrics.topMm + a + b)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    else
                    {
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.leftMm, metrics.topMm + a),
                            (metrics.rightMm, metrics.topMm + a),
                            (metrics.rightMm, metrics.topMm + a + b),
                            (metrics.leftMm, metrics.topMm + a + b),
                            (metrics.leftMm, metrics.topMm + a)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm, metrics.topMm + options.flangeW), (metrics.leftMm + metrics.markLength, metrics.topMm + options.flangeW), (255, 0, 0), 1.0));
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm - metrics.markLength, metrics.topMm + options.flangeW), (metrics.rightMm, metrics.topMm + options.flangeW), (255, 0, 0), 1.0));
                }
            }
            // Mirrors the top case downward from botMm.
            if (bot)
            {
                var shp = corel.host.CreatePolyline(corel.layer, new List<(double X, double Y)>
                {
                    (metrics.leftMm, metrics.botMm - options.flangeW),
                    (metrics.rightMm, metrics.botMm - options.flangeW),
                    (metrics.rightMm, metrics.botMm),
                    (metrics.leftMm, metrics.botMm),
                    (metrics.leftMm, metrics.botMm - options.flangeW)
                }, true, Localization.StringTable.TextResource145());
                if (shp != null) { corel.host.CopyOutline(shp, orig.origShape); metrics.weldParts.Add(shp); }

                metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm, metrics.botMm), (metrics.leftMm + metrics.markLength, metrics.botMm), (255, 0, 0), 1.0));
                metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm - metrics.markLength, metrics.botMm), (metrics.rightMm, metrics.botMm), (255, 0, 0), 1.0));

                if (metrics.hasSecondaryTB)
                {
                    double a = options.flangeW, b = options.secondaryTB;
                    if (options.chamfer)
                    {
                        // With leftMm 0, rightMm 100, botMm 0, a 10 and b 5, this gives (5,-15),
                        // (95,-15), (100,-10) and (0,-10).
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.leftMm + b, metrics.botMm - a - b),
                            (metrics.rightMm - b, metrics.botMm - a - b),
                            (metrics.rightMm, metrics.botMm - a),
                            (metrics.leftMm, metrics.botMm - a)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    else
                    {
                        var pts = new List<(double X, double Y)>
                        {
                            (metrics.leftMm, metrics.botMm - a - b),
                            (metrics.rightMm, metrics.botMm - a - b),
                            (metrics.rightMm, metrics.botMm - a),
                            (metrics.leftMm, metrics.botMm - a),
                            (metrics.leftMm, metrics.botMm - a - b)
                        };
                        var sec = corel.host.CreatePolyline(corel.layer, pts, true, Localization.StringTable.TextResource145());
                        if (sec != null) { corel.host.CopyOutline(sec, orig.origShape); metrics.weldParts.Add(sec); }
                    }
                    // These marks run along the fold at botMm - flangeW, the inner edge of the
                    // secondary flange.
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.leftMm, metrics.botMm - options.flangeW), (metrics.leftMm + metrics.markLength, metrics.botMm - options.flangeW), (255, 0, 0), 1.0));
                    metrics.markShapes.Add(corel.host.AddMarkLine(metrics.markLayer, (metrics.rightMm - metrics.markLength, metrics.botMm - options.flangeW), (metrics.rightMm, metrics.botMm - options.flangeW), (255, 0, 0), 1.0));
                }
            }
        }

        private static double ComputeSlopeFactor(double y, ref RowLayout profile)
        {
            // The factor falls linearly from 1 at profile.minY to 0 at minY + sourceHeight and is
            // clamped to that range outside it. For example, minY 0, sourceHeight 200 and y 50
            // give 1 - 0.25 = 0.75. sourceHeight must be nonzero.
            return 1.0 - Math.Max(0, Math.Min(1, (y - profile.minY) / profile.sourceHeight));
        }

        private static double ComputeTopEdge(double y, ref RowLayout profile)
        {
            // At profile.minY the factor is 1, so the edge lies at rowBaseY + backHeight -
            // topDrop. It rises linearly to rowBaseY + backHeight at minY + sourceHeight. With
            // rowBaseY 0, backHeight 50, topDrop 10 and factor 0.75, the result is 42.5.
            return profile.rowBaseY + profile.backHeight - profile.topDrop * ComputeSlopeFactor(y, ref profile);
        }

        private static double ComputeBottomEdge(double y, ref RowLayout profile)
        {
            // This edge is highest at minY, where it sits bottomDrop above rowBaseY, and it falls
            // to rowBaseY itself at minY + sourceHeight. With bottomDrop 8 and factor 0.75, the
            // result is 6.
            return profile.rowBaseY + profile.bottomDrop * ComputeSlopeFactor(y, ref profile);
        }

        /// <summary>
        /// Samples are (x, top, bottom) tuples and the search assumes they are in ascending x. The
        /// list must hold at least one sample, because index 0 is read first. The returned X is
        /// always the queried x; only the top and bottom values are interpolated.
        /// </summary>
        private static (double X, double Top, double Bottom) SampleProfile(double x,
            ref SampleSet profile)
        {

            // Queries left of the first sample take its top and bottom unchanged, with no
            // extrapolation.
            if (x <= profile.samples[0].Item1)
            {
                return (x, profile.samples[0].Item2, profile.samples[0].Item3);
            }

            for (int i = 1; i < profile.samples.Count; i++)
            {
                // Finds the first sample at or right of x, so the x lies between samples i - 1 and
                // i.
                if (x > profile.samples[i].Item1) continue;
                // The span floor keeps two samples with equal x from dividing by zero; p is also
                // clamped to 0..1. With samples (0,10,0) and (10,20,4) and x 2.5, p is 0.25,
                // giving top 12.5 and bottom 1.
                double span = Math.Max(0.000001, profile.samples[i].Item1 - profile.samples[i - 1].Item1);
                double p = Math.Max(0, Math.Min(1, (x - profile.samples[i - 1].Item1) / span));
                return (x,
                    profile.samples[i - 1].Item2 + (profile.samples[i].Item2 - profile.samples[i - 1].Item2) * p,
                    profile.samples[i - 1].Item3 + (profile.samples[i].Item3 - profile.samples[i - 1].Item3) * p);
            }
            // Queries past the last sample hold the last values, the same way the left end does.
            var last = profile.samples[profile.samples.Count - 1];
            return (x, last.Item2, last.Item3);
        }

        /// <summary>
        /// On a closed curve the raw points are rotated to begin at curve.start, then start is
        /// repeated to close the loop. With four points and start 2, the order is 2, 3, 0, 1, 2. On
        /// an open curve the path runs from start to the end, so a start on the last index yields a
        /// single point.
        /// </summary>
        private static List<(double X, double Y)> BuildForwardPath(ref PathWalk curve)
        {
            var pts = new List<(double X, double Y)>{curve.raw[curve.start]};
            if (curve.item.IsClosed)
            {
                for (int i = 1; i < curve.raw.Count; i++) pts.Add(curve.raw[(curve.start+i)%curve.raw.Count]);
                pts.Add(curve.raw[curve.start]);
            }
            else for (int i = curve.start+1; i < curve.raw.Count; i++) pts.Add(curve.raw[i]);
            return pts;
        }

        /// <summary>
        /// The mirror of BuildForwardPath. The closed case walks backward with wraparound, giving
        /// 2, 1, 0, 3, 2 for four points and start 2. The open case runs from start down to index
        /// 0.
        /// </summary>
        private static List<(double X, double Y)> BuildReversePath(ref PathWalk curve)
        {
            var pts = new List<(double X, double Y)>{curve.raw[curve.start]};
            if (curve.item.IsClosed)
            {
                // Adding raw.Count before the modulo keeps the index nonnegative when start - i
                // drops below zero.
                for (int i = 1; i < curve.raw.Count; i++) pts.Add(curve.raw[(curve.start-i+curve.raw.Count)%curve.raw.Count]);
                pts.Add(curve.raw[curve.start]);
            }
            else for (int i = curve.start-1; i >= 0; i--) pts.Add(curve.raw[i]);
            return pts;
        }

        /// <summary>
        /// The result is the dot product of the path's first segment with curve.chord, so it is
        /// larger when the path's first step points more along the chord.
        /// </summary>
        private static double MeasureAlignment(IReadOnlyList<(double X, double Y)> path, ref PathWalk curve)
        {
            // A path of fewer than two points has no direction and scores double.MinValue, which
            // is the lowest value any comparison can see.
            if (path.Count < 2) return double.MinValue;
            var first=(path[1].X-path[0].X,path[1].Y-path[0].Y);
            return first.Item1*curve.chord.Item1+first.Item2*curve.chord.Item2;
        }

        private static byte BlendChannel(byte value, ref ColorAdjustment adjustment)
        {
            // Adds amount as a fraction of full scale, clamps to 0..255, and truncates any
            // fraction in the cast. A value of 200 with amount 0.1 gives 225, amount 0.5 gives
            // 255, and a negative amount darkens the channel.
            return (byte)Math.Max(0, Math.Min(255, value + 255.0 * adjustment.amount));
        }

        private void ApplyBendMode(BendMode mode) => ProcessSelection(mode, false);

        /// <summary>
        /// Clearing the field drops the reference to the closed dialog.
        /// </summary>
        private void OnBendDialogClosed(object sender, EventArgs e) => _bendDlg = null;

        /// <summary>
        /// Action ids that match neither tool fall through and do nothing.
        /// </summary>
        private void RunToolbarAction(int action)
        {
            if (action == FabricationDialog.NumberingTool) { CreatePartNumbers(); return; }
            if (action == FabricationDialog.StrokeSplitTool) { ReportPieceCounts(); return; }
        }

        /// <summary>
        /// Steps one dialog through a batch: StartItem, then any ReportProgress calls, then
        /// FinishItem for each item. Dispose closes the dialog at the end.
        /// </summary>
        private sealed class BatchProgress : IDisposable
        {
            private readonly OutlineProgressDialog _dialog;
            private readonly int _total;
            private int _current;

            public bool StopRequested => _dialog.StopRequested;

            public BatchProgress(Window owner, int total, string title)
            {
                // A total of zero or less is shown as 1, so the dialog is never given a zero
                // total.
                _total = Math.Max(1, total);
                _dialog = new OutlineProgressDialog { Owner = owner, Title = title };
                // The dialog is shown as soon as the object is built, so constructing one puts it
                // on screen.
                _dialog.Show();
                RefreshProgress(_dialog);
            }

            public void StartItem(string name)
            {
                // The counter advances before BeginItem, so the first item is reported as 1 of
                // total. It never checks the count against total, so extra calls report beyond it.
                _current++;
                _dialog.BeginItem(_current, _total, name);
                // Each item opens at 10 percent with a status built around its name.
                _dialog.UpdateCurrent(10, Localization.StringTable.TextResource403() + name + Localization.StringTable.TextResource493());
                RefreshProgress(_dialog);
            }

            public void ReportProgress(double percent, string status)
            {
                _dialog.UpdateCurrent(percent, status);
                RefreshProgress(_dialog);
            }

            public void FinishItem()
            {
                _dialog.CompleteItem(_current, _total);
                RefreshProgress(_dialog);
            }

            public void Dispose()
            {
                // Closing is skipped for a dialog that is already hidden, and any exception from
                // Close is swallowed, so Dispose itself does not throw from here.
                try
                {
                    if (_dialog.IsVisible) _dialog.Close();
                }
                catch { }
            }
        }
    }
}
