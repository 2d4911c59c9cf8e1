/*
 * A WPF dialog for the pipe-hole tool's parameters. The constructor fills each field from
 * PreferenceStore and falls back to the control's XAML value, except for three check boxes that
 * fall back to false. Ok_Click validates the fields in a fixed order and stops at the first
 * invalid one. Only when all pass does it copy the values into the read-only properties, save the
 * fields back to the preferences and set DialogResult. Mode_Checked keeps the mark, micro-link and
 * break boxes mutually exclusive, and UpdateMicroLinkVisibility shows the micro-link parameters
 * only while micro-link is checked.
 */
using System.Windows;
using Support;

namespace SheetMetal.Addon;

/// <summary>
/// Окно параметров инструмента отверстий под трубы. Значения полей сохраняются
/// в настройках и восстанавливаются при следующем открытии.
/// </summary>
public partial class PipeHoleDialog : Window
{
    /// <summary>
    /// These properties keep their initial values until Ok_Click succeeds, so they are meaningful
    /// only after a true DialogResult.
    /// </summary>
    public double StripWidthMm { get; private set; }
    public double PipeDiameterMm { get; private set; }
    public double IgnoreAngleDeg { get; private set; }
    public bool UseMicroLink { get; private set; }

    /// <summary>
    /// Длина сегмента и пробела микросвязи, мм. По умолчанию 15/5 мм, но
    /// пользователь может изменить эти поля в окне параметров.
    /// </summary>
    public double MicroLinkSegmentMm { get; private set; } = 15.0;

    /// <summary>
    /// Ok_Click resets this and MicroLinkSegmentMm to 5 and 15 whenever micro-link is off, whatever
    /// the boxes contain.
    /// </summary>
    public double MicroLinkGapMm { get; private set; } = 5.0;

    public bool IsBreakMode { get; private set; }

    public bool RoundPipe { get; private set; }

    /// <summary>
    /// Пометка начала разреза. Не ставится, если включена бирка с номером.
    /// </summary>
    public bool StartMark { get; private set; }

    public bool ColorStrips { get; private set; }

    /// <summary>
    /// Бирка с номером. Заменяет пометку начала разреза.
    /// </summary>
    public bool UseThumbnailTag { get; private set; }

    /// <summary>
    /// Размер бирки, мм (по умолчанию 2 мм).
    /// </summary>
    public double TagSizeMm { get; private set; } = 2.0;

