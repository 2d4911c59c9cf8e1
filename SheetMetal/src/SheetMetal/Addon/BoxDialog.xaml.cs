/*
 * Modal dialog for box parameters: sheet thickness, hole diameter and copy-edge hole diameter.
 * Each is prefilled from the last accepted value and saved back as text when OK passes validation.
 */
using System;
using System.Windows;

namespace SheetMetal.Addon
{
    /// <summary>
    /// 盒型参数对话框 — 输入板材厚度 + 孔径 + 复制边孔径。
    /// </summary>
    public partial class BoxDialog : Window
    {
        /// <summary>
        /// Thickness stays 10 and both hole diameters stay 0 until OK succeeds.
        /// </summary>
        public double ThicknessMm    { get; private set; } = 10.0;
        public double HoleDiameterMm { get; private set; }

        public double SideHoleDiameterMm { get; private set; }

        public BoxDialog()
        {
            InitializeComponent();
            ThicknessInput.Text = Support.PreferenceStore.ReadString("LastBoxThicknessMm", ThicknessInput.Text);
            HoleInput.Text = Support.PreferenceStore.ReadString("LastBoxHoleDiameterMm", HoleInput.Text);
            SideHoleInput.Text = Support.PreferenceStore.ReadString("LastBoxSideHoleDiameterMm", SideHoleInput.Text);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Checks run in order and stop at the first failure, showing its message in ErrorText
            // and leaving the window open. Thickness must exceed 0 while either hole diameter may
            // be 0, so input 5, 0, 0 is accepted.
            if (!double.TryParse(ThicknessInput.Text, out double t) || t <= 0)
            {
                ErrorText.Text = "板材厚度必须是大于 0 的数字";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            if (!double.TryParse(HoleInput.Text, out double h) || h < 0)
            {
                ErrorText.Text = "孔径不能为负";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            if (!double.TryParse(SideHoleInput.Text, out double s) || s < 0)
            {
                ErrorText.Text = "复制边孔径不能为负";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            ThicknessMm    = t;
            HoleDiameterMm = h;
            SideHoleDiameterMm = s;
            // Stored only after all three fields pass, so a rejected entry never overwrites a
            // saved value.
            Support.PreferenceStore.WriteValue("LastBoxThicknessMm", ThicknessInput.Text.Trim());
            Support.PreferenceStore.WriteValue("LastBoxHoleDiameterMm", HoleInput.Text.Trim());
            Support.PreferenceStore.WriteValue("LastBoxSideHoleDiameterMm", SideHoleInput.Text.Trim());
            DialogResult = true;
        }
    }
}
