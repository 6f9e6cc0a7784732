/*
 * Holds a GUID and a display name for a selectable site entry and raises change notifications when
 * either is set. ToString returns the name, so list controls that show the object's text display
 * the name.
 */
using System;
using System.Linq.Expressions;
using Obrotro.MetaInstaller.UI.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class ActiveDirectoryXdSiteViewModel : BaseViewModel
    {
        #region Fields

        private Guid _guid;
        private String _name;

        #endregion

        #region Constructors

        public ActiveDirectoryXdSiteViewModel(Guid guid, String name)
        {
            Guid = guid;
            // A null name falls back to the GUID's string form, so Name and ToString never return
            // null right after construction.
            Name = name ?? guid.ToString();
        }

        #endregion

        #region Public Properties

        public Guid Guid
        {
            get { return _guid; }
            set { OnPropertyChanged(ref _guid, value, () => this.Guid); }
        }

        public String Name
        {
            get { return _name; }
            set { OnPropertyChanged(ref _name, value, () => this.Name); }
        }

        #endregion

        #region Overrides

        public override String ToString()
        {
            return Name;
        }

        #endregion
    }
}
