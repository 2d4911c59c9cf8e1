/*
 * Modal dialog that collects sheet thickness, hook width and a chamfer switch, prefilling each
 * from the last accepted value and saving them again on OK.
 */
using System;
using System.Windows;
using Support;

namespace SheetMetal.Addon
{
    /// <summary>
    /// 折底参数对话框 — 板材厚度、折底斜面开关、倒钩宽度。
    /// </summary>
    public partial class BaseFoldDialog : Window
    {
        /// <summary>
        /// These keep their defaults until OK succeeds, so they are meaningful only when
        /// DialogResult is true.
        /// </summary>
        public double BendThicknessMm { get; private set; } = 10.0;
        public double HookWidthMm { get; private set; } = 20.0;
        public bool ChamferEnabled { get; private set; }

        public BaseFoldDialog()
        {
            InitializeComponent();
            // A missing or unreadable preference falls back to the text the XAML already put in
            // the field.
            BendThicknessInput.Text = PreferenceStore.ReadString("LastBendThicknessMm", BendThicknessInput.Text);
            HookWidthInput.Text = PreferenceStore.ReadString("LastHookWidthMm", HookWidthInput.Text);
            ChamferBox.IsChecked = PreferenceStore.ReadBool("LastBaseChamferEnabled", ChamferBox.IsChecked ?? false);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Thickness must parse and exceed zero, while hook width may be zero; on bad input the
            // field is focused and selected and the window stays open.
            if (!double.TryParse(BendThicknessInput.Text, out var bendThickness) || bendThickness <= 0)
            {
                BendThicknessInput.Focus();
                BendThicknessInput.SelectAll();
                return;
            }

            if (!double.TryParse(HookWidthInput.Text, out var hookWidth) || hookWidth < 0)
            {
                HookWidthInput.Focus();
                HookWidthInput.SelectAll();
                return;
            }

            BendThicknessMm = bendThickness;
            HookWidthMm = hookWidth;
            ChamferEnabled = ChamferBox.IsChecked == true;
            // The trimmed text, not the parsed number, is stored, so the next open shows what was
            // typed.
            PreferenceStore.WriteValue("LastBendThicknessMm", BendThicknessInput.Text.Trim());
            PreferenceStore.WriteValue("LastHookWidthMm", HookWidthInput.Text.Trim());
            PreferenceStore.WriteValue("LastBaseChamferEnabled", ChamferEnabled);
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
