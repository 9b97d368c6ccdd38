/*
 * Edits the global settings through a window that copies the current values into its fields on
 * open and writes them back only through Save_Click. Save checks each numeric field and keeps the
 * old value for bad input. It then carries the logger choice over to the running Logger, switches
 * the locale and persists everything before closing.
 */
using FenroTor.Data.Modules;
using FenroTor.Properties;
using System.Windows;

namespace FenroTor.Views
{
    /// <summary>
    /// The launcher's settings: download speed limit, log, launcher language, and deleting the
    /// client of one expansion. The speed limit, log and language fields are written on Save;
    /// Delete acts at once after its confirmation, and Cancel does not undo it.
    /// </summary>
    public partial class GlobalSettingsWindow : Window
    {
        /// <summary>
        /// Used only by Delete_Click, to name the expansion whose client is removed.
        /// </summary>
        private readonly string _expansionKey;

        public GlobalSettingsWindow(string p_ExpansionKey)
        {
            InitializeComponent();
            _expansionKey = p_ExpansionKey;

            // The labels are looked up once, in the language that is current when the window
            // opens.
            Title = Localization.GetLocalizedStr("GsTitleText");
            DownloadSection.Text = Localization.GetLocalizedStr("GsSectionDownload");
            MaxSpeedLabel.Text = Localization.GetLocalizedStr("GsLabelMaxSpeed");
            MaxSpeedUnit.Text = Localization.GetLocalizedStr("GsUnitKbs");
            MaxSpeedHint.Text = Localization.GetLocalizedStr("GsHintNoLimit");
            LoggerSection.Text = Localization.GetLocalizedStr("GsSectionLogger");
            LoggerEnabledBox.Content = Localization.GetLocalizedStr("GsLabelLoggerEnabled");
            LoggerIntervalLabel.Text = Localization.GetLocalizedStr("GsLabelLoggerInterval");
            LoggerIntervalUnit.Text = Localization.GetLocalizedStr("GsUnitMs");
            LocalizationSection.Text = Localization.GetLocalizedStr("GsSectionLocalization");
            LanguageLabel.Text = Localization.GetLocalizedStr("GsLabelLanguage");
            LanguageHint.Text = Localization.GetLocalizedStr("GsLanguageHint");
            DeleteHint.Text = Localization.GetLocalizedStr("GsDeleteHint");
            DeleteButton.Content = Localization.GetLocalizedStr("GsBtnDelete");
            SaveButton.Content = Localization.GetLocalizedStr("GsBtnSave");
            CancelButton.Content = Localization.GetLocalizedStr("GsBtnCancel");

            MaxSpeedBox.Text = Settings.Default.MaxDownloadSpeed.ToString();
            LoggerEnabledBox.IsChecked = Settings.Default.LoggerEnabled;
            LoggerIntervalBox.Text = Settings.Default.LoggerSaveInterval.ToString();
            // When no entry matches the current locale, nothing is selected, and Save then leaves
            // Locale unchanged.
            LanguageBox.SelectedValue = Localization.GetCurrentLocale();
        }

        private void Save_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            // A field that does not hold a whole number in range keeps its old value.
            if (int.TryParse(MaxSpeedBox.Text, out int l_Speed) && l_Speed >= 0)
                Settings.Default.MaxDownloadSpeed = l_Speed;

            // Unlike the speed, 0 is refused here, so the interval always stays positive.
            if (int.TryParse(LoggerIntervalBox.Text, out int l_Interval) && l_Interval > 0)
                Settings.Default.LoggerSaveInterval = l_Interval;

            // The old flag is read before it is overwritten, because the three branches below
            // depend on both the old and the new state.
            bool l_WasEnabled = Settings.Default.LoggerEnabled;
            Settings.Default.LoggerEnabled = LoggerEnabledBox.IsChecked == true;
            // Turning the logger off stops the autosave, and leaving it on only changes the
            // interval. Turning it on from off starts the autosave with the interval stored just
            // above.
            if (!Settings.Default.LoggerEnabled)
                Logger.Instance.StopAutoSave();
            else if (l_WasEnabled)
                Logger.Instance.ChangeAutoSaveInterval(Settings.Default.LoggerSaveInterval);
            else
                Logger.Instance.StartAutoSave(Settings.Default.LoggerSaveInterval);

            if (LanguageBox.SelectedValue is string l_Locale)
            {
                Settings.Default.Locale = l_Locale;
                Localization.SetLocale(l_Locale);
            }

            // Values set above already act in memory. This call writes them to user.config so they
            // outlast a restart.
            Settings.Default.Save();
            Close();
        }

        private void Cancel_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            // Closing without Save drops every edit in the fields, since nothing has been written
            // to Settings.
            Close();
        }

        private async void Delete_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            // DeleteClientAsync asks for confirmation itself.
            await ExpansionWorker.Instance.DeleteClientAsync(_expansionKey, this);
        }
    }
}
