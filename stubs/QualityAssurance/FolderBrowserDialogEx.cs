// Stand-in for the extended folder browser dialog (Ionic.Utils.FolderBrowserDialogEx) with which
// the Quality Assurance program chooses its input and output folders: the Windows Forms folder
// dialog. Compiled into the WPF program only (QualityAssurance/QualityAssurance.csproj); the library
// leaves this folder out.
using System.Windows.Forms;

namespace Ionic.Utils
{
    public class FolderBrowserDialogEx
    {
        /// <summary>The folder shown first; after OK, the folder chosen.</summary>
        public string SelectedPath { get; set; }

        public bool ShowNewFolderButton { get; set; }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath, ShowNewFolderButton = ShowNewFolderButton })
            {
                var result = dialog.ShowDialog(owner);
                if (result == DialogResult.OK)
                    SelectedPath = dialog.SelectedPath;
                return result;
            }
        }
    }
}
