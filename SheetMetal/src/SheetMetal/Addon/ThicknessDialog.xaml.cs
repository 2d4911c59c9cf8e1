using System.Windows;
using Support;

namespace SheetMetal.Addon
{
    /// <summary>
    /// 折边参数对话框 — 折边宽度、二次折边（仅三边、四边）、斜角与四角打孔开关。
    /// </summary>
    public partial class ThicknessDialog : Window
    {
        private readonly bool _showSecondaryLR;
        private readonly bool _showSecondaryTB;

        public double FlangeWidthMm { get; private set; } = 20.0;
        public double SecondaryLRMm { get; private set; }
        public double SecondaryTBMm { get; private set; }
        public bool ChamferEnabled { get; private set; }
        public bool CornerHoleEnabled { get; private set; }

        public ThicknessDialog(string modeName, bool showSecondaryLR, bool showSecondaryTB)
        {
            InitializeComponent();
            _showSecondaryLR = showSecondaryLR;
            _showSecondaryTB = showSecondaryTB;
            ModeText.Text = modeName;
            SecondaryLRPanel.Visibility = showSecondaryLR ? Visibility.Visible : Visibility.Collapsed;
            SecondaryTBPanel.Visibility = showSecondaryTB ? Visibility.Visible : Visibility.Collapsed;
            FlangeWidthInput.Text = PreferenceStore.ReadString("LastFlangeWidthMm", FlangeWidthInput.Text);
            SecondaryLRInput.Text = PreferenceStore.ReadString("LastSecondaryLRMm", SecondaryLRInput.Text);
            SecondaryTBInput.Text = PreferenceStore.ReadString("LastSecondaryTBMm", SecondaryTBInput.Text);
            ChamferBox.IsChecked = PreferenceStore.ReadBool("LastFlangeChamferEnabled", ChamferBox.IsChecked ?? false);
            CornerHoleBox.IsChecked = PreferenceStore.ReadBool("LastCornerHoleEnabled", CornerHoleBox.IsChecked ?? false);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(FlangeWidthInput.Text, out var flangeWidth) || flangeWidth <= 0)
            {
                FlangeWidthInput.Focus();
                FlangeWidthInput.SelectAll();
                return;
            }

            // A hidden secondary field counts as 0, whatever it holds.
            double secondaryLR = 0, secondaryTB = 0;
            if (_showSecondaryLR && (!double.TryParse(SecondaryLRInput.Text, out secondaryLR) || secondaryLR < 0))
            {
                SecondaryLRInput.Focus();
                SecondaryLRInput.SelectAll();
                return;
            }
            if (_showSecondaryTB && (!double.TryParse(SecondaryTBInput.Text, out secondaryTB) || secondaryTB < 0))
            {
                SecondaryTBInput.Focus();
                SecondaryTBInput.SelectAll();
                return;
            }

            FlangeWidthMm = flangeWidth;
            SecondaryLRMm = secondaryLR;
            SecondaryTBMm = secondaryTB;
            ChamferEnabled = ChamferBox.IsChecked == true;
            CornerHoleEnabled = CornerHoleBox.IsChecked == true;
            PreferenceStore.WriteValue("LastFlangeWidthMm", FlangeWidthInput.Text.Trim());
            if (_showSecondaryLR) PreferenceStore.WriteValue("LastSecondaryLRMm", SecondaryLRInput.Text.Trim());
            if (_showSecondaryTB) PreferenceStore.WriteValue("LastSecondaryTBMm", SecondaryTBInput.Text.Trim());
            PreferenceStore.WriteValue("LastFlangeChamferEnabled", ChamferEnabled);
            PreferenceStore.WriteValue("LastCornerHoleEnabled", CornerHoleEnabled);
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
