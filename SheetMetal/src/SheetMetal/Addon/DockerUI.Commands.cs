using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SheetMetal.Core.Bending;
using Support;
using Shape = Corel.Interop.VGCore.Shape;
using Strings = Localization.StringTable;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Re-reads the licence state on every call, so a key stored in the account window takes
        /// effect at the next job without reloading the panel.
        /// </summary>
        private bool RefreshActivationState()
        {
            _isActivated = Activation.IsActivated();
            UpdateButtonStates();
            UpdateActivationTooltip();
            if (!_isActivated)
                TitleText.Text = "未激活：请先输入离线授权码。";
            return _isActivated;
        }

        private bool EnsureConnected()
        {
            if (_app != null)
                return true;
            if (!AddonGlobals.TryConnect(out var app, out string diagnostic))
            {
                DiagnosticLog.WriteLog(Strings.TextResource276(), diagnostic);
                TitleText.Text = Strings.TextResource194();
                return false;
            }
            if (!AppValidator.TryCheckActiveDocument(app, out string initErr))
            {
                TitleText.Text = initErr;
                return false;
            }
            _app = app;
            return true;
        }

        private void LogStatistics(string source, int succeeded, int failed, bool stopped)
        {
            DiagnosticLog.WriteLog(source, succeeded, failed, 0, stopped);
        }

        private void LogAndShowError(string source, string message, Exception ex)
        {
            DiagnosticLog.WriteLog(source, Strings.TextResource201() + ex);
            ShowError(message + ex.Message);
        }

        /// <summary>
        /// Groups the selected shapes that touch each other, one group per connected set. Shapes
        /// that touch nothing are left as they are.
        /// </summary>
        private void GroupConnectedShapes()
        {
            if (!EnsureConnected())
                return;
            try
            {
                var selection = _app.ActiveSelection;
                if (selection == null || selection.Shapes == null || selection.Shapes.Count < 1)
                {
                    TitleText.Text = Strings.TextResource168();
                    return;
                }
                var shapes = new List<Shape>();
                for (int i = 1; i <= selection.Shapes.Count; i++)
                    shapes.Add(selection.Shapes[i]);

                var host = new VGCorelHost(_app);
                using (host.BeginUndoScope("自动群组"))
                {
                    // Outlines are read from curves, so shapes are converted first, as the weld
                    // run does. A shape that refuses conversion touches nothing.
                    foreach (var shape in shapes)
                    {
                        try { if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrCurveShape) shape.ConvertToCurves(); }
                        catch { }
                    }
                    var geometry = shapes.Select(host.BuildShapePolyGeom).ToList();
                    var sets = DisjointSets.GroupConnected(shapes.Count, (i, j) => host.PolylinesTouchGeom(geometry[i], geometry[j]));
                    host.TryClearSelection();
                    int grouped = 0;
                    foreach (var set in sets.Where(set => set.Count > 1))
                    {
                        GroupAndOrder(host, set.Select(i => shapes[i]).ToList());
                        grouped++;
                    }
                    host.Refresh();
                    LogStatistics("自动群组", grouped, 0, false);
                    ShowResult(grouped, 0, 0, string.Format("自动群组完成：{0} 组", grouped));
                }
            }
            catch (Exception ex)
            {
                LogAndShowError("自动群组", "自动群组失败：", ex);
            }
        }

        /// <summary>
        /// One bend dialog at a time: it is modeless and stays open between jobs, and a second
        /// click brings it forward.
        /// </summary>
        private void OnBendClick(object sender, RoutedEventArgs e)
        {
            if (_bendDlg != null)
            {
                _bendDlg.Activate();
                return;
            }
            _bendDlg = new BendModeDialog
            {
                Owner = Window.GetWindow(this),
                OnModeChosen = ApplyBendMode,
                OnPromoBarRequested = StartPromoBar,
                OnBoxRequested = CreateBoxFolds,
                OnCanopyRequested = CreateCanopyFolds,
                OnBaseFoldRequested = RunBaseFold,
                OnWeldMarkRequested = ShowWeldMarkDialog,
                OnLineToDashRequested = RunLineToDash,
            };
            _bendDlg.Closed += OnBendDialogClosed;
            _bendDlg.Show();
        }

        private void OnOutlineClick(object sender, RoutedEventArgs e) => RunOutlineFlange();

        private void OnPipeHoleClick(object sender, RoutedEventArgs e) => RunPipeHole();

        private void OnSlopedLetterClick(object sender, RoutedEventArgs e) => RunSlopedLetters();

        private void OnActivationClick(object sender, RoutedEventArgs e) => ShowAccountDialog();

        private void OnFabricationClick(object sender, RoutedEventArgs e)
        {
            var dialog = new FabricationDialog { Owner = Window.GetWindow(this) };
            dialog.ToolChosen += RunToolbarAction;
            dialog.ShowDialog();
        }

        private void OnMountHoleClick(object sender, RoutedEventArgs e)
        {
            var dialog = new MountHoleDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
                RunMountHoles(dialog.EdgeOffsetMm, dialog.TopBottomHoles, dialog.LeftRightHoles, dialog.HoleDiameterMm);
        }

        /// <summary>
        /// Replaces the selected lines with dashes on the add-in layer, in one undo step.
        /// </summary>
        private void RunLineToDash()
        {
            if (!RefreshActivationState() || !EnsureConnected())
                return;
            var selection = _app.ActiveSelection;
            if (selection == null || selection.Shapes == null || selection.Shapes.Count < 1)
            {
                TitleText.Text = Strings.TextResource168();
                return;
            }
            var dialog = new LineToDashDialog { Owner = _bendDlg ?? Window.GetWindow(this) };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var shapes = new List<Shape>();
                for (int i = 1; i <= selection.Shapes.Count; i++)
                    shapes.Add(selection.Shapes[i]);
                var host = new VGCorelHost(_app);
                using (host.BeginUndoScope("线转虚线"))
                {
                    string layer = host.EnsureLayer("线转虚线");
                    host.TryClearSelection();
                    var result = DashShapeConverter.ConvertShapesToDashes(host, layer, shapes, dialog.SegmentLengthMm, dialog.GapMm, dialog.EndGapMm);
                    host.Refresh();
                    LogStatistics("线转虚线", result.Converted, result.Skipped, false);
                    ShowResult(result.Converted, result.Skipped, 0, string.Format("线转虚线：{0} 个", result.Converted));
                }
            }
            catch (Exception ex)
            {
                LogAndShowError("线转虚线", "线转虚线失败：", ex);
            }
        }

        private void UpdateButtonStates()
        {
            foreach (var button in new[] { BendButton, OutlineButton, PipeHoleButton, SlopedLetterButton, FabricationButton, MountHoleButton, AutoGroupButton })
                if (button != null) button.IsEnabled = _isActivated;
        }

        private void UpdateActivationTooltip()
        {
            if (ActivationButton != null)
                ActivationButton.ToolTip = _isActivated ? "已激活" : "未激活：点击输入离线授权码";
        }

        /// <summary>
        /// Every five seconds a lost connection is retried and the button states follow the
        /// licence and connection.
        /// </summary>
        private void StartConnectivityTimer()
        {
            if (_connectivityTimer != null)
                return;
            _connectivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _connectivityTimer.Tick += (sender, e) =>
            {
                try { _ = _app?.ActiveDocument; }
                catch { _app = null; }
                if (_app == null && AddonGlobals.TryConnect(out var app, out _) && AppValidator.TryCheckActiveDocument(app, out _))
                    _app = app;
                UpdateButtonStates();
                ApplyThemeColors();
            };
            _connectivityTimer.Start();
        }

        private void ShowAccountDialog()
        {
            var dialog = new AccountDialog { Owner = _bendDlg ?? Window.GetWindow(this) };
            dialog.ShowDialog();
            RefreshActivationState();
        }

        /// <summary>
        /// The host theme sets the panel background; the texts are blended from it toward the
        /// opposite end so they stay readable on every tone.
        /// </summary>
        private void ApplyThemeColors()
        {
            Color background = (Background as SolidColorBrush)?.Color ?? Colors.White;
            if (_lastThemeBackground == background)
                return;
            _lastThemeBackground = background;

            double luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255.0;
            ShadeTone tone = luminance >= 0.75 ? ShadeTone.Bright
                : luminance >= 0.45 ? ShadeTone.Medium
                : luminance >= 0.15 ? ShadeTone.Dark
                : ShadeTone.Black;
            ColorAdjustment adjustment;
            switch (tone)
            {
                case ShadeTone.Bright: adjustment.amount = -0.8; break;
                case ShadeTone.Medium: adjustment.amount = -0.6; break;
                case ShadeTone.Dark: adjustment.amount = 0.6; break;
                default: adjustment.amount = 0.8; break;
            }
            var text = new SolidColorBrush(Color.FromRgb(
                BlendChannel(background.R, ref adjustment),
                BlendChannel(background.G, ref adjustment),
                BlendChannel(background.B, ref adjustment)));
            TitleText.Foreground = text;
            ResultCounts.Foreground = text;
        }

        /// <summary>
        /// The corners where two flanged sides meet, in mm. Corner holes are cut only for
        /// ThreeSides, which has no bottom flange, and FourSides.
        /// </summary>
        private static IEnumerable<(double X, double Y)> EnumerateBendPoints(double left, double right, double top, double bot, BendMode mode)
        {
            yield return (left, top);
            yield return (right, top);
            if (mode == BendMode.ThreeSides) yield break;
            yield return (right, bot);
            yield return (left, bot);
        }

        private struct BendOptions
        {
            public bool promoBar;
            public double flangeW, secondaryLR, secondaryTB;
            public bool chamfer;
        }

        private struct DocumentContext
        {
            public VGCorelHost host;
            public string layer;
        }

        private struct ShapeOrigin
        {
            public Shape origShape;
        }

        private struct FlangeBounds
        {
            public double leftMm, rightMm, topMm, botMm;
            public List<Shape> weldParts, markShapes;
            public double markLength;
            public bool hasSecondaryLR, hasSecondaryTB;
            public string markLayer;
        }

        private struct RowLayout
        {
            public double rowBaseY, minY, sourceHeight, backHeight, topDrop, bottomDrop;
        }

        private struct SampleSet
        {
            public IReadOnlyList<(double X, double Top, double Bottom)> samples;
        }

        private struct PathWalk
        {
            public OutlineExtractor.SubPathInfo item;
            public List<(double X, double Y)> raw;
            public int start;
            public (double, double) chord;
        }

        private struct ColorAdjustment
        {
            public double amount;
        }

        private sealed class PointMapping
        {
            public double left, sourceMinX, bottom, sourceMinY, scaleX, scaleY;

            public (double, double) MapPoint((double X, double Y) point) =>
                (left + (point.X - sourceMinX) * scaleX, bottom + (point.Y - sourceMinY) * scaleY);
        }

        private sealed class ShapeQueries
        {
            public VGCorelHost host;

            public bool HasClosedArea(Shape shape) => HasClosedSubPath(host, shape);

            /// <summary>(minX, minY, maxX, maxY) in mm.</summary>
            public (double, double, double, double) ShapeBoundsMm(Shape shape)
            {
                double cx = host.DocUnitToMm(shape.CenterX), cy = host.DocUnitToMm(shape.CenterY);
                double halfW = host.DocUnitToMm(shape.SizeWidth) / 2.0, halfH = host.DocUnitToMm(shape.SizeHeight) / 2.0;
                return (cx - halfW, cy - halfH, cx + halfW, cy + halfH);
            }

            public IEnumerable<((double, double), (double, double))> ShapeEdges(Shape shape) => GetSegmentPairs(shape, host);
        }

        private sealed class ShapeTypeFilter
        {
            public static readonly ShapeTypeFilter Instance = new ShapeTypeFilter();

            /// <summary>A shape whose type cannot be read is kept, as FlattenShapes keeps it.</summary>
            public bool IsNonGroupShape(Shape shape)
            {
                try { return shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrGroupShape; }
                catch { return true; }
            }
        }
    }
}
