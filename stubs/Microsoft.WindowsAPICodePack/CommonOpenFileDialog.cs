// Stand-in for the Windows API Code Pack's CommonOpenFileDialog, ShellObject, ShellContainer and KnownFolders: the
// members that 081's OpenFolderDialog calls. The folder picker is Windows Forms' FolderBrowserDialog.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    using System;
    using System.Windows.Forms;
    using Microsoft.WindowsAPICodePack.Shell;

    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog dialog = new FolderBrowserDialog();

        public bool EnsureReadOnly { get; set; }

        public bool IsFolderPicker { get; set; }

        public bool AllowNonFileSystemItems { get; set; }

        public string Title { get; set; }

        public string InitialDirectory { get; set; }

        public ShellContainer InitialDirectoryShellContainer { get; set; }

        public ShellObject FileAsShellObject { get; private set; }

        /// <summary>
        /// IsFolderPicker, EnsureReadOnly and AllowNonFileSystemItems are ignored, so this always
        /// picks a folder. The Code Pack dialog picks files unless IsFolderPicker is set.
        /// </summary>
        public CommonFileDialogResult ShowDialog()
        {
            dialog.Description = Title;
            dialog.SelectedPath = InitialDirectory ?? InitialDirectoryShellContainer?.ParsingName ?? string.Empty;
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileAsShellObject = new ShellContainer(dialog.SelectedPath);
            return CommonFileDialogResult.Ok;
        }

        public void Dispose() => dialog.Dispose();
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    using System;

    public class ShellObject : IDisposable
    {
        public ShellObject(string parsingName)
        {
            ParsingName = parsingName;
        }

        public string ParsingName { get; }

        public void Dispose()
        {
        }
    }

    public class ShellContainer : ShellObject
    {
        public ShellContainer(string parsingName) : base(parsingName)
        {
        }
    }

    public static class KnownFolders
    {
        /// <summary>
        /// This gives the plain Documents folder, not the Code Pack's Documents library shell item.
        /// </summary>
        public static ShellObject DocumentsLibrary => new ShellContainer(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    }
}
