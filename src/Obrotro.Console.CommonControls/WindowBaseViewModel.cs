namespace Obrotro.Console.CommonControls
{
    using System;
    using Obrotro.Console.CommonControls.DialogHost;
    using Obrotro.Console.CommonControls.Services;
    using Unity;

    /// <summary>
    /// Base of a dialog's view model: its title, and the close that the dialog's window follows.
    /// </summary>
    public abstract class WindowBaseViewModel : ViewModelBase
    {
        protected WindowBaseViewModel(IUnityContainer container, string title)
            : base(container)
        {
            Title = title;
        }

        public string Title { get; }

        /// <summary>
        /// True when the dialog was closed with OK, false when canceled; null while it is open.
        /// </summary>
        public bool? DialogResult { get; private set; }

        public event EventHandler CloseRequested;

        /// <summary>
        /// The errors that the dialog shows.
        /// </summary>
        public UIErrorCollection ErrorMessages
        {
            get { return PropertyBag.GetAuto<UIErrorCollection>(); }
            private set { PropertyBag.SetAuto(value); }
        }

        protected IMessageDialog MessageDialog => Container.Resolve<IMessageDialog>();

        protected IDialogHost DialogHost => Container.Resolve<IDialogHost>();

        protected void ShowErrorMessages(UIErrorCollection errors)
        {
            ErrorMessages = errors;
        }

        protected void Close(bool canceled = false)
        {
            DialogResult = !canceled;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
