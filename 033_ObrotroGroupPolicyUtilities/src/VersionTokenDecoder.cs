using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Obrotro.GroupPolicy.Utilities
{
    /// <summary>The version token decoder.</summary>
    sealed public class VersionTokenDecoder : INotifyPropertyChanged
    {
        #region Supported

        /// <summary>
        /// The token behind SupportedVersions. Every product version and scope reads and writes its
        /// selection bit in whatever token this field holds at the time.
        /// </summary>
        private VersionToken _supportedVersions;

        /// <summary>Initializes a new instance of the <see cref="VersionTokenDecoder"/> class.</summary>
        public VersionTokenDecoder()
        {
            _supportedVersions = new VersionToken();
            Initialize();
            // Initialize assigns a fresh VisibleVersions, so EnableAll has to run after it or its
            // effect would be discarded.
            VisibleVersions.EnableAll();
        }

        /// <summary>Initializes a new instance of the <see cref="VersionTokenDecoder"/> class from a version token</summary>
        /// <param name="supportedVersions">an existing version token which defines the supported versions</param>
        /// <remarks>All known versions will be shown as visible. This constructor could be used to restore a prior <see cref="SupportedVersions"/> setting.</remarks>
        public VersionTokenDecoder(VersionToken supportedVersions)
        {
            Initialize();
            _supportedVersions = supportedVersions;
            VisibleVersions.EnableAll();
        }

        /// <summary>Initializes a new instance of the <see cref="VersionTokenDecoder"/> class from a version token.</summary>
        /// <param name="supportedVersions">an existing version token which defines the supported versions</param>
        /// <param name="visibleVersions">an existing version token which defines the visible versions</param>
        /// <remarks>Any versions or scopes which are not visible will be hidden from users of the UI classes and may not be selected. This constructor can be used to show or hide unsupported versions and scopes.</remarks>
        public VersionTokenDecoder(VersionToken supportedVersions, VersionToken visibleVersions )
        {
            Initialize();
            _supportedVersions = supportedVersions;
            // This replaces the token Initialize created. Versions not set here are hidden, are
            // skipped by CountOfVisibleVersions and are ignored by the product's tri-state
            // IsSelected.
            VisibleVersions = visibleVersions;
        }

        /// <summary>Gets the products which are offered for selection as part of a version token.</summary>
        public Collection<VersionTokenProduct> Products { get; private set; }

        /// <summary>Gets the scopes which are offered for selection as part of a version token.</summary>
        public Collection<VersionTokenScope> Scopes { get; private set; }
        public Collection<VersionTokenWindowsEdition> WindowsEditions { get; private set; }

        /// <summary>Creates a version token from a metadata string.</summary>
        /// <param name="metadata">The metadata string which describes the versions and scopes supported under a policy..</param>
        /// <returns>returns an object of VersionToken class</returns>
        public static VersionToken CreateFromString(string metadata)
        {
            var decoder = new VersionTokenDecoder();
            // A null string parses nothing. An empty string is parsed and has no entries, so only
            // the default of selecting all scopes applies.
            if (metadata != null)
            {
                decoder.InitializeFromString( metadata );
            }
            else
            {
                decoder.Initialize();
            }
            return decoder.SupportedVersions;
        }

        /// <summary>
        /// A version from 7.0 on counts once per Windows edition. With everything visible this is
        /// 47: XA 2, XD 3 below 7.0, and 21 from 7.0 on times 2.
        /// </summary>
        public int CountOfVisibleVersions()
        {
            return Products
                .SelectMany(product => product.ProductVersions)
                .Count(version => version.IsVisible);
        }

        /// <summary>Gets or sets the versions which are used to filter the available policy settings.</summary>
        /// <remarks>The version token is the basis for determining what versions should be included in the SupportedOn attribute of a .PolicyDefinitions.</remarks>
        public VersionToken SupportedVersions
        {
            get
            {
                return _supportedVersions;
            }

            set
            {
                // Assigning the same token again raises no notification.
                if ( _supportedVersions == value ) return;
                _supportedVersions = value;
                OnPropertyChanged("SupportedVersions");
            }
        }

        /// <summary>
        /// Output looks like "Product&lt;header&gt;v1&lt;item&gt;v2&lt;product&gt;Product2...". The
        /// decoder shows every version as visible, so only the token's selection decides what is
        /// listed. Products with nothing selected are skipped, and a token with nothing selected
        /// gives an empty string.
        /// </summary>
        public static string AppliesToStringFromToken(VersionToken token)
        {
            var message = new StringBuilder();
            var decoder = new VersionTokenDecoder(token);

            var itemSeparator = Properties.Resources.ResourceManager.GetString("ListItemSeparator", Properties.Resources.Culture);
            var headerSeparator = Properties.Resources.ResourceManager.GetString("ListHeaderSeparator", Properties.Resources.Culture);
            var productSeparator = Properties.Resources.ResourceManager.GetString("ProductSeparator", Properties.Resources.Culture);
            bool first = true;
            foreach (VersionTokenProduct product in decoder.Products) {
                var version = product.ProductVersions.Where(x => x.IsSelected).Select(x => x.DisplayVersion).ToArray();
                if (version.Any()) {
                    if ( first ) {
                        first = false;
                    } else {
                        message.Append( productSeparator );
                    }
                    message.Append( product.DisplayName + headerSeparator + string.Join( itemSeparator, version ) );
                }
            }
            var trace = message.ToString();
            Log.Tracer.TraceExit("VersionTokenDecoder.cs-138 " + trace);
            return trace;
        }

        public static string AppliesToStringFromTokens(VersionToken token1, VersionToken token2)
        {
            return AppliesToStringFromToken(token1 & token2); // Common versions between the version support token and the supported version token.
        }

        /// <summary>Creates a canonical string from a metadata string.</summary>
        /// <param name="metadata">The metadata string which describes the versions and scopes supported under a policy..</param>
        /// <returns>returns the canonical string</returns>
        /// <remarks>The supported versions of the metadata are extracted from the VersionToken object and returned as a string showing in a human readable format.</remarks>
        public static string CreateCanonicalString(string metadata)
        {
            // The source metadata is appended on its own line. A null metadata string concatenates
            // as empty and gives "(from '')".
            return CreateCanonicalString(CreateFromString(metadata)) + Environment.NewLine + "(from '" + metadata + "')";
        }

        /// <summary>Creates a canonical string from a version token object.</summary>
        /// <param name="token">version token object which defines the versions and scopes supported under a policy..</param>
        /// <returns>returns the canonical string</returns>
        /// <remarks>The supported versions of the metadata are extracted from the VersionToken object and returned as a string showing in a human readable format.</remarks>
        public static string CreateCanonicalString(VersionToken token)
        {
            var message = new StringBuilder();
            var decoder = new VersionTokenDecoder(token);

            foreach (VersionTokenProduct product in decoder.Products)
            {
                // True means every visible version is selected, and all are visible here. The
                // per-version list is then collapsed to a single line.
                if ( true == product.IsSelected )
                {
                    message.AppendLine(product.DisplayName + ", all versions");
                }
                else
                {
                    bool header = false;

                    foreach (VersionTokenProductVersion version in product.ProductVersions.Where(x => x.IsSelected))
                    {
                        // The product name is written once, before its first selected version.
                        // Products with no selected version add no lines.
                        if (!header) 
                            message.AppendLine(product.DisplayName);
                        header = true;
                        // Gives lines like "  V:7.15 , W:MS". Versions below 7.0 have no edition
                        // and show "BS".
                        message.AppendLine("  V:" + version.Version + " , W:" + version.WindowsEdition.ShortName);
                    }
                }
            }

            message.AppendLine();

            // Scopes always holds the four AvailableScopes here, so the empty case of All never
            // applies.
            if (decoder.Scopes.All(x => x.IsSelected))
            {
                message.AppendLine("All scopes");
            }
            else if (decoder.Scopes.Any(x => x.IsSelected))
            {
                message.AppendLine("Supported Scopes:");

                foreach (var scope in decoder.Scopes.Where(x => x.IsSelected))
                {
                    message.AppendLine("  " + scope.DisplayName);
                }
            }
            else
            {
                message.AppendLine("No scopes defined!");
            }

            var trace = message.ToString();
            Log.Tracer.TraceExit("VersionTokenDecoder.cs-212 " + trace);

            return trace;
        }

        /// <summary>
        /// Masks are handed out in this order, products first and then versions, and each version
        /// from 7.0 on takes two. Reordering or inserting entries shifts the bit each version maps
        /// to, so earlier tokens would decode to other versions. Version comparison is numeric, so
        /// 7.11 sorts above 7.9.
        /// </summary>
        private static readonly Dictionary<string, List<Version>> AvailableVersions =
            new Dictionary<string, List<Version>>
                {
                    {"XA", new List<Version> {new Version("6.0"), new Version("6.5")}},
                    {
                        "XD", new List<Version>
                                     {
                                         new Version("5.0"),
                                         new Version("5.2"),
                                         new Version("5.6"),
                                         new Version("7.0"),
                                         new Version("7.1"),
                                         new Version("7.5"),
                                         new Version("7.6"),
                                         new Version("7.7"),
                                         new Version("7.8"),
                                         new Version("7.9"),
                                         new Version("7.11"),
                                         new Version("7.12"),
                                         new Version("7.13"),
                                         new Version("7.14"),
                                         new Version("7.15"),
                                         new Version("7.16"),
                                         new Version("7.17"),
                                         new Version("7.18"),
                                         new Version("7.19"),
                                         new Version("7.20"),
                                         new Version("7.21"),
                                         new Version("7.22"),
                                         new Version("7.23"),
                                         new Version("7.24")
                                     }
                    },
                };

        /// <summary>
        /// Scope masks follow this order starting at 1. "S=" values must match these names exactly,
        /// including case.
        /// </summary>
        private static readonly IEnumerable<string> AvailableScopes = new List<string> { "XA", "XD", "AD", "ConfigSlot" };



        /// <summary>
        /// The order here decides which edition takes the lower of the two masks for each version
        /// from 7.0 on.
        /// </summary>
        private static readonly IEnumerable<VersionTokenWindowsEdition> AvailableWindowsEditions =
            new List<VersionTokenWindowsEdition>
                {
                    new VersionTokenWindowsEdition(WindowsEditionType.MultiSession),
                    new VersionTokenWindowsEdition(WindowsEditionType.SingleSession)
                };

        #endregion

        #region Visible

        /// <summary>Gets the versions which are visible. No UI will allow you to select a version which is not visiable even if that version is a supported version.</summary>
        /// <remarks>Set this property to control the UI propagation and thus restrict the versions which are selectable in the UI.</remarks>
        public VersionToken VisibleVersions { get; private set; }
        #endregion

        /// <summary>
        /// Incremented before use, so the first version mask is 1 and index 0 is never assigned by
        /// a product version.
        /// </summary>
        internal int NextVersionMask { get; set; }

        internal int NextScopeMask { get; set; }

        #region bit layout

        /// <summary>
        /// Static and shared by all decoders for the life of the process. Each new "G=" name takes
        /// the next index starting at 0, and the same name, compared case-insensitively, always
        /// gets the same index.
        /// </summary>
        internal static int NextAccessMask;

        internal static Dictionary<string, int> AccessMasks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        #endregion

        /// <summary>
        /// Editions must be filled before products, because each product expands its versions from
        /// 7.0 on across this list.
        /// </summary>
        private void Initialize()
        {
            VisibleVersions = new VersionToken();
            Products = new Collection<VersionTokenProduct>();
            Scopes = new Collection<VersionTokenScope>();
            WindowsEditions = new Collection<VersionTokenWindowsEdition>();

            foreach( VersionTokenWindowsEdition item in AvailableWindowsEditions )
            {
                WindowsEditions.Add( item );
            }

            foreach (var product in AvailableVersions)
            {
                Products.Add(new VersionTokenProduct( this, product.Key, product.Value, WindowsEditions ));
            }

            foreach (var scope in AvailableScopes)
            {
                Scopes.Add(new VersionTokenScope(this, scope));
            }

        }

        /// <summary>
        /// Metadata is a list of entries separated by semicolons, each starting with a
        /// two-character tag. Entries with a tag other than P=, S= or G= are ignored. An entry
        /// shorter than two characters makes Substring throw.
        /// </summary>
        private void InitializeFromString(string metadata)
        {
            Log.Tracer.TraceEntry("VersionTokenDecoder.cs-249 " + metadata);
            // Set only by an S= entry. It records that scopes were listed, which turns off the
            // all-scopes default.
            var scopeListed = false;
            foreach (string semicolonSeperatedMetadataValue in metadata.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Label entry;
                entry.values = semicolonSeperatedMetadataValue.Substring(2).Split(',');
                switch (semicolonSeperatedMetadataValue.Substring(0, 2))
                {
                    // Fields are product, minimum, maximum and edition. "P=XD,7.6,7.12,M" selects
                    // multi-session 7.6, 7.7, 7.8, 7.9, 7.11 and 7.12.
                    case "P=": // Product. P=XA,6.5
                        if (entry.values.Length < 1 || entry.values.Length > 4)
                        {
                            Log.Tracer.TraceError($"VersionTokenDecoder.cs-264 {entry.values.Length}");
                            throw new ArgumentException("unable to parse '" + semicolonSeperatedMetadataValue + "'", "metadata");
                        }
                        WildcardState wildcard;
                        // Only a lone "*" is a wildcard and selects every version. "P=*,7.0"
                        // compares "*" as a product name and matches nothing.
                        wildcard.isWildcard = entry.values.Length == 1 && entry.values[0] == "*";
                        foreach (var product in Products)
                        {
                            foreach (var productVersion in product.ProductVersions)
                            {
                                // With |= entries only add selections and never clear them. The &&
                                // chain short-circuits, so the bounds are parsed only for the
                                // named product. A bound that Version cannot parse throws.
                                productVersion.IsSelected |=
                                    WildcardTestV1(product, ref entry, ref wildcard) &&
                                    CompareVersionAboveMinimum(productVersion, ref entry, ref wildcard) &&
                                    CompareVersionBelowMaximum(productVersion, ref entry, ref wildcard) &&
                                    TestWindowsEdition(productVersion.WindowsEdition, ref entry, ref wildcard);
                            }
                        }

                        break;

                    case "S=": // Scope.  S=ConfigSlot
                        // Exactly one name is allowed. An unknown name selects nothing but still
                        // suppresses the all-scopes default.
                        if( entry.values.Length != 1 )
                        {
                            Log.Tracer.TraceError($"VersionTokenDecoder.cs-287 {entry.values.Length}");
                            throw new ArgumentException("unable to parse '" + semicolonSeperatedMetadataValue + "'", "metadata");
                        }
                        scopeListed = true;

                        foreach (var scope in Scopes)
                        {
                            scope.IsSelected |= TestScope(scope, ref entry);
                        }

                        break;

                    case "G=": // general: G=name,r
                        // Takes a name and an optional second field. An empty name is accepted and
                        // gets an index of its own.
                        if (entry.values.Length > 2)
                        {
                            Log.Tracer.TraceError($"VersionTokenDecoder.cs-303 {entry.values.Length}");
                            throw new ArgumentException("unable to parse '" + semicolonSeperatedMetadataValue + "'", "metadata");
                        }
                        int index;
                        if ( !AccessMasks.TryGetValue( entry.values[0], out index ) )
                        {
                            index = NextAccessMask++;
                            AccessMasks[entry.values[0]] = index;
                        }
                        // Read access is always granted. Write access is granted unless the second
                        // field is "r" in any case, so "G=name,r" is read-only while "G=name" and
                        // "G=name,rw" are read and write.
                        SupportedVersions.ReadAccessStorage[index] = true;

                        SupportedVersions.WriteAccessStorage[index] = 
                            ( entry.values.Length != 2 ) || ( StringComparer.OrdinalIgnoreCase.Compare(entry.values[1], "r") != 0 );
                        break;
                }
            }

            if (scopeListed)
            {
                Log.Tracer.TraceExit("VersionTokenDecoder.cs-321");
                return;
            }

            // No explicit scopes indicated, use all.
            foreach (var scope in Scopes)
            {
                scope.IsSelected = true;
            }
            Log.Tracer.TraceExit("VersionTokenDecoder.cs-330");
        }

        private struct Label { public string[] values; }

        private struct WildcardState { public bool isWildcard; }

        /// <summary>Occurs when a property value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        internal void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private static bool TestScope(VersionTokenScope s, ref Label b)
        {
            return s.ShortName == b.values[0];
        }

        private static bool WildcardTestV1(VersionTokenProduct p, ref Label b, ref WildcardState c)
        {
            return c.isWildcard || p.ShortName == b.values[0];
        }

        private static bool CompareVersionAboveMinimum(VersionTokenProductVersion v, ref Label b, ref WildcardState c)
        {
            // A missing, empty or "*" minimum means there is no lower bound.
            return c.isWildcard || ( b.values.Length < 2 ) || string.IsNullOrEmpty(b.values[1]) || b.values[1] == "*" || v.Version >= new Version(b.values[1]);
        }

        private static bool CompareVersionBelowMaximum(VersionTokenProductVersion v, ref Label b, ref WildcardState c)
        {
            return c.isWildcard || (b.values.Length < 3) || string.IsNullOrEmpty(b.values[2]) || b.values[2] == "*" || v.Version <= new Version(b.values[2]);
        }

        private static bool TestWindowsEdition(VersionTokenWindowsEdition s, ref Label b, ref WildcardState c)
        {
            // A missing or "*" edition matches all editions. Otherwise Equals treats Both as
            // matching anything, so versions below 7.0 match any edition filter. "P=XD,5.0,7.0,S"
            // selects 5.0, 5.2, 5.6 and single-session 7.0.
            return c.isWildcard || ( b.values.Length < 4 ) || b.values[3] == "*" || s.Equals(new VersionTokenWindowsEdition(b.values[3]));
        }
    }
}
