/*
 * A WPF dialog that asks for a hole diameter in millimetres, pre-fills the box from a stored
 * preference and, on OK, validates the entry, saves it back under the same preference key and
 * closes with a true result.
 */
using Support;

namespace SheetMetal.Addon
{
    public partial class PromoHoleDialog : System.Windows.Window
    {
        public double HoleDiameterMm
        {
            get;
            private set;
        }

        = 5.0;

        public PromoHoleDialog()
        {
            InitializeComponent();
            HoleDiameterInput.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource430(), HoleDiameterInput.Text);
        }

        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs args)
        {
            double diameter;
            // Unparsable or negative text keeps the dialog open with the entry selected for
            // correction, and HoleDiameterMm keeps its previous value; zero is accepted.
            if (!double.TryParse(HoleDiameterInput.Text, out diameter) || diameter < 0)
            {
                HoleDiameterInput.Focus();
                HoleDiameterInput.SelectAll();
                return;
            }
            HoleDiameterMm = diameter;
            PreferenceStore.WriteValue(Localization.StringTable.TextResource430(), HoleDiameterInput.Text.Trim());
            DialogResult = true;
        }
    }
}
