using System;
using System.Reflection;
using System.Windows;
using Support;

namespace SheetMetal.Addon
{
    /// <summary>
    /// 账户对话框 — 显示机器码，输入离线授权码激活，检查更新。
    /// </summary>
    public partial class AccountDialog : Window
    {
        public AccountDialog()
        {
            InitializeComponent();
            MachineIdBox.Text = MachineFingerprint.ComputeMachineId();
            StatusText.Text = Activation.IsActivated() ? "已激活。" : "未激活。";
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            if (Activation.Activate(LicenseKeyInput.Text))
            {
                StatusText.Text = "激活成功。";
                DialogResult = true;
                return;
            }
            StatusText.Text = "授权码无效，已拒绝。";
            LicenseKeyInput.Focus();
            LicenseKeyInput.SelectAll();
        }

        private async void OnCheckUpdate(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "正在检查更新…";
                var info = await UpdateChecker.FetchAsync();
                string local = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                bool newer = UpdateChecker.IsNewer(info.Version, local);
                StatusText.Text = string.Empty;
                new UpdateDialog(info.Version, info.Md5, info.Sha256, info.Note, !newer) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusText.Text = "检查更新失败：" + ex.Message;
            }
        }
    }
}
