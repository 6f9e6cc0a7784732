using System.ComponentModel;

namespace Obrotro.GroupPolicy.Utilities
{
    /// <summary>The version token scope.</summary>
    public class VersionTokenScope
    {
        /// <summary>Initializes a new instance of the <see cref="VersionTokenScope"/> class.</summary>
        /// <param name="decoder">The decoder.</param>
        /// <param name="shortName">The short name.</param>
        internal VersionTokenScope(VersionTokenDecoder decoder, string shortName)
        {
            _decoder = decoder;
            ShortName = shortName;
            // Masks start at 1 in AvailableScopes order and index ScopeStorage of the decoder's
            // current token.
            Mask = ++_decoder.NextScopeMask;
        }

        /// <summary>Gets or sets the value that indicates if a scope is selected.</summary>
        public bool IsSelected
        {
            get
            {
                return _decoder.SupportedVersions.ScopeStorage[Mask];
            }

            set
            {
                // Unlike product versions, this raises no change notification.
                _decoder.SupportedVersions.ScopeStorage[Mask] = value;
            }
        }

        /// <summary>Gets the display name.</summary>
        public string DisplayName 
        {
            get
            {
                // No resource lookup is done, so the short name is shown as is.
                return ShortName;
            }
        }

        /// <summary>Gets the short name.</summary>
        public string ShortName { get; }

        /// <summary>Gets the mask.</summary>
        internal readonly int Mask;

        private readonly VersionTokenDecoder _decoder;
   }
}
