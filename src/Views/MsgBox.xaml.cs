/*
 * Themed replacement for the standard message box: a modal window that builds its buttons at run
 * time and reports which one was pressed. Callers use a static Show overload with either a
 * MessageBoxButton preset, whose captions come from Localization, or an array of custom captions.
 * Each button writes its MessageBoxResult into Result and closes the window. Show returns that
 * value once ShowDialog ends.
 */
using FenroTor.Data.Modules;
using System.Windows;
using System.Windows.Controls;

namespace FenroTor.Views
{
    public partial class MsgBox : Window
    {
        /// <summary>
        /// Stays None when the window closes without a created button being pressed.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public MsgBox(string p_Title, string p_Value, MessageBoxButton p_Buttons)
        {
            InitializeComponent();
            Title = p_Title;
            TitleText.Text = p_Title;
            MessageText.Text = p_Value;
            SetupButtons(p_Buttons);
        }

        public MsgBox(string p_Title, string p_Value, string[] p_Buttons)
        {
            InitializeComponent();
            Title = p_Title;
            TitleText.Text = p_Title;
            MessageText.Text = p_Value;
            SetupButtons(p_Buttons);
        }

        private void SetupButtons(MessageBoxButton p_Buttons)
        {
            switch (p_Buttons)
            {
                case MessageBoxButton.OK:
                    CreateButton(Localization.GetLocalizedStr("AnswerOK"), MessageBoxResult.OK);
                    break;
                case MessageBoxButton.OKCancel:
                    CreateButton(Localization.GetLocalizedStr("AnswerOK"), MessageBoxResult.OK);
                    CreateButton(Localization.GetLocalizedStr("AnswerCancel"), MessageBoxResult.Cancel);
                    break;
                case MessageBoxButton.YesNo:
                    CreateButton(Localization.GetLocalizedStr("AnswerYes"), MessageBoxResult.Yes);
                    CreateButton(Localization.GetLocalizedStr("AnswerNo"), MessageBoxResult.No);
                    break;
                default:
                    // Presets not handled above, such as YesNoCancel, fall back to a Yes/No pair
                    // and log a warning.
                    SetupButtons(MessageBoxButton.YesNo);
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"MsgBox. Called not handled SetupButtons for {p_Buttons}. Created default.", false));
                    break;
            }
        }

        private void SetupButtons(string[] p_Buttons)
        {
            for (int i = 0; i < p_Buttons.Length; i++)
            {
                // Results follow button position: the first caption returns OK (1), the second
                // Cancel (2) and the third the unnamed value 3, leaving None (0) for a dismissed
                // dialog.
                CreateButton(p_Buttons[i], (MessageBoxResult)(i + 1));
            }
        }

        private void CreateButton(string p_Content, MessageBoxResult p_MessageBoxResult)
        {
            var l_Button = new Button
            {
                Content = p_Content,
                Style = (Style)FindResource("SimpleButton"),
                Margin = new Thickness(0, 0, 10, 0)
            };

            // Each handler captures its own result value, so a click needs no lookup.
            l_Button.Click += (p_Sender, p_RoutedEventArgs) =>
            {
                Result = p_MessageBoxResult;
                Close();
            };

            ButtonPanel.Children.Add(l_Button);
        }

        public static MessageBoxResult Show(string p_Title, string p_Value, MessageBoxButton p_Buttons = MessageBoxButton.OK, Window p_Owner = null)
        {
            var l_MsgBox = new MsgBox(p_Title, p_Value, p_Buttons);
            if (p_Owner != null) 
                l_MsgBox.Owner = p_Owner;

            // Blocks until the window closes, so Result is final when read.
            l_MsgBox.ShowDialog();
            return l_MsgBox.Result;
        }

        public static MessageBoxResult Show(string p_Title, string p_Value, string[] p_Buttons, Window p_Owner = null)
        {
            var l_MsgBox = new MsgBox(p_Title, p_Value, p_Buttons);
            if (p_Owner != null) 
                l_MsgBox.Owner = p_Owner;

            l_MsgBox.ShowDialog();
            return l_MsgBox.Result;
        }

        private void Close_Click(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            // The close button reports None, the same as dismissing the dialog any other way.
            Result = MessageBoxResult.None;
            Close();
        }
    }
}
