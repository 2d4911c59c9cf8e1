using Support;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace SheetMetal.Addon
{
    public partial class MountHoleDialog : Window
    {
        public double EdgeOffsetMm { get; private set; }
        public int TopBottomHoles { get; private set; }
        public int LeftRightHoles { get; private set; }
        public double HoleDiameterMm { get; private set; }

        public MountHoleDialog()
        {
            InitializeComponent();
            EdgeOffsetBox.Text = PreferenceStore.ReadString("LastMountHoleEdgeOffsetMm", EdgeOffsetBox.Text);
            TopBottomHolesBox.Text = PreferenceStore.ReadString("LastMountHoleTopBottom", TopBottomHolesBox.Text);
            LeftRightHolesBox.Text = PreferenceStore.ReadString("LastMountHoleLeftRight", LeftRightHolesBox.Text);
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
            if (!int.TryParse(TopBottomHolesBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int topBottomHoles) || topBottomHoles < 0)
            {
                Warn(TopBottomHolesBox, "请输入不小于 0 的上下边每边孔数。");
                return;
            }
            if (!int.TryParse(LeftRightHolesBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int leftRightHoles) || leftRightHoles < 0)
            {
                Warn(LeftRightHolesBox, "请输入不小于 0 的左右边每边孔数。");
                return;
            }
            if (!TryRead(DiameterBox, out double diameter) || diameter <= 0)
            {
                Warn(DiameterBox, "请输入大于 0 的孔径数字。");
                return;
            }
            EdgeOffsetMm = edgeOffset;
            TopBottomHoles = topBottomHoles;
            LeftRightHoles = leftRightHoles;
            HoleDiameterMm = diameter;
            PreferenceStore.WriteValue("LastMountHoleEdgeOffsetMm", EdgeOffsetBox.Text.Trim());
            PreferenceStore.WriteValue("LastMountHoleTopBottom", TopBottomHolesBox.Text.Trim());
            PreferenceStore.WriteValue("LastMountHoleLeftRight", LeftRightHolesBox.Text.Trim());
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
