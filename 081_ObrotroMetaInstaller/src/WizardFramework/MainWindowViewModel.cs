namespace Obrotro.MetaInstaller.WizardFramework
{
    using System;
    using System.Collections.ObjectModel;

    /// <summary>
    /// The wizard's shell: the pages a product's setup shows, in order. Each product's wizard (the UI pages) derives from it.
    /// </summary>
    public abstract class MainWindowViewModel : IDisposable
    {
        public ObservableCollection<object> Pages { get; } = new ObservableCollection<object>();

        /// <summary>
        /// Fills Pages with the product's pages.
        /// </summary>
        public virtual void Initialize()
        {
            foreach (var page in CreatePages())
            {
                Pages.Add(page);
            }
        }

        protected abstract Collection<object> CreatePages();

        public virtual void Dispose()
        {
        }
    }
}
