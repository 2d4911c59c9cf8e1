/*
 * A WPF dialog that asks whether to use a dashed mark and, if so, for three millimetre values:
 * segment length, gap and end gap. The text boxes are prefilled through the preference store, with
 * the constructor defaults passed in as fallback text. Toggling the mark choice shows either the
 * value row or a hint. On OK, a non-dash choice closes the dialog at once, and the properties keep
 * their initial values of 15, 5 and 5. Otherwise each box is parsed with invariant culture and
 * range-checked. A failure shows a warning and leaves the dialog open.
 */
using System;
using System.Globalization;
using System.Windows;
using Support;

namespace SheetMetal.Addon
{
    public partial class WeldMarkDialog : Window
    {
        public bool UseMicroLink { get; private set; }
        public double SegmentLengthMm { get; private set; } = 15;
        public double GapMm { get; private set; } = 5;
        public double EndGapMm { get; private set; } = 5;

        public WeldMarkDialog(double defaultSegment = 15, double defaultGap = 5, double defaultEndGap = 5)
        {
            InitializeComponent();
            // The fallback text is the default number formatted with a format string taken from
            // the string table.
            SegmentBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource481(), defaultSegment.ToString(Localization.StringTable.TextResource482()));
            GapBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource483(), defaultGap.ToString(Localization.StringTable.TextResource482()));
            EndGapBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource484(), defaultEndGap.ToString(Localization.StringTable.TextResource482()));
        }

        private void OnMarkChanged(object sender, RoutedEventArgs e)
        {
            bool dash = DashBtn.IsChecked == true;
            DashRow.Visibility = dash ? Visibility.Visible : Visibility.Collapsed;
            MarkHint.Visibility = dash ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            UseMicroLink = DashBtn.IsChecked == true;
            if (!UseMicroLink)
            {
                DialogResult = true;
                return;
            }

            // Segment length must be strictly positive, while gap and end gap may be zero, so "0"
            // is rejected here but accepted below.
            if (!double.TryParse(SegmentBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seg) || seg <= 0)
            {
                MessageBox.Show(Localization.StringTable.TextResource375(), Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!double.TryParse(GapBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var gap) || gap < 0)
            {
                MessageBox.Show(Localization.StringTable.TextResource376(), Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!double.TryParse(EndGapBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var endGap) || endGap < 0)
            {
                MessageBox.Show(Localization.StringTable.TextResource377(), Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The properties are assigned only after all three checks pass, so a rejected OK
            // leaves earlier values untouched.
            SegmentLengthMm = seg;
            GapMm = gap;
            EndGapMm = endGap;

            // The trimmed text is stored as typed, not the parsed number, so "15.0" is saved as
            // "15.0".
            PreferenceStore.WriteValue(Localization.StringTable.TextResource481(), SegmentBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource483(), GapBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource484(), EndGapBox.Text.Trim());

            DialogResult = true;
        }
    }
}
