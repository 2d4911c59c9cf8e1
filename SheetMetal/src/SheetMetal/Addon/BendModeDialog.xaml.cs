/*
 * Picker window whose buttons forward the user's choice to callbacks the caller assigns. The nine
 * directional buttons pass a BendMode through OnModeChosen, while each special-purpose button
 * fires its own parameterless callback. The window runs no bending logic and stays open after any
 * choice until Close is clicked.
 */
using System;
using System.Windows;
using SheetMetal.Core.Bending;

namespace SheetMetal.Addon
{
    /// <summary>
    /// 折弯页类型选择器。
    /// 用户选定某种折弯类型后 OnModeChosen 被调用，由调用方接管后续流程；
    /// Box / Canopy / 折底 / PromoBar / WeldMark / 线转虚线 会触发各自的事件。
    /// </summary>
    public partial class BendModeDialog : Window
    {
        /// <summary>
        /// Every callback is optional: an unassigned one makes its button do nothing, because each
        /// invocation is null-conditional.
        /// </summary>
        public Action<BendMode> OnModeChosen { get; set; }
        public Action              OnBoxRequested { get; set; }
        public Action              OnCanopyRequested { get; set; }
        public Action              OnBaseFoldRequested { get; set; }
        public Action              OnPromoBarRequested { get; set; }
        public Action              OnWeldMarkRequested { get; set; }
        public Action              OnLineToDashRequested { get; set; }

        public BendModeDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shared by all nine directional handlers; it does not close the window, so the caller
        /// decides whether to close it.
        /// </summary>
        private void Choose(BendMode mode)
        {
            OnModeChosen?.Invoke(mode);
        }

        private void OnLeftRight(object s, RoutedEventArgs e) => Choose(BendMode.LeftRight);
        private void OnTopBottom(object s, RoutedEventArgs e) => Choose(BendMode.TopBottom);
        private void OnFourSides(object s, RoutedEventArgs e) => Choose(BendMode.FourSides);
        private void OnThreeSides(object s, RoutedEventArgs e) => Choose(BendMode.ThreeSides);
        private void OnPillar(object s, RoutedEventArgs e) => Choose(BendMode.Pillar);
        private void OnTop(object s, RoutedEventArgs e) => Choose(BendMode.Top);
        private void OnLeft(object s, RoutedEventArgs e) => Choose(BendMode.Left);
        private void OnRight(object s, RoutedEventArgs e) => Choose(BendMode.Right);
        private void OnBottom(object s, RoutedEventArgs e) => Choose(BendMode.Bottom);
        /// <summary>
        /// Unlike the directional buttons, these pass no value, so the assigned callback alone
        /// defines what happens.
        /// </summary>
        private void OnBox(object s, RoutedEventArgs e) => OnBoxRequested?.Invoke();

        private void OnCanopy(object s, RoutedEventArgs e) => OnCanopyRequested?.Invoke();

        private void OnBaseFold(object s, RoutedEventArgs e) => OnBaseFoldRequested?.Invoke();

        private void OnPromoBar(object s, RoutedEventArgs e) => OnPromoBarRequested?.Invoke();

        private void OnWeldMark(object s, RoutedEventArgs e) => OnWeldMarkRequested?.Invoke();

        private void OnLineToDash(object s, RoutedEventArgs e) => OnLineToDashRequested?.Invoke();

        private void OnClose(object s, RoutedEventArgs e) => Close();
    }
}
