using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Management.Automation;

namespace Obrotro.MetaInstaller.UI
{
    /// <summary>
    /// Encapsulates the saved state of the meta-installer wizard. Allows
    /// for resuming installation after a re-boot.
    /// </summary>
    public class WizardState
    {
        #region fields and properties

        private readonly Collection<string> _pages;
        private readonly Collection<string> _prereqs;

        /// <summary>
        /// The collections are created here because their properties have no setter. XmlSerializer
        /// adds items to these existing instances when restoring a saved state.
        /// </summary>
        public WizardState()
        {
            this._pages = new Collection<string>();
            this._prereqs = new Collection<string>();
        }

        /// <summary>
        /// Pages.
        /// </summary>
        public Collection<string> Pages { get { return this._pages; } }

        public Collection<string> Prerequisites { get { return this._prereqs; } }

        #endregion
    }
}
