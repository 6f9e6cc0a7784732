namespace Obrotro.MetaInstaller.WizardFramework
{
    using System.Threading;
    using Obrotro.MetaInstaller.UI.Common.ViewModels;

    /// <summary>
    /// A page of the wizard: its titles, the state of the navigation buttons, and the page's part in a move.
    /// </summary>
    public abstract class WizardPage : BaseViewModel
    {
        private string pageTitle;
        private string navigationTitle;
        private string nextText;
        private bool enabled = true;
        private bool nextVisible = true;
        private bool backVisible = true;
        private bool cancelVisible = true;
        private bool nextButtonEnabled = true;
        private bool backButtonEnabled = true;
        private bool cancelButtonEnabled = true;
        private bool closeButtonEnabled;

        protected WizardPage(MainWindowViewModel mainWindowViewModel, object dataModel)
        {
            MainWindowViewModel = mainWindowViewModel;
            DataModel = dataModel;
        }

        public MainWindowViewModel MainWindowViewModel { get; }

        /// <summary>
        /// Raised when the wizard's window loses the keyboard focus; the page's view puts the focus back on its first
        /// control. The handlers are kept as a plain delegate, so that the page's type loads where WPF is absent (Mono).
        /// </summary>
        public event System.EventHandler<System.Windows.Input.KeyboardFocusChangedEventArgs> OnMainWindowsLostKeyboardFocus
        {
            add { mainWindowsLostKeyboardFocus = System.Delegate.Combine(mainWindowsLostKeyboardFocus, value); }
            remove { mainWindowsLostKeyboardFocus = System.Delegate.Remove(mainWindowsLostKeyboardFocus, value); }
        }

        private System.Delegate mainWindowsLostKeyboardFocus;

        public object DataModel { get; }

        public string PageTitle { get { return pageTitle; } set { OnPropertyChanged(ref pageTitle, value, () => PageTitle); } }

        public string NavigationTitle { get { return navigationTitle; } set { OnPropertyChanged(ref navigationTitle, value, () => NavigationTitle); } }

        public string NextText { get { return nextText; } set { OnPropertyChanged(ref nextText, value, () => NextText); } }

        /// <summary>
        /// Whether the page is part of this run's sequence.
        /// </summary>
        public bool Enabled { get { return enabled; } set { OnPropertyChanged(ref enabled, value, () => Enabled); } }

        public bool NextVisible { get { return nextVisible; } set { OnPropertyChanged(ref nextVisible, value, () => NextVisible); } }

        public bool BackVisible { get { return backVisible; } set { OnPropertyChanged(ref backVisible, value, () => BackVisible); } }

        public bool CancelVisible { get { return cancelVisible; } set { OnPropertyChanged(ref cancelVisible, value, () => CancelVisible); } }

        public bool NextButtonEnabled { get { return nextButtonEnabled; } set { OnPropertyChanged(ref nextButtonEnabled, value, () => NextButtonEnabled); } }

        public bool BackButtonEnabled { get { return backButtonEnabled; } set { OnPropertyChanged(ref backButtonEnabled, value, () => BackButtonEnabled); } }

        public bool CancelButtonEnabled { get { return cancelButtonEnabled; } set { OnPropertyChanged(ref cancelButtonEnabled, value, () => CancelButtonEnabled); } }

        /// <summary>
        /// Whether the page shows as done in the wizard's list of pages.
        /// </summary>
        public bool IsCompletedPage { get; set; }

        public bool CloseButtonEnabled { get { return closeButtonEnabled; } set { OnPropertyChanged(ref closeButtonEnabled, value, () => CloseButtonEnabled); } }

        /// <summary>
        /// Whether the page is shown in this run.
        /// </summary>
        public virtual bool GetPageState()
        {
            return true;
        }

        /// <summary>
        /// The page becomes the current page; its background work starts.
        /// </summary>
        public virtual Result PageActivate(WizardOperation action)
        {
            new Thread(BackgroundThread) { IsBackground = true }.Start();
            return Result.Success;
        }

        /// <summary>
        /// The page is left by the move.
        /// </summary>
        public virtual Result PageValidate(WizardOperation action)
        {
            return Result.Success;
        }

        public virtual bool WizardCanceled()
        {
            return true;
        }

        /// <summary>
        /// The page's work off the UI thread, started when it is activated.
        /// </summary>
        public virtual void BackgroundThread()
        {
        }

        /// <summary>
        /// Moves the wizard on from this page.
        /// </summary>
        protected void JumpToNextPage()
        {
            JumpingToNextPage = true;
            try
            {
                MainWindowViewModel.Move(WizardOperation.Next);
            }
            finally
            {
                JumpingToNextPage = false;
            }
        }

        /// <summary>
        /// Whether the page itself is moving the wizard on (JumpToNextPage), not the user.
        /// </summary>
        protected bool JumpingToNextPage { get; private set; }

        protected void JumpToPage(string pageTitle)
        {
            MainWindowViewModel.JumpToPage(pageTitle);
        }
    }
}