    public PipeHoleDialog()
    {
        InitializeComponent();
        // Each preference key comes from the string table, and the same key is used again in
        // Ok_Click to save the value; the text from the XAML is the fallback when nothing is
        // stored yet.
        StripWidthBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource414(), StripWidthBox.Text);
        PipeDiameterBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource415(), PipeDiameterBox.Text);
        MicroLinkSegmentBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource416(), MicroLinkSegmentBox.Text);
        MicroLinkGapBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource417(), MicroLinkGapBox.Text);
        IgnoreAngleBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource418(), IgnoreAngleBox.Text);
        TagSizeBox.Text = PreferenceStore.ReadString(Localization.StringTable.TextResource419(), TagSizeBox.Text);
        MarkBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource420(), MarkBox.IsChecked ?? false);
        // Unlike the other boxes, the fallback is false rather than the XAML state.
        MicroLinkBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource421(), false);
        BreakBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource422(), false);
        RoundPipeBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource423(), RoundPipeBox.IsChecked ?? false);
        StartMarkBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource424(), StartMarkBox.IsChecked ?? false);
        ColorStripsBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource425(), ColorStripsBox.IsChecked ?? false);
        ThumbnailTagBox.IsChecked = PreferenceStore.ReadBool(Localization.StringTable.TextResource426(), false);
        // Called explicitly so the micro-link panel matches the restored check state rather than
        // the XAML default.
        UpdateMicroLinkVisibility();
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // On any failed check the handler returns before DialogResult is set, so the window stays
        // open and no property or preference changes.
        if (!TryParsePositive(StripWidthBox.Text, out double strip))
        {
            MessageBox.Show(Localization.StringTable.TextResource398(),
                Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }

        if (!TryParsePositive(PipeDiameterBox.Text, out double pipe))
        {
            MessageBox.Show(Localization.StringTable.TextResource427(),
                Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }

        bool microLink = MicroLinkBox.IsChecked == true;
        // These defaults are used when micro-link is off, so the segment and gap boxes are not
        // validated then.
        double microSegment = 15.0;
        double microGap = 5.0;
        if (microLink)
        {
            // Short-circuit evaluation means the gap is not parsed when the segment fails; both
            // cases show the same message.
            if (!TryParsePositive(MicroLinkSegmentBox.Text, out microSegment)
                || !TryParsePositive(MicroLinkGapBox.Text, out microGap))
            {
                MessageBox.Show(Localization.StringTable.TextResource399(),
                    Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
        }

        // Zero is allowed here, unlike in TryParsePositive: "12,5" gives 12.5 and passes, while
        // "-1" or "180" are rejected.
        if (!double.TryParse(IgnoreAngleBox.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double ignoreAngle)
            || ignoreAngle < 0.0 || ignoreAngle >= 180.0)
        {
            MessageBox.Show(Localization.StringTable.TextResource428(),
                Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }

        // The tag size is checked only when the tag box is ticked; otherwise 2.0 is used.
        double tagSize = 2.0;
        if (ThumbnailTagBox.IsChecked == true
            && !TryParsePositive(TagSizeBox.Text, out tagSize))
        {
            MessageBox.Show(Localization.StringTable.TextResource401(),
                Localization.StringTable.TextResource137(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }

        StripWidthMm = strip;
        PipeDiameterMm = pipe;
        MicroLinkSegmentMm = microSegment;
        MicroLinkGapMm = microGap;
        IgnoreAngleDeg = ignoreAngle;
        TagSizeMm = tagSize;
        UseMicroLink = microLink;
        IsBreakMode = BreakBox.IsChecked == true;
        RoundPipe = RoundPipeBox.IsChecked == true;
        UseThumbnailTag = ThumbnailTagBox.IsChecked == true;
        // The numbered tag replaces the start mark: if both boxes are ticked, StartMark is false.
        StartMark = !UseThumbnailTag && StartMarkBox.IsChecked == true;
        ColorStrips = ColorStripsBox.IsChecked == true;

        // The trimmed raw text is saved, not the parsed number, so "12,5" is restored as "12,5".
        // Micro-link and tag fields are saved even when they were not validated.
        PreferenceStore.WriteValue(Localization.StringTable.TextResource414(), StripWidthBox.Text.Trim());
        PreferenceStore.WriteValue(Localization.StringTable.TextResource415(), PipeDiameterBox.Text.Trim());
        PreferenceStore.WriteValue(Localization.StringTable.TextResource416(), MicroLinkSegmentBox.Text.Trim());
        PreferenceStore.WriteValue(Localization.StringTable.TextResource417(), MicroLinkGapBox.Text.Trim());
        PreferenceStore.WriteValue(Localization.StringTable.TextResource418(), IgnoreAngleBox.Text.Trim());
        PreferenceStore.WriteValue(Localization.StringTable.TextResource419(), TagSizeBox.Text.Trim());
        // MarkBox has no property of its own; only its check state is kept between openings.
        PreferenceStore.WriteValue(Localization.StringTable.TextResource420(), MarkBox.IsChecked == true);
        PreferenceStore.WriteValue(Localization.StringTable.TextResource421(), UseMicroLink);
        PreferenceStore.WriteValue(Localization.StringTable.TextResource422(), IsBreakMode);
        PreferenceStore.WriteValue(Localization.StringTable.TextResource423(), RoundPipe);
        // The box state is saved, not StartMark, so a start mark suppressed by the tag is still
        // ticked next time.
        PreferenceStore.WriteValue(Localization.StringTable.TextResource424(), StartMarkBox.IsChecked == true);
        PreferenceStore.WriteValue(Localization.StringTable.TextResource425(), ColorStrips);
        PreferenceStore.WriteValue(Localization.StringTable.TextResource426(), UseThumbnailTag);
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// Положительное число; допускается запятая или точка как разделитель.
    /// </summary>
    static bool TryParsePositive(string text, out double value)
    {
        // The comma is replaced before an invariant-culture parse, so "1,5" and "1.5" both give
        // 1.5, while "0" and "-3" fail the positive check. NumberStyles.Float also accepts
        // exponents, so "1e1" gives 10.
        return double.TryParse(text.Trim().Replace(',', '.'),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               && value > 0.0;
    }

    /// <summary>
    /// Включение выбранного режима выключает два других: работает строго один из
    /// трёх режимов (Бирка, Микросвязь, Разрыв).
    /// </summary>
    void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // The sender is matched by reference; each control can be null while InitializeComponent
        // is still loading, so each is checked before use.
        if (sender == MarkBox)
        {
            if (MicroLinkBox != null)
                MicroLinkBox.IsChecked = false;
            if (BreakBox != null)
                BreakBox.IsChecked = false;
        }
        else if (sender == MicroLinkBox)
        {
            if (MarkBox != null)
                MarkBox.IsChecked = false;
            if (BreakBox != null)
                BreakBox.IsChecked = false;
        }
        else if (sender == BreakBox)
        {
            if (MarkBox != null)
                MarkBox.IsChecked = false;
            if (MicroLinkBox != null)
                MicroLinkBox.IsChecked = false;
        }

        // The refresh runs after the other boxes are cleared, so the panel follows the final
        // micro-link state.
        UpdateMicroLinkVisibility();
    }

    void MicroLink_Changed(object sender, RoutedEventArgs e)
    {
        UpdateMicroLinkVisibility();
    }

    void UpdateMicroLinkVisibility()
    {
        // This also runs during loading, when these controls may not exist yet.
        if (MicroLinkParamLabel == null || MicroLinkParamPanel == null || MicroLinkBox == null)
            return;

        // Collapsed removes the label and panel from layout instead of only hiding them.
        var visibility = MicroLinkBox.IsChecked == true
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        MicroLinkParamLabel.Visibility = visibility;
        MicroLinkParamPanel.Visibility = visibility;
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // This closes the window without assigning properties or writing preferences.
        DialogResult = false;
    }
}
