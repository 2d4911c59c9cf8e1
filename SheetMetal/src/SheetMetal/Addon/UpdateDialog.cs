/*
 * Shows the result of an update check and, when a newer version exists, downloads, verifies and
 * launches the update file. The constructor stores the manifest values and builds its text from
 * the running assembly's version. The Update button's handler downloads through UpdateChecker,
 * checks the file against SHA-256 when that is given or otherwise against MD5, and opens it
 * through the shell. Every outcome of the click, including each failure, closes the window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace SheetMetal.Addon
{
    public partial class UpdateDialog : Window
    {
        private readonly string _serverVersion;
        private readonly string _md5;
        private readonly string _sha256;
        private readonly bool _alreadyUpToDate;

        public UpdateDialog(string serverVersion, string md5, string sha256, string note, bool alreadyUpToDate)
        {
            InitializeComponent();
            _serverVersion = serverVersion;
            _md5 = md5;
            _sha256 = sha256;
            _alreadyUpToDate = alreadyUpToDate;

            var local = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = alreadyUpToDate
                ? string.Format(Localization.StringTable.TextResource473(), local.Major, local.Minor, local.Build)
                : string.Format(Localization.StringTable.TextResource472(), serverVersion, local.Major, local.Minor, local.Build);
            NoteText.Text = string.IsNullOrWhiteSpace(note) ? Localization.StringTable.TextResource474() : note;

            // In up-to-date mode the note set above is replaced and the Update button is hidden,
            // so the download handler cannot be reached.
            if (alreadyUpToDate)
            {
                UpdateButton.Visibility = Visibility.Collapsed;
                NoteText.Text = Localization.StringTable.TextResource475();
            }
        }

        /// <summary>
        /// An event handler must be async void; the outer catch keeps download or hashing
        /// exceptions from escaping it.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling the button first stops a second click from starting another download
                // to the same temp file.
                UpdateButton.IsEnabled = false;
                UpdateButton.Content = Localization.StringTable.TextResource505();
                DownloadBar.Visibility = Visibility.Visible;

                // Progress<T> created here posts its callbacks back to the UI thread, which is why
                // the bar and button can be set directly inside it.
                var progress = new Progress<double>(p =>
                {
                    DownloadBar.Value = p;
                    UpdateButton.Content = string.Format(Localization.StringTable.TextResource477(), p);
                });

                var path = await UpdateChecker.DownloadAsync(UpdateChecker.DownloadUrl, progress);
                DownloadBar.Value = 100;

                // SHA-256 takes priority: when it is present MD5 is not checked at all, and when
                // both are blank no check runs before launch.
                if (!string.IsNullOrWhiteSpace(_sha256))
                {
                    // The comparison ignores case, so the manifest's hex may be upper or lower
                    // case.
                    if (!string.Equals(UpdateChecker.ComputeSha256(path), _sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(Localization.StringTable.TextResource506(), Localization.StringTable.TextResource507(),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        Close();
                        return;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(_md5) &&
                         !string.Equals(UpdateChecker.ComputeMd5(path), _md5, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(Localization.StringTable.TextResource508(), Localization.StringTable.TextResource509(),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                    return;
                }

                try
                {
                    // UseShellExecute opens the file with whatever the shell associates with it
                    // rather than requiring an executable.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Localization.StringTable.TextResource510() + ex.Message + Localization.StringTable.TextResource511(),
                        Localization.StringTable.TextResource512(), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Localization.StringTable.TextResource513() + ex.Message + Localization.StringTable.TextResource511(),
                    Localization.StringTable.TextResource512(), MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
