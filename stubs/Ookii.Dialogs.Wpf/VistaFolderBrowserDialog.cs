// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog, which the package registry does not
// serve. It holds only what the launcher calls and shows the folder dialog that .NET Framework 4.8
// has (System.Windows.Forms.FolderBrowserDialog), not the Vista-style one.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = string.Empty;

        // The framework's dialog has no title to set: the description shows inside it either way.
        public bool UseDescriptionForTitle { get; set; }

        public string SelectedPath { get; set; } = string.Empty;

        /// <summary>True with SelectedPath set when a folder is picked, false when the dialog is cancelled.</summary>
        public bool? ShowDialog()
        {
            using (FolderBrowserDialog l_Dialog = new FolderBrowserDialog { Description = Description, SelectedPath = SelectedPath })
            {
                if (l_Dialog.ShowDialog() != DialogResult.OK)
                    return false;

                SelectedPath = l_Dialog.SelectedPath;
                return true;
            }
        }
    }
}
