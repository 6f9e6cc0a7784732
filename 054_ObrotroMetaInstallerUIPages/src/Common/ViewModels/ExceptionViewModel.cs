/*
 * Backs an error dialog for a failed component install, filled from a ComponentInstallException.
 * The failure reason, log path and article target are copied into the property bag once, in the
 * constructor. The open-log command is enabled only if the log file existed at that moment, and it
 * opens the log in Notepad. The open-article command is enabled only when an article target was
 * given.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Obrotro.Console.Common;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.Exceptions;
using Unity;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    internal class ExceptionViewModel : WindowBaseViewModel
    {
        public ICommand OkCommand { get; private set; }
        public ICommand OpenLogCommand { get; private set; }
        public ICommand OpenArticleCommand { get; private set; }

        public string Message
        {
            get { return PropertyBag.GetAuto<string>("Message");}
            set { PropertyBag.SetAuto(value, "Message");}
        }

        public string LogPath
        {
            get { return PropertyBag.GetAuto<string>("LogPath");}
            set { PropertyBag.SetAuto(value, "LogPath");}
        }

        private bool _logExists;

        /// <summary>
        /// Holds the result of the File.Exists check made during construction. It raises no change
        /// notification and is not refreshed if the file appears or disappears later.
        /// </summary>
        public bool ShowLogFile
        {
            get { return _logExists; }
            set { _logExists = value; }
        }

        private bool _showArticleLink;

        public bool ShowArticleLink
        {
            get { return _showArticleLink; }
            set { _showArticleLink = value; }
        }

        public string ArticleLink
        {
            get { return PropertyBag.GetAuto<string>("ArticleLink");}
            set { PropertyBag.SetAuto(value, "ArticleLink"); }
        }

        public string ArticleTarget
        {
            get { return PropertyBag.GetAuto<string>("ArticleTarget"); }
            set { PropertyBag.SetAuto(value, "ArticleTarget"); }
        }

        public ExceptionViewModel(IUnityContainer container, string title, ComponentInstallException ex)
            : base(container, title)
        {
            // Parse the exception here, simply set the data
            ArticleTarget = ex.ComponentFailureArticleLink;
            // An empty or null article target hides the link and disables OpenArticleCommand.
            if (!string.IsNullOrEmpty(ArticleTarget))
            {
                ShowArticleLink = true;
            }
            else
            {
                ShowArticleLink = false;
            }
            Message = ex.ComponentFailureReason;
            LogPath = ex.ComponentLog;
            ShowLogFile = File.Exists(LogPath);

            OkCommand = new DelegateCommand((o) =>
                                                {
                                                    Close();
                                                }, o => true);

            OpenLogCommand = new DelegateCommand((o) =>
                                                     {
                                                         Process.Start("notepad.exe", LogPath);
                                                     }, o => _logExists);



            // The command reads the link from the captured exception rather than from
            // ArticleTarget, so later changes to ArticleTarget do not change the address that is
            // opened.
            OpenArticleCommand = new DelegateCommand((o) =>
            {
                Obrotro.MetaInstaller.CoreUtilities.OpenUrl(ex.ComponentFailureArticleLink);
            }, o => _showArticleLink);
        }
    }
}
