/*
 * Asks for a tag size and an optional one-character prefix for numbering parts. Both values are
 * restored from preferences, checked on OK, and saved again before the dialog closes with a true
 * result.
 */
using System;
using System.Globalization;
using System.Windows;

namespace SheetMetal.Addon
{
    public partial class PartNumberingDialog : Window
    {
        public double TagSizeMm { get; private set; } = 20.0;
        public string Prefix { get; private set; } = string.Empty;

        public PartNumberingDialog()
        {
            InitializeComponent();
            SizeBox.Text = Support.PreferenceStore.ReadString(Localization.StringTable.TextResource407(), SizeBox.Text);
            PrefixBox.Text = Support.PreferenceStore.ReadString(Localization.StringTable.TextResource408(), PrefixBox.Text);
        }

        private void OkButton_Click(object sender, RoutedEventArgs args)
        {
            // The size must parse in invariant format, with a comma allowed as the decimal point,
            // and it must be greater than zero.
            if (!double.TryParse(
                    SizeBox.Text.Trim().Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double size) ||
                size <= 0)
            {
                MessageBox.Show(
                    Localization.StringTable.TextResource401(),
                    Localization.StringTable.TextResource137(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Focusing and selecting the text lets the user type over the bad value at once.
                SizeBox.Focus();
                SizeBox.SelectAll();
                return;
            }

            string prefix = PrefixBox.Text.Trim();
            // Counts characters as the user sees them, so an empty prefix or one emoji made of
            // several UTF-16 units passes, while "AB" fails.
            if (new StringInfo(prefix).LengthInTextElements > 1)
            {
                MessageBox.Show(
                    Localization.StringTable.TextResource409(),
                    Localization.StringTable.TextResource137(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                PrefixBox.Focus();
                PrefixBox.SelectAll();
                return;
            }

            TagSizeMm = size;
            Prefix = prefix;
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource407(), SizeBox.Text.Trim());
            // The trimmed prefix is saved, not the raw box text.
            Support.PreferenceStore.WriteValue(Localization.StringTable.TextResource408(), prefix);
            DialogResult = true;
        }
    }
}
