using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obrotro.GroupPolicy.Utilities
{
    /// <summary>The version token product.</summary>
    public sealed class VersionTokenProduct : INotifyPropertyChanged
    {
        private readonly VersionTokenDecoder _decoder;

        /// <summary>Initializes a new instance of the <see cref="VersionTokenProduct"/> class.</summary>
        /// <param name="decoder">The decoder.</param>
        /// <param name="shortName">Name of the short.</param>
        /// <param name="versions">The versions.</param>
        internal VersionTokenProduct(VersionTokenDecoder decoder, string shortName, IEnumerable<Version> versions, Collection<VersionTokenWindowsEdition> windowsEditionList )
        {
            _decoder = decoder;
            // The display name is read from resource "ProductDisplayName_<shortName>", falling
            // back to the short name.
            DisplayName = LookupDisplayName(shortName) ?? shortName;
            ShortName = shortName;

            // Versions at or above 7.0 get one entry per Windows edition, and lower versions get a
            // single entry with no edition. XD 7.24 yields two entries, while 5.6 yields one.
            var windowsSelector = new Version(7, 0);
            ProductVersions = new Collection<VersionTokenProductVersion>();

            foreach (var version in versions)
            {
                if ( version >= windowsSelector ) {
                    foreach (VersionTokenWindowsEdition item in windowsEditionList ) {
                        // Each entry takes the decoder's next version mask, so creation order
                        // fixes the bit positions in the token.
                        var productVersion = new VersionTokenProductVersion( _decoder, this, version, item );
                        ProductVersions.Add( productVersion );
                    }
                } else {
                    var productVersion = new VersionTokenProductVersion(_decoder, this, version, null);
                    ProductVersions.Add(productVersion);
                }
            }
        }

        /// <summary>Initializes a new instance of the <see cref="VersionTokenProduct"/> class.</summary>
        public VersionTokenProduct()
        {
            // A product with no versions reads IsSelected as true and IsVisible as false.
            ProductVersions = new Collection<VersionTokenProductVersion>();
        }

        /// <summary>Gets the display name.</summary>
        public string DisplayName { get; private set; }

        /// <summary>Gets the short name.</summary>
        public string ShortName { get; private set; }

        /// <summary>Gets or sets a value which indicates if one or all versions are selected.</summary>
        /// <value>
        /// true:  all visible versions are selected;
        /// false: no visible version is selected;
        /// null:  One or more but not all visible versions are selected.
        ///</value>
        /// <remarks>
        /// The setter sets each individual visible version to the provided value; null deselects them.
        /// </remarks>
        public bool? IsSelected
        {
            get
            {
                // Hidden versions are ignored. A product with no visible versions therefore
                // reports true.
                return ProductVersions.All(pv => !pv.IsVisible || pv.IsSelected) ? true : 
                    ProductVersions.Any(pv => pv.IsVisible && pv.IsSelected) ? (bool?)null : false;
            }

            set
            {
                // Null and false both deselect.
                var newIsSelected = value.HasValue && value.Value;

                // This is captured before the loop, because the getter reflects the versions the
                // loop changes.
                bool isSameValue = (IsSelected == value);

                foreach (VersionTokenProductVersion productVersion in ProductVersions) {
                    // Hidden versions keep their current selection.
                    if( productVersion.IsVisible ) {
                        productVersion.IsSelected = newIsSelected;
                    }
                }

                if (isSameValue)
                {
                    OnPropertyChanged("IsSelected");
                    _decoder.OnPropertyChanged("SupportedVersions");
                }
            }
        }

        /// <summary>Gets a value indicating whether is a version visible.</summary>
        public bool IsVisible
        {
            get
            {
                return ProductVersions.Any(pv => pv.IsVisible);
            }
        }

        /// <summary>Gets the product versions that are known to GPUtilities and apply to this product.</summary>
        public Collection<VersionTokenProductVersion> ProductVersions { get; }

        private static string LookupDisplayName(string shortName)
        {
            return Properties.Resources.ResourceManager.GetString("ProductDisplayName_" + shortName, Properties.Resources.Culture);
        }

        /// <summary>Occurs when a property value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        internal void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


    }
}
