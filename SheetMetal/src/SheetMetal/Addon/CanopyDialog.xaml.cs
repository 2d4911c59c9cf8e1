/*
 * Modal dialog for canopy generation that takes a sheet thickness above zero and a non-negative
 * groove distance, restoring both from preferences and storing them again on a valid OK.
 */
using System.Windows;

namespace SheetMetal.Addon
{
    /// <summary>
    /// 拱檐生成参数对话框 — 板厚与折底倒角预控距离
    /// </summary>
    public partial class CanopyDialog : Window
    {
        /// <summary>
        /// Defaults 400 and 20 remain if OK never succeeds.
        /// </summary>
        public double ThicknessMm { get; private set; } = 400.0;
        public double GrooveMm    { get; private set; } = 20.0;

        public CanopyDialog()
        {
            InitializeComponent();
            ThicknessInput.Text = Support.PreferenceStore.ReadString("LastCanopyThicknessMm", ThicknessInput.Text);
            GrooveInput.Text = Support.PreferenceStore.ReadString("LastCanopyGrooveMm", GrooveInput.Text);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Checked in order; the first invalid field sets ErrorText and returns, so a bad
            // thickness hides any groove error until it is fixed.
            if (!double.TryParse(ThicknessInput.Text, out double t) || t <= 0)
            {
                ErrorText.Text = "板材厚度必须是大于 0 的数字";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            if (!double.TryParse(GrooveInput.Text, out double g) || g < 0)
            {
                ErrorText.Text = "折底距离不能为负";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            ThicknessMm = t;
            GrooveMm    = g;
            Support.PreferenceStore.WriteValue("LastCanopyThicknessMm", ThicknessInput.Text.Trim());
            Support.PreferenceStore.WriteValue("LastCanopyGrooveMm", GrooveInput.Text.Trim());
            DialogResult = true;
        }
    }
}
