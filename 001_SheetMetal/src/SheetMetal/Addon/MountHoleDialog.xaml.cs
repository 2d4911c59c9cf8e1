using Support;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace SheetMetal.Addon
{
    public partial class MountHoleDialog : Window
    {
        public double EdgeOffsetMm { get; private set; }
        public int MinHoles { get; private set; }
        public int MaxHoles { get; private set; }
        public double HoleDiameterMm { get; private set; }

        public MountHoleDialog()
        {
            InitializeComponent();
            EdgeOffsetBox.Text = PreferenceStore.ReadString("LastMountHoleEdgeOffsetMm", EdgeOffsetBox.Text);
            MinHolesBox.Text = PreferenceStore.ReadString("LastMountHoleMin", MinHolesBox.Text);
            MaxHolesBox.Text = PreferenceStore.ReadString("LastMountHoleMax", MaxHolesBox.Text);
            DiameterBox.Text = PreferenceStore.ReadString("LastMountHoleDiameterMm", DiameterBox.Text);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Parsed like CornerHoleDialog: commas become dots and the text is read invariantly.
            if (!TryRead(EdgeOffsetBox, out double edgeOffset) || edgeOffset < 0)
            {
                Warn(EdgeOffsetBox, "请输入不小于 0 的边距数字。");
                return;
            }
            if (!int.TryParse(MinHolesBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int minHoles) || minHoles < 0)
            {
                Warn(MinHolesBox, "请输入不小于 0 的最少孔数。");
                return;
            }
            if (!int.TryParse(MaxHolesBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxHoles) || maxHoles < 0)
            {
                Warn(MaxHolesBox, "请输入不小于 0 的最多孔数。");
                return;
            }
            if (!TryRead(DiameterBox, out double diameter) || diameter <= 0)
            {
                Warn(DiameterBox, "请输入大于 0 的孔径数字。");
                return;
            }
            EdgeOffsetMm = edgeOffset;
            MinHoles = minHoles;
            MaxHoles = maxHoles;
            HoleDiameterMm = diameter;
            PreferenceStore.WriteValue("LastMountHoleEdgeOffsetMm", EdgeOffsetBox.Text.Trim());
            PreferenceStore.WriteValue("LastMountHoleMin", MinHolesBox.Text.Trim());
            PreferenceStore.WriteValue("LastMountHoleMax", MaxHolesBox.Text.Trim());
            PreferenceStore.WriteValue("LastMountHoleDiameterMm", DiameterBox.Text.Trim());
            DialogResult = true;
        }

        private static bool TryRead(TextBox box, out double value) =>
            double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static void Warn(TextBox box, string message)
        {
            MessageBox.Show(message, "安装孔", MessageBoxButton.OK, MessageBoxImage.Warning);
            box.Focus();
            box.SelectAll();
        }
    }
}
