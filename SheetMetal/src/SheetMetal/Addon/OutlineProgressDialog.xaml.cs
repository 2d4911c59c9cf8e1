/*
 * Shows the progress of a batch that runs item by item, with one bar for the current item and one
 * for the whole batch. The caller calls BeginItem, then UpdateCurrent while it works, then
 * CompleteItem, and polls StopRequested between steps to decide whether to stop.
 */
using System.Windows;
using System.Windows.Controls;

namespace SheetMetal.Addon
{
    public partial class OutlineProgressDialog : Window
    {
        public bool StopRequested { get; private set; }

        public OutlineProgressDialog()
        {
            InitializeComponent();
            // Closing the window also counts as a stop request, so a caller that is still looping
            // stops as well.
            Closed += (sender, args) => StopRequested = true;
        }

        public void BeginItem(int index, int total, string name)
        {
            CurrentLabel.Text = Localization.StringTable.TextResource403() + name;
            CurrentBar.Value = 0;
            OverallLabel.Text = string.Format(Localization.StringTable.TextResource404(), index, total);
            // The overall bar shows only finished items, so item 3 of 4 starts at 50 percent.
            OverallBar.Value = total <= 0 ? 0 : ((index - 1) * 100.0 / total);
        }

        public void UpdateCurrent(double value, string status)
        {
            // Clamps the value to the range 0 to 100, so 130 shows as 100.
            CurrentBar.Value = System.Math.Max(0, System.Math.Min(100, value));
            CurrentLabel.Text = status;
        }

        public void CompleteItem(int index, int total)
        {
            CurrentBar.Value = 100;
            // When total is zero or less, the bar shows 100 rather than dividing by zero.
            OverallBar.Value = total <= 0 ? 100 : index * 100.0 / total;
            OverallLabel.Text = string.Format(Localization.StringTable.TextResource404(), index, total);
        }

        private void StopButton_Click(object sender, RoutedEventArgs args)
        {
            StopRequested = true;
            StopButton.IsEnabled = false;
            StopButton.Content = Localization.StringTable.TextResource405();
        }
    }
}
