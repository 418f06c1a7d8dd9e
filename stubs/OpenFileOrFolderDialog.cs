using System;
using System.Windows.Forms;

// Stand-in for the FileFolderOpenDialog library: the folder is picked with Windows Forms'
// FolderBrowserDialog.
namespace FileFolderOpenDialog
{
    public sealed class OpenFileOrFolderDialog : IDisposable
    {
        private readonly FolderBrowserDialog dialog = new FolderBrowserDialog();

        /// <summary>
        /// The folder browser lists folders only, so files are never accepted.
        /// </summary>
        public bool AcceptFiles { get; set; }

        public string FileNameLabel { get; set; }

        public string Title
        {
            get { return dialog.Description; }
            set { dialog.Description = value; }
        }

        public string Path
        {
            get { return dialog.SelectedPath; }
            set { dialog.SelectedPath = value; }
        }

        public DialogResult ShowDialog()
        {
            return dialog.ShowDialog();
        }

        public void Dispose()
        {
            dialog.Dispose();
        }
    }
}
