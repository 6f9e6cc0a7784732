namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System;
    using WizardFramework;

    /// <summary>
    /// Provides a base class that all wizard page view models
    /// should inherit from.
    /// </summary>
    public class BasePageViewModel : WizardPage
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BasePageViewModel"/> class.
        /// </summary>
        /// <param name="mainWindowViewModel"> Reference to MainWindowViewModel class</param>
        /// <param name="dataModel"> Reference to BaseDataModel class</param>
        public BasePageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the base data model.
        /// </summary>
        public BaseDataModel BaseDataModel
        {
            get
            {
                return DataModel as BaseDataModel;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we are upgrading.
        /// </summary>
        public bool Upgrading
        {
            // Reads the installation environment on every access; nothing is cached.
            get { return InstallationEnvironment.Upgrading; }
        }

        /// <summary>
        /// Gets the short name for the view model class.
        /// E.g. ObrotroMpsPageViewModel => ObrotroMpsPage.
        /// </summary>
        internal string ShortName
        {
            get
            {
                var longName = GetType().Name;
                const string suffix = "ViewModel";

                return longName.EndsWith(suffix, StringComparison.Ordinal)
                    ? longName.Substring(0, longName.Length - suffix.Length)
                    : longName;
            }
        }

        #endregion
    }
}
