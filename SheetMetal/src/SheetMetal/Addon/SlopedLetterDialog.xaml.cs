/*
 * A WPF dialog collects the parameters for a sloped cut over a fixed source height, checks them,
 * and exposes the accepted values as read-only properties. The constructor restores every box and
 * checkbox from PreferenceStore and wires the three geometry boxes to a live front-height preview.
 * OkButton_Click checks the inputs in a fixed order and stops at the first failure with a warning.
 * Only when all checks pass does it set the properties, write the texts back under the same
 * PreferenceStore keys and close with DialogResult true. CalculateFrontHeight is the shared
 * formula behind both the preview and the final value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Support;

namespace SheetMetal.Addon
{
    public partial class SlopedLetterDialog : Window
    {
        /// <summary>
        /// Clamped in the constructor to at least 0.001, so the tangent terms in
        /// CalculateFrontHeight never use a zero or negative height.
        /// </summary>
        readonly double _sourceHeightMm;
        public double BackHeightMm { get; private set; }
        public double FrontHeightMm { get; private set; }
        public double TopCutAngleDeg { get; private set; }
        public double BottomCutAngleDeg { get; private set; }
        public bool UseThumbnailTag { get; private set; }
        /// <summary>
        /// These three defaults (2.0, 15, 5) are also what OK assigns when the matching option is
        /// switched off.
        /// </summary>
        public double TagSizeMm { get; private set; } = 2.0;
        public double MicroLinkSegmentMm { get; private set; } = 15.0;
        public double MicroLinkGapMm { get; private set; } = 5.0;
        public double IgnoreAngleDeg { get; private set; }
        public bool UseMicroLink { get; private set; }
        public bool IsBreakMode { get; private set; }

        public SlopedLetterDialog(double sourceHeightMm)
        {
            // For example, a source height of 0 or -3 becomes 0.001.
            _sourceHeightMm = Math.Max(1e-3, sourceHeightMm);
            InitializeComponent();
            Topmost = true;
            // Each read passes the box's current text as the fallback, so a missing preference
            // keeps the initial text from the markup; OkButton_Click writes back under the same
            // keys.
            BackHeightBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource437(), BackHeightBox.Text);
            TopCutBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource438(), TopCutBox.Text);
            BottomCutBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource439(), BottomCutBox.Text);
            TagSizeBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource440(), TagSizeBox.Text);
            MicroLinkSegmentBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource441(), MicroLinkSegmentBox.Text);
            MicroLinkGapBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource442(), MicroLinkGapBox.Text);
            IgnoreAngleBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource443(), IgnoreAngleBox.Text);
            // MarkBox falls back to its markup state, while the other three mode checkboxes fall
            // back to unchecked.
            MarkBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource444(), MarkBox.IsChecked == true);
            MicroLinkBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource445(), false);
            BreakBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource446(), false);
            TagBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource447(), false);
            // Brings the optional parameter rows in line with the restored checkbox states before
            // the window is shown.
            UpdateMicroLinkControls();
            UpdateTagControls();
            // Handlers are attached only after the texts are restored, so restoring does not
            // trigger a preview per box; a single UpdatePreview call follows instead.
            BackHeightBox.TextChanged += BackHeightBox_TextChanged;
            TopCutBox.TextChanged += TopCutBox_TextChanged;
            BottomCutBox.TextChanged += BottomCutBox_TextChanged;
            UpdatePreview();
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryPositive(BackHeightBox.Text, out var backHeight))
            {
                MessageBox.Show(Localization.StringTable.TextResource448(), Localization.StringTable.TextResource137(),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // Both cut angles must lie in 0–60 degrees inclusive; the top angle is checked first.
            if (!TryAngle(TopCutBox.Text, out var topAngle) || !TryAngle(BottomCutBox.Text, out var bottomAngle))
            {
                MessageBox.Show(Localization.StringTable.TextResource449(), Localization.StringTable.TextResource137(),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            var microLink = MicroLinkBox.IsChecked == true;
            var thumbnailTag = TagBox.IsChecked == true;
            // With the tag off, the || short-circuits, TagSizeBox is never parsed and 2.0 is kept;
            // with it on, the size must be at least 0.5.
            var tagSize = 2.0;
            if (thumbnailTag && (!TryPositive(TagSizeBox.Text, out tagSize) || tagSize < 0.5))
            {
                MessageBox.Show(Localization.StringTable.TextResource450(), Localization.StringTable.TextResource137(),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            var microSeg = 15.0;
            var microGap = 5.0;
            if (microLink)
            {
                // The segment and gap are parsed only when micro links are on; otherwise 15 and 5
                // are kept.
                if (!TryPositive(MicroLinkSegmentBox.Text, out microSeg) || !TryPositive(MicroLinkGapBox.Text, out microGap))
                {
                    MessageBox.Show(Localization.StringTable.TextResource399(),
                        Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            // Unlike TryPositive, this check accepts zero; the accepted range is [0, 180) and a
            // comma is read as the decimal point.
            if (!double.TryParse(IgnoreAngleBox.Text.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var ignoreAngle) || ignoreAngle < 0 || ignoreAngle >= 180)
            {
                MessageBox.Show(Localization.StringTable.TextResource428(),
                    Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            var frontHeight = CalculateFrontHeight(backHeight, _sourceHeightMm, topAngle, bottomAngle);
            // A front height of exactly zero is still accepted; only a negative one is rejected.
            if (frontHeight < 0)
            {
                MessageBox.Show(Localization.StringTable.TextResource451(),
                    Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // Properties are assigned only after every check has passed, so a failed attempt
            // leaves them at their earlier values.
            BackHeightMm = backHeight;
            FrontHeightMm = frontHeight;
            TopCutAngleDeg = topAngle;
            BottomCutAngleDeg = bottomAngle;
            IgnoreAngleDeg = ignoreAngle;
            UseThumbnailTag = thumbnailTag;
            TagSizeMm = tagSize;
            MicroLinkSegmentMm = microSeg;
            MicroLinkGapMm = microGap;
            UseMicroLink = microLink;
            IsBreakMode = BreakBox.IsChecked == true;
            // The trimmed text is saved, not the parsed number, including the boxes of options
            // that are switched off and were never validated.
            PreferenceStore.WriteValue(Localization.StringTable.TextResource437(), BackHeightBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource438(), TopCutBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource439(), BottomCutBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource440(), TagSizeBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource441(), MicroLinkSegmentBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource442(), MicroLinkGapBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource443(), IgnoreAngleBox.Text.Trim());
            PreferenceStore.WriteValue(Localization.StringTable.TextResource444(), MarkBox.IsChecked == true);
            PreferenceStore.WriteValue(Localization.StringTable.TextResource445(), UseMicroLink);
            PreferenceStore.WriteValue(Localization.StringTable.TextResource446(), IsBreakMode);
            PreferenceStore.WriteValue(Localization.StringTable.TextResource447(), UseThumbnailTag);
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }

        void UpdatePreview()
        {
            // Returns early while the preview text element does not exist yet, so the method is
            // safe to call at any time.
            if (FrontHeightPreviewText == null)
            {
                return;
            }
            if (!TryPositive(BackHeightBox.Text, out var backHeight) ||
                !TryAngle(TopCutBox.Text, out var topAngle) || !TryAngle(BottomCutBox.Text, out var bottomAngle))
            {
                FrontHeightPreviewText.Text = Localization.StringTable.TextResource452();
                return;
            }
            var frontHeight = CalculateFrontHeight(backHeight, _sourceHeightMm, topAngle, bottomAngle);
            // The format receives the clamped source height as {0} and the computed front height
            // as {1}.
            FrontHeightPreviewText.Text = frontHeight < 0 ? Localization.StringTable.TextResource454() : string.Format(Localization.StringTable.TextResource453(), _sourceHeightMm, frontHeight);
        }

        /// <summary>
        /// Each cut removes sourceHeight·tan(angle) from the back height. For example, back 50,
        /// source 20, top 10° and bottom 0° give 50 − 20·0.1763 ≈ 46.47; with both angles at 45°
        /// the result is 50 − 20 − 20 = 10.
        /// </summary>
        public static double CalculateFrontHeight(double backHeight, double sourceHeightMm, double topAngle, double bottomAngle)
        {
            return backHeight - sourceHeightMm * Math.Tan(topAngle * Math.PI / 180.0)
                             - sourceHeightMm * Math.Tan(bottomAngle * Math.PI / 180.0);
        }

        static bool TryPositive(string text, out double value)
        {
            // Replacing commas makes "2,5" parse as 2.5 under the invariant culture; zero and
            // negative values fail.
            return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
        }

        static bool TryAngle(string text, out double value)
        {
            // The upper limit of 60 degrees keeps each tangent at or below about 1.732.
            return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 60;
        }

        void BackHeightBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

        void TopCutBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

        void BottomCutBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

        /// <summary>
        /// The three mode checkboxes are kept mutually exclusive: checking one clears the other
        /// two. The null checks cover Checked events raised while InitializeComponent is still
        /// creating later controls.
        /// </summary>
        void ModeCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == MarkBox)
            {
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
            // Runs after every branch, because MicroLinkBox may just have been cleared and its
            // parameter rows must then collapse.
            UpdateMicroLinkControls();
        }

        void MicroLinkBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateMicroLinkControls();
        }

        void TagBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateTagControls();
        }

        /// <summary>
        /// Shows the micro-link label and panel only while MicroLinkBox is checked, and collapses
        /// them otherwise.
        /// </summary>
        void UpdateMicroLinkControls()
        {
            if (MicroLinkParamLabel == null || MicroLinkParamPanel == null || MicroLinkBox == null)
            {
                return;
            }
            var v = MicroLinkBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            MicroLinkParamLabel.Visibility = v;
            MicroLinkParamPanel.Visibility = v;
        }

        void UpdateTagControls()
        {
            if (TagSizeLabel == null || TagSizeBox == null || TagBox == null)
            {
                return;
            }

            // The tag size box is collapsed when tagging is off, which matches OK skipping its
            // validation.
            var v = TagBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            TagSizeLabel.Visibility = v;
            TagSizeBox.Visibility = v;
        }

        /// <summary>
        /// Cancelling closes the window without touching the properties or the saved preferences.
        /// </summary>
        void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
