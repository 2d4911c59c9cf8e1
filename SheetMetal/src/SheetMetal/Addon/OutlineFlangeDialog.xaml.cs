/*
 * Collects and checks the settings for an outline operation, then exposes them through read-only
 * properties once OK succeeds. The constructor fills the boxes from saved preferences. The
 * checkbox handlers keep the three mode boxes exclusive and show or hide the micro-link inputs.
 * OkButton_Click checks every needed value before it assigns any property, saves the entered text
 * and flags for next time, and only then sets DialogResult. A caller should read the properties
 * only after the dialog returns true, since until then they hold their initial values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SheetMetal.Addon
{
    public partial class OutlineFlangeDialog : Window
    {
        public double EdgeWidthMm { get; private set; }
        /// <summary>
        /// Starts at 15 and keeps that value unless micro-link is on when OK is accepted.
        /// </summary>
        public double MicroLinkSegmentMm { get; private set; } = 15;
        public double MicroLinkGapMm { get; private set; } = 5;
        public double IgnoreAngleDeg { get; private set; }
        public bool UseMicroLink { get; private set; }
        public bool IsBreakMode { get; private set; }
        public bool UseThumbnailTag { get; private set; }
        /// <summary>
        /// Starts at 2 and keeps that value unless the thumbnail tag is on when OK is accepted.
        /// </summary>
        public double TagSizeMm { get; private set; } = 2;

        public OutlineFlangeDialog()
        {
            InitializeComponent();
            // Each saved string is read under a key from the string table, and the box's XAML text
            // is the fallback when nothing is stored.
            WidthBox.Text = Support.PreferenceStore.ReadString(Localization.StringTable.TextResource389(), WidthBox.Text);
            MicroLinkSegmentBox.Text = Support.PreferenceStore.ReadString(Localization.StringTable.TextResource390(), MicroLinkSegmentBox.Text);
            MicroLinkGapBox.Text = Support.PreferenceStore.ReadString(Localization.StringTable.TextResource391(), MicroLinkGapBox.Text);
            IgnoreAngleBox.Text = Support.PreferenceStore.ReadString(Localization.StringTable.TextResource392(), IgnoreAngleBox.Text);
            TagSizeBox.Text = Support.PreferenceStore.ReadString(Localization.StringTable.TextResource393(), TagSizeBox.Text);
            // MarkBox falls back to its own XAML checked state, while the other three flags fall
            // back to unchecked.
            MarkBox.IsChecked = Support.PreferenceStore.ReadBool(Localization.StringTable.TextResource394(), MarkBox.IsChecked == true);
            MicroLinkBox.IsChecked = Support.PreferenceStore.ReadBool(Localization.StringTable.TextResource395(), false);
            BreakBox.IsChecked = Support.PreferenceStore.ReadBool(Localization.StringTable.TextResource396(), false);
            ThumbnailTagBox.IsChecked = Support.PreferenceStore.ReadBool(Localization.StringTable.TextResource397(), false);
            // Brings the micro-link inputs in line with the restored MicroLinkBox state.
            UpdateMicroLinkVisibility();
        }

        private void OkButton_Click(object sender, RoutedEventArgs args)
        {
            if (!TryParsePositive(WidthBox.Text, out double edgeWidth))
            {
                MessageBox.Show(Localization.StringTable.TextResource398(), Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool useMicroLink = MicroLinkBox.IsChecked == true;
            // Defaults that are used when micro-link is off, so the segment and gap boxes are
            // neither parsed nor rejected in that case.
            double segment = 15;
            double gap = 5;
            if (useMicroLink)
            {
                // Because of short-circuiting, the gap box is parsed only when the segment box
                // parsed to a positive value.
                if (!TryParsePositive(MicroLinkSegmentBox.Text, out segment) || !TryParsePositive(MicroLinkGapBox.Text, out gap))
                {
                    MessageBox.Show(Localization.StringTable.TextResource399(), Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The angle may be zero but must stay below 180, and a comma counts as the decimal
            // point, so "12,5" becomes 12.5 and is accepted while "180" is rejected.
            if (!double.TryParse(
                IgnoreAngleBox.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double ignoreAngle) ||
                ignoreAngle < 0 ||
                ignoreAngle >= 180)
            {
                MessageBox.Show(Localization.StringTable.TextResource400(), Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double tagSize = 2;
            // The tag size is checked only when the thumbnail tag is on; otherwise it stays at 2.
            if (ThumbnailTagBox.IsChecked == true && !TryParsePositive(TagSizeBox.Text, out tagSize))
            {
                MessageBox.Show(Localization.StringTable.TextResource401(), Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Properties are assigned only after every check has passed, so a rejected click
            // leaves earlier values untouched.
            EdgeWidthMm = edgeWidth;
            MicroLinkSegmentMm = segment;
            MicroLinkGapMm = gap;
            IgnoreAngleDeg = ignoreAngle;
            TagSizeMm = tagSize;
            UseMicroLink = useMicroLink;
            IsBreakMode = BreakBox.IsChecked == true;
            UseThumbnailTag = ThumbnailTagBox.IsChecked == true;
            // The micro-link and tag texts are saved even when their options are off, so whatever
            // was typed comes back next time.
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource389(), WidthBox.Text.Trim());
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource390(), MicroLinkSegmentBox.Text.Trim());
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource391(), MicroLinkGapBox.Text.Trim());
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource392(), IgnoreAngleBox.Text.Trim());
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource393(), TagSizeBox.Text.Trim());
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource394(), MarkBox.IsChecked == true);
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource395(), UseMicroLink);
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource396(), IsBreakMode);
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource397(), UseThumbnailTag);
            // Setting DialogResult closes a window that was opened with ShowDialog and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private static bool TryParsePositive(string text, out double value)
        {
            // Accepts any positive number in invariant format after trimming and turning commas
            // into points, so "0" and "-3" both fail.
            return double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0;
        }

        /// <summary>
        /// Keeps the box that raised the event and clears the other two, so at most one of the
        /// three modes stays checked.
        /// </summary>
        private void ModeBox_Checked(object sender, RoutedEventArgs args)
        {
            if (sender == MarkBox)
            {
                // The null checks allow for events that fire while InitializeComponent is still
                // assigning the named controls.
                if (MicroLinkBox != null)
                {
                    MicroLinkBox.IsChecked = false;
                }
                if (BreakBox != null)
                {
                    BreakBox.IsChecked = false;
                }
            }
            else if (sender == MicroLinkBox)
            {
                if (MarkBox != null)
                {
                    MarkBox.IsChecked = false;
                }
                if (BreakBox != null)
                {
                    BreakBox.IsChecked = false;
                }
            }
            else if (sender == BreakBox)
            {
                if (MarkBox != null)
                {
                    MarkBox.IsChecked = false;
                }
                if (MicroLinkBox != null)
                {
                    MicroLinkBox.IsChecked = false;
                }
            }

            UpdateMicroLinkVisibility();
        }

        private void MicroLinkBox_Unchecked(object sender, RoutedEventArgs args)
        {
            UpdateMicroLinkVisibility();
        }

        private void UpdateMicroLinkVisibility()
        {
            // Returns early when any of these controls has not been created yet, which can happen
            // during InitializeComponent.
            if (MicroLinkParamLabel == null || MicroLinkParamPanel == null || MicroLinkBox == null)
            {
                return;
            }

            // Collapsed also frees the layout space, so the micro-link row takes no room while the
            // option is off.
            Visibility visibility = MicroLinkBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            MicroLinkParamLabel.Visibility = visibility;
            MicroLinkParamPanel.Visibility = visibility;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs args)
        {
            DialogResult = false;
        }
    }
}
