using System;
using System.Windows;

namespace FenroTor.Views
{
    /// <summary>
    /// Lets the user choose one of several executables found in a game folder.
    /// </summary>
    public partial class ExePickerWindow : Window
    {
        /// <summary>The chosen executable; null unless the window closed through Select.</summary>
        public string SelectedExe { get; private set; }

        public ExePickerWindow(string[] p_Exes, string p_DefaultExe, string p_Title)
        {
            InitializeComponent();
            Title = p_Title;
            TitleText.Text = p_Title;
            SubtitleText.Text = Localization.GetLocalizedStr("EpSubtitle");
            SelectButton.Content = Localization.GetLocalizedStr("EpBtnSelect");
            CancelButton.Content = Localization.GetLocalizedStr("EpBtnCancel");

            ExeList.ItemsSource = p_Exes;
            ExeList.SelectedIndex = Math.Max(0, Array.IndexOf(p_Exes, p_DefaultExe));
        }

        private void Select_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            SelectedExe = (string)ExeList.SelectedItem;
            DialogResult = true;
        }

        private void Cancel_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            DialogResult = false;
        }
    }
}
