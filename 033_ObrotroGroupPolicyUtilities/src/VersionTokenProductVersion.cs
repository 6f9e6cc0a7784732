using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Obrotro.GroupPolicy.Utilities
{
    /// <summary>The version token product version.</summary>
    public sealed class VersionTokenProductVersion : INotifyPropertyChanged
    {
        readonly VersionTokenDecoder _decoder;
        readonly VersionTokenWindowsEdition _windowEdition;
        /// <summary>
        /// Index of this entry in both SupportedVersions and VisibleVersions, so selection and
        /// visibility share one position.
        /// </summary>
        readonly int _mask;

        /// <summary>Initializes a new instance of the <see cref="VersionTokenProductVersion"/> class.</summary>
        /// <param name="decoder">The version token decoder instance.</param>
        /// <param name="product">The version token product.</param>
        /// <param name="version">The version number.</param>
        /// <param name="windowsEdition">The Windows edition, or null if the version does not distinguish editions.</param>
        internal VersionTokenProductVersion(VersionTokenDecoder decoder, VersionTokenProduct product, Version version, VersionTokenWindowsEdition windowsEdition )
        {
            _decoder = decoder;
            Product = product;
            _windowEdition = windowsEdition;
            Version = version;
            // Pre-incremented, so masks start at 1.
            _mask = ++_decoder.NextVersionMask;
        }

        /// <summary>Gets the product to which this version belongs.</summary>
        public VersionTokenProduct Product { get; }

        /// <summary>Gets the Windows edition of this version.</summary>
        public VersionTokenWindowsEdition WindowsEdition {
            get {
                // A version without an edition is reported as Both, which Equals matches against
                // any edition.
                return _windowEdition ?? new VersionTokenWindowsEdition( WindowsEditionType.Both );
            }
        }

        /// <summary>Gets the display version.</summary>
        public string DisplayVersion
        {
            get
            {
                // XD 7.6 multi-session looks up "VersionDisplayName_XD7_06_MS". The minor part is
                // padded to two digits, and the edition suffix is added only when an edition is
                // set. Without a resource, the display falls back to "7.6".
                var name = String.Format( 
                    String.Format("VersionDisplayName_{0}{1}_{2:D2}", Product.ShortName, Version.Major, Version.Minor));

                if (_windowEdition != null)
                    name += "_" + _windowEdition.ShortName;

                string localizedDisplayName =
                    Properties.Resources.ResourceManager.GetString( name, Properties.Resources.Culture);

                if (! String.IsNullOrEmpty( localizedDisplayName ))
                    return localizedDisplayName;

                return Version.ToString();
            }
        }

        /// <summary>Gets or sets a value indicating whether is it selected.</summary>
        public bool IsSelected
        {
            get
            {
                // Reads the decoder's current token, so replacing SupportedVersions changes this
                // value without any notification from this object.
                return _decoder.SupportedVersions.VersionStorage[_mask];
            }

            set
            {
                // An unchanged value returns early, so no notifications are raised.
                if (_decoder.SupportedVersions.VersionStorage[_mask] == value)
                    return;

                _decoder.SupportedVersions.VersionStorage[_mask] = value;
                OnPropertyChanged("IsSelected");
                // The product is notified too, since its tri-state value may change with any one
                // version.
                Product.OnPropertyChanged("IsSelected");
                _decoder.OnPropertyChanged("SupportedVersions");
            }
        }

        /// <summary>Gets a value indicating whether is it visible.</summary>
        /// <value>
        /// true:  Version can be displayed and selected.
        /// false: Version is used for decoder, internally but not will not be visible.
        /// </value>
        public bool IsVisible 
        {
            get
            {
                return _decoder.VisibleVersions.VersionStorage[_mask];
            }
        }

        /// <summary>Occurs when a property value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>Gets the product version.</summary>
        internal Version Version { get; set; }
    }
}
