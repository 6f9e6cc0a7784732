namespace Obrotro.MetaInstaller
{
    using System;

    /// <summary>
    /// MsiVersion is an immutable type used for comparing versions of MSI product codes
    /// </summary>
    public class MsiVersion
    {
        /// <summary>
        /// Version encapuslated by this object
        /// </summary>
        private uint version;

        /// <summary>
        /// Prevents a default instance of the MsiVersion class from being created.
        /// </summary>
        private MsiVersion()
        {
        }

        /// <summary>
        /// Gets the minimum version
        /// </summary>
        public static MsiVersion Min
        {
            get
            {
                // Min prints "0.0.0". Max prints "255.255.65535" and bounds the top of every range
                // check.
                return FromUInt32(0);
            }
        }

        /// <summary>
        /// Gets the maximum version
        /// </summary>
        public static MsiVersion Max
        {
            get
            {
                return FromUInt32(uint.MaxValue);
            }
        }

        /// <summary>
        /// Creates an MSI product code from its constituent components
        /// </summary>
        /// <param name="major">8-bit major version</param>
        /// <param name="minor">8-bit minor version</param>
        /// <param name="build">16-bit build version</param>
        /// <returns>MsiVersion object</returns>
        public static MsiVersion FromComponents(uint major, uint minor, uint build)
        {
            // Packing puts major in bits 24-31, minor in 16-23 and build in 0-15. Oversized parts
            // are masked, not rejected, so major 256 becomes 0. FromComponents(5, 2, 1000) gives
            // 0x050203E8. Comparing packed values orders by major, then minor, then build.
            return FromUInt32(((major & 0xFF) << 24) | ((minor & 0xFF) << 16) | (build & 0xffff));
        }

        /// <summary>
        /// Creates an MSI product code from a 32-bit integer
        /// </summary>
        /// <param name="version">Individual version components</param>
        /// <returns>MsiVersion object</returns>
        public static MsiVersion FromUInt32(uint version)
        {
            return new MsiVersion { version = version };
        }

        /// <summary>
        /// Creates an MSI product code from a string ('n.n.n' where n is an integer)
        /// </summary>
        /// <param name="version">String version number, 'n.n.n' where n is an integer</param>
        /// <returns>MsiVersion object</returns>
        public static MsiVersion FromString(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentException("String is empty or null", "version");
            }

            uint major;
            uint minor;
            uint build;

            string[] parts = version.Split(new[] { '.' });
            if (parts.Length < 1)
            {
                throw new ArgumentException("Version should be of the form 'n', 'n.n' or 'n.n.n'", "version");
            }

            bool parsed = true;
            switch (parts.Length)
            {
                case 1:
                    // Missing parts default to 0: "5" is 5.0.0 and "5.2" is 5.2.0. An empty or
                    // non-numeric part such as in "5." fails TryParse and throws.
                    parsed &= uint.TryParse(parts[0], out major);
                    minor = 0;
                    build = 0;
                    break;
                case 2:
                    parsed &= uint.TryParse(parts[0], out major);
                    parsed &= uint.TryParse(parts[1], out minor);
                    build = 0;
                    break;
                default:
                    parsed &= uint.TryParse(parts[0], out major);
                    parsed &= uint.TryParse(parts[1], out minor);
                    parsed &= uint.TryParse(parts[2], out build);
                    break;
            }

            if (parsed)
            {
                return FromComponents(major, minor, build);
            }

            throw new ArgumentException("Version should be of the form 'n.n.n' where n is an integer", "version");
        }

        /// <summary>
        /// Gets a value indicating major component of the version.
        /// </summary>
        public uint Major
        {
            get
            {
                return (this.version >> 24) & 0xFF;
            }
        }

        /// <summary>
        /// Gets a value indicating minor component of the version.
        /// </summary>
        public uint Minor
        {
            get
            {
                return (this.version >> 16) & 0xFF;
            }
        }

        /// <summary>
        /// Gets a value indicating build component of the version.
        /// </summary>
        public uint Build
        {
            get
            {
                return this.version & 0xFFFF;
            }
        }

        /// <summary>
        /// Converts the version to a uint
        /// </summary>
        /// <returns>Version in the form of a uint</returns>
        public uint ToUInt32()
        {
            return this.version;
        }

        /// <summary>
        /// Converts the version to a string
        /// </summary>
        /// <returns>String in the form 'n.n.n' where n is an integer</returns>
        public override string ToString()
        {
            // No revision is stored, so FromString of this output gives back the same value.
            return this.Major + "." + this.Minor + "." + this.Build;
        }

        #region Comparison operators

        /// <summary>
        /// Overload for > operator
        /// </summary>
        /// <param name="left">Item one</param>
        /// <param name="right">Item two</param>
        /// <returns>> comparison results</returns>
        public static bool operator >(MsiVersion left, MsiVersion right)
        {
            // Both operands must be non-null, because a null side throws NullReferenceException.
            // The same holds for the other three operators.
            return left.ToUInt32() > right.ToUInt32();
        }

        /// <summary>
        /// Overload for >= operator
        /// </summary>
        /// <param name="left">Item one</param>
        /// <param name="right">Item two</param>
        /// <returns>>= comparison results</returns>
        public static bool operator >=(MsiVersion left, MsiVersion right)
        {
            return left.ToUInt32() >= right.ToUInt32();
        }

        /// <summary>
        /// Overload for < operator
        /// </summary>
        /// <param name="left">Item one</param>
        /// <param name="right">Item two</param>
        /// <returns>< comparison results</returns>
        public static bool operator <(MsiVersion left, MsiVersion right)
        {
            return left.ToUInt32() < right.ToUInt32();
        }

        /// <summary>
        /// Overload for <= operator
        /// </summary>
        /// <param name="left">Item one</param>
        /// <param name="right">Item two</param>
        /// <returns><= comparison results</returns>
        public static bool operator <=(MsiVersion left, MsiVersion right)
        {
            return left.ToUInt32() <= right.ToUInt32();
        }

        #endregion

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>Hash code for this instance</returns>
        public override int GetHashCode()
        {
            // The packed value doubles as the hash, which keeps the hash consistent with Equals.
            return (int)this.version;
        }

        /// <summary>
        /// Returns true if the given object equals the current object
        /// </summary>
        /// <param name="obj">Object to compare to this object</param>
        /// <returns>True if the given object equals the current object</returns>
        public override bool Equals(object obj)
        {
            MsiVersion other = obj as MsiVersion;

            if (other == null)
            {
                return false;
            }

            // Value equality lives here. The class declares no == operator, so == still compares
            // references.
            return this.version == other.version;
        }
    }
}
