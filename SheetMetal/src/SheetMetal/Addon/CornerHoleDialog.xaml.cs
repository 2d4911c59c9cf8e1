/*
 * Modal dialog asking for one corner-hole diameter, restored from and saved to preferences.
 */
using Support;
using System.Windows;
using System.Globalization;

namespace SheetMetal.Addon
{
    public partial class CornerHoleDialog : Window
    {
        public double DiameterMm { get; private set; }

        public CornerHoleDialog()
        {
            InitializeComponent();
            DiameterBox.Text = PreferenceStore.ReadString("LastCornerHoleDiameterMm", DiameterBox.Text);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Commas become dots and parsing uses the invariant culture, so "3,5" and "3.5" both
            // give 3.5; zero, negative or unparsable input shows a warning and keeps the dialog
            // open.
            if (!double.TryParse(DiameterBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || d <= 0)
            {
                MessageBox.Show("请输入大于 0 的孔径数字。", "四角打孔", MessageBoxButton.OK, MessageBoxImage.Warning);
                DiameterBox.Focus();
                DiameterBox.SelectAll();
                return;
            }
            DiameterMm = d;
            PreferenceStore.WriteValue("LastCornerHoleDiameterMm", DiameterBox.Text.Trim());
            DialogResult = true;
        }
    }
}
