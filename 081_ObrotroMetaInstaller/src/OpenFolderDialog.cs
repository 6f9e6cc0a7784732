/*
 * Shows a folder picker and keeps the chosen folder in SelectedPath, which also decides where the
 * dialog opens. An empty path opens the Documents library, an existing folder opens that folder,
 * and a missing one falls back to Program Files. On OK, the picked shell item's parsing name
 * becomes the new SelectedPath; if that cannot be read, the error is logged, None is returned and
 * SelectedPath stays unchanged.
 */
using System;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The OpenFolderDialog is a wrapper of the Windows API Code Pack CommonOpenFileDialog. Its purpose is to reduce the amount
    /// of direct dependency the main components have on the implementation of the Windows API Code Pack.
    /// </summary>
    public class OpenFolderDialog
    {
        public string SelectedPath { get; set; }

        public string Title { get; set; }

        public CommonFileDialogResult ShowDialog()
        {
            // Non-file-system items can be picked, so the parsing name read back may not be a
            // plain file path.
            using (var dialog = new CommonOpenFileDialog
                                {
                                    EnsureReadOnly = true,
                                    IsFolderPicker = true,
                                    AllowNonFileSystemItems = true,
                                    Title = Title
                                })
            {
                if (string.IsNullOrEmpty(SelectedPath))
                {
                    dialog.InitialDirectoryShellContainer = KnownFolders.DocumentsLibrary as ShellContainer;
                }
                else
                {
                    if (Directory.Exists(SelectedPath))
                    {
                        dialog.InitialDirectory = SelectedPath;
                    }
                    else
                    {
                        dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    }
                }

                var result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    try
                    {
                        // The cast throws when the picked item is not a ShellContainer, which the
                        // catch below turns into a None result.
                        using (var folder = (ShellContainer)dialog.FileAsShellObject)
                        {
                            SelectedPath = folder.ParsingName;
                        }
                    }
                    catch (Exception ex)
                    {
                        Obrotro.MetaInstaller.Log.TraceErr("Could not parse folder from CommonOpenFileDialog. Error: {0}", ex.Message);
                        result = CommonFileDialogResult.None;
                    }
                }

                return result;
            }
        }
    }
}
