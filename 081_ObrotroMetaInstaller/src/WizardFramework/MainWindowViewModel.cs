namespace Obrotro.MetaInstaller.WizardFramework
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using Obrotro.MetaInstaller.UI.Common.Commands;
    using Obrotro.MetaInstaller.UI.Common.ViewModels;
    using Unity;

    /// <summary>
    /// The wizard's shell: the pages a product's setup shows, in order, and the move between them. Each product's
    /// wizard (the UI pages) derives from it.
    /// </summary>
    public abstract class MainWindowViewModel : BaseViewModel, IDisposable
    {
        private readonly List<WizardPage> pages = new List<WizardPage>();
        private WizardPage currentPage;
        private int visible;
        private ICommand cancelCommand;

        protected MainWindowViewModel(IUnityContainer container, string title)
        {
            Container = container;
            Title = title;
            Pages = new ReadOnlyCollection<WizardPage>(pages);
            CancelCommand = new SimpleParameterCommand(parameter => Cancel());
            NextCommand = new SimpleParameterCommand(parameter => Move(WizardOperation.Next), parameter => CurrentPage?.NextButtonEnabled == true);
            BackCommand = new SimpleParameterCommand(parameter => Move(WizardOperation.Back), parameter => CurrentPage?.BackButtonEnabled == true);
        }

        /// <summary>
        /// The window's Next and Back buttons.
        /// </summary>
        public ICommand NextCommand { get; }

        public ICommand BackCommand { get; }

        /// <summary>
        /// The window's Cancel button; a product's wizard may put another command in its place.
        /// </summary>
        public ICommand CancelCommand
        {
            get { return cancelCommand; }
            set { OnPropertyChanged(ref cancelCommand, value, () => CancelCommand); }
        }

        public IUnityContainer Container { get; }

        public string Title { get; }

        /// <summary>
        /// The product's pages, filled by Initialize.
        /// </summary>
        public ReadOnlyCollection<WizardPage> Pages { get; }

        public WizardPage CurrentPage
        {
            get { return currentPage; }
            set { OnPropertyChanged(ref currentPage, value, () => CurrentPage); }
        }

        /// <summary>
        /// Whether the wizard's window shows (kept as its number, so that the shell's type loads where WPF is absent).
        /// </summary>
        public Visibility Visible
        {
            get { return (Visibility)visible; }
            set
            {
                visible = (int)value;
                OnPropertyChanged(nameof(Visible));
            }
        }

        /// <summary>
        /// Run when the wizard closes.
        /// </summary>
        public Action ExitAction { get; set; }

        /// <summary>
        /// Fills Pages with the product's pages.
        /// </summary>
        public virtual void Initialize()
        {
            pages.Clear();
            currentPage = null;
            pages.AddRange(CreatePages());
        }

        protected abstract IEnumerable<WizardPage> CreatePages();

        /// <summary>
        /// Back from the first page: the product's screen before the wizard (the autorun chooser).
        /// </summary>
        protected virtual void GoToPreWizardState()
        {
        }

        /// <summary>
        /// Shows the current page (at the start, the first page that is part of the run and shown) and activates it.
        /// </summary>
        public void RefreshPage()
        {
            if (CurrentPage == null)
            {
                CurrentPage = pages.FirstOrDefault(page => page.Enabled && page.GetPageState());
            }

            CurrentPage?.PageActivate(WizardOperation.Next);
        }

        /// <summary>
        /// Validates the current page for the operation and moves to the next (or previous) shown page, which is activated.
        /// </summary>
        public Result Move(WizardOperation operation)
        {
            var result = CurrentPage.PageValidate(operation);
            if (result != Result.Success && result != Result.OK && result != Result.Next)
            {
                return result;
            }

            int index = pages.IndexOf(CurrentPage);
            int step = operation == WizardOperation.Back ? -1 : 1;
            for (index += step; index >= 0 && index < pages.Count; index += step)
            {
                if (pages[index].Enabled && pages[index].GetPageState())
                {
                    CurrentPage = pages[index];
                    return CurrentPage.PageActivate(operation);
                }
            }

            if (operation == WizardOperation.Back)
            {
                GoToPreWizardState();
            }
            else
            {
                ExitAction?.Invoke();
            }

            return Result.Success;
        }

        /// <summary>
        /// Moves to the page of the given title and activates it.
        /// </summary>
        public void JumpToPage(string pageTitle)
        {
            CurrentPage = pages.First(page => page.PageTitle == pageTitle);
            CurrentPage.PageActivate(WizardOperation.GoToNamedPage);
        }

        /// <summary>
        /// Cancels the wizard: each page is told, then the wizard closes.
        /// </summary>
        public void Cancel()
        {
            foreach (var page in pages)
            {
                page.WizardCanceled();
            }

            ExitAction?.Invoke();
        }

        public virtual void Dispose()
        {
        }
    }
}
