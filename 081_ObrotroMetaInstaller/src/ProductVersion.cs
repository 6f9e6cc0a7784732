/*
 * Wraps a System.Version built from a major and minor number and offers named static values for
 * known releases, with value-based equality and ordering operators. Each named property returns a
 * fresh instance, so release values are compared through ==, Equals or the relational operators,
 * which all compare the wrapped Version rather than references. CurrentVersion points at
 * QuasarCU10, and UnknownNewer, with int.MaxValue as its major, sits above every named release.
 */
using System;
using System.Linq;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The following class encapsulates the MAJOR, MINOR version number 
    /// Its to be used to add or remove components from the installer and to save the MSI history of the component
    /// </summary>
    public class ProductVersion
    {
        /// <summary>
        /// Set only by the constructor, so a ProductVersion does not change after creation.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Minor defaults to 0, so ProductVersion(7) equals ProductVersion(7, 0). A Version built
        /// from two numbers leaves Build and Revision at -1, and since every value here uses this
        /// constructor, comparisons differ only in major and minor. System.Version throws
        /// ArgumentOutOfRangeException for a negative major or minor.
        /// </summary>
        public ProductVersion(int major, int minor = 0)
        {
            Version = new Version(major, minor);
        }

        /// <summary>
        /// Returns a new 160.10 instance on each call, the highest named release below
        /// UnknownNewer.
        /// </summary>
        public static ProductVersion CurrentVersion { get { return QuasarCU10; } }

        /// <summary>
        /// Majors stop being consecutive after 19 (Coldfire 19, Daredevil 30, Elektra 40, then 61,
        /// 91, 111 for interim releases), so ordering relies on the operators, not on steps of one
        /// between releases.
        /// </summary>
        public static ProductVersion None  { get { return new ProductVersion(0, 0); } }
        public static ProductVersion Barossa   { get { return new ProductVersion(2, 0); } }
        public static ProductVersion Galicia   { get { return new ProductVersion(3, 0); } }
        public static ProductVersion Sonoma    { get { return new ProductVersion(4, 0); } }
        public static ProductVersion Bordeaux  { get { return new ProductVersion(5, 0); } }
        public static ProductVersion Rhone     { get { return new ProductVersion(6, 0); } }
        public static ProductVersion Cork      { get { return new ProductVersion(7, 0); } }
        public static ProductVersion Alsace    { get { return new ProductVersion(8, 0); } }
        public static ProductVersion Ibiza     { get { return new ProductVersion(9, 0); } }
        public static ProductVersion JasperTP1 { get { return new ProductVersion(10, 0); } }
        public static ProductVersion JasperTP2 { get { return new ProductVersion(11, 0); } }
        public static ProductVersion Jasper    { get { return new ProductVersion(12, 0); } }
        public static ProductVersion Bruin     { get { return new ProductVersion(13, 0); } }
        public static ProductVersion Merlin    { get { return new ProductVersion(14, 0); } }
        public static ProductVersion Arthur    { get { return new ProductVersion(15, 0); } }
        public static ProductVersion Avengers  { get { return new ProductVersion(16, 0); } }
        public static ProductVersion Aquaman   { get { return new ProductVersion(17, 0); } }
        public static ProductVersion Blade          { get { return new ProductVersion(18, 0); } }
        public static ProductVersion Coldfire   { get { return new ProductVersion(19, 0); } }
        public static ProductVersion Daredevil  { get { return new ProductVersion(30, 0); } }
        public static ProductVersion Elektra    { get { return new ProductVersion(40, 0); } }
        public static ProductVersion Firebird  { get { return new ProductVersion(50, 0); } }
        public static ProductVersion Ganymede   { get { return new ProductVersion(60, 0); } }
        public static ProductVersion Ganymede2  { get { return new ProductVersion(61, 0); } }
        public static ProductVersion Hyperion   { get { return new ProductVersion(70, 0); } }
        public static ProductVersion Io   { get { return new ProductVersion(80, 0); } }
        public static ProductVersion Janus     { get { return new ProductVersion(90,  0); } }
        public static ProductVersion JanusTP1  { get { return new ProductVersion(91, 0); } }       
        public static ProductVersion Kale      { get { return new ProductVersion(100,  0); } }
        public static ProductVersion Larissa    { get { return new ProductVersion(110, 0); } }
        public static ProductVersion Larissa2   { get { return new ProductVersion(111, 0); } }
        public static ProductVersion Miranda   { get { return new ProductVersion(120, 0); } }
        public static ProductVersion Nix        { get { return new ProductVersion(130, 0); } }
        public static ProductVersion Oberon     { get { return new ProductVersion(140, 0); } }
        public static ProductVersion Phobos     { get { return new ProductVersion(150, 0); } }


        /// <summary>
        /// This is the new Quasar X.Y  version encoding, where X mod 10 is the X
        /// and Y is the covered CU count
        /// </summary>
        public static ProductVersion Quasar           { get { return new ProductVersion(160, 0); } }
        /// <summary>
        /// Version compares minor as a number, so QuasarCU10 (160.10) is greater than QuasarCU9
        /// (160.9), every QuasarCUn is greater than Quasar (160.0), and Quasar is greater than
        /// Phobos (150.0).
        /// </summary>
        public static ProductVersion QuasarCU10       { get { return new ProductVersion(160, 10); } }
        public static ProductVersion QuasarCU9        { get { return new ProductVersion(160, 9); } }
        public static ProductVersion QuasarCU8        { get { return new ProductVersion(160, 8); } }
        public static ProductVersion QuasarCU7        { get { return new ProductVersion(160, 7); } }
        public static ProductVersion QuasarCU6        { get { return new ProductVersion(160, 6); } }
        public static ProductVersion QuasarCU5        { get { return new ProductVersion(160, 5); } }
        public static ProductVersion QuasarCU4        { get { return new ProductVersion(160, 4); } }
        public static ProductVersion QuasarCU3        { get { return new ProductVersion(160, 3); } }
        public static ProductVersion QuasarCU2        { get { return new ProductVersion(160, 2); } }
        public static ProductVersion QuasarCU1        { get { return new ProductVersion(160, 1); } }

        /// <summary>
        /// Marks an installed/found product that is newer than we know of
        /// </summary>
        public static ProductVersion UnknownNewer { get { return new ProductVersion(int.MaxValue); } }

        #region Comparison operators and other stuff

        /// <summary>
        /// A null argument gives false; the cast to object makes the null test a reference check
        /// instead of going through the overloaded == operator.
        /// </summary>
        public bool Equals(ProductVersion productVersion)
        {
            if ((object)productVersion == null) return false;
            return productVersion.Version.Equals(Version);
        }

        /// <summary>
        /// Any null operand gives false; otherwise the wrapped Versions are compared by value
        /// through Equals.
        /// </summary>
        public static bool operator ==(ProductVersion a, ProductVersion b)
        {
            if (((object)a == null) || ((object)b == null))
                return false;
            return a.Equals(b);
        }

        /// <summary>
        /// Defined as the negation of ==, so any null operand makes it true.
        /// </summary>
        public static bool operator !=(ProductVersion a, ProductVersion b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Like the other relational operators, a null on either side gives false rather than
        /// ordering null first, so when one side is null both a &gt; b and a &lt;= b are false.
        /// </summary>
        public static bool operator >(ProductVersion a, ProductVersion b)
        {
            if ((object)a == null || (object)b == null) return false;
            return a.Version > b.Version;
        }
        public static bool operator <(ProductVersion a, ProductVersion b)
        {
            if ((object)a == null || (object)b == null) return false;
            return a.Version < b.Version;
        }

        public static bool operator >=(ProductVersion a, ProductVersion b)
        {
            if ((object)a == null || (object)b == null) return false;
            return a.Version >= b.Version;
        }

        public static bool operator <=(ProductVersion a, ProductVersion b)
        {
            if ((object)a == null || (object)b == null) return false;
            return a.Version <= b.Version;
        }


        /// <summary>
        /// An exact type check rather than is, so an instance of a derived type never equals a
        /// ProductVersion here even with the same Version; a matching type falls through to the
        /// typed Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ProductVersion)obj);
        }

        /// <summary>
        /// Hashes only the wrapped Version, matching Equals, so equal versions collide as intended
        /// when used as dictionary keys or in sets.
        /// </summary>
        public override int GetHashCode()
        {
            return Version.GetHashCode();
        }

        #endregion Comparison operators and other stuff
    }
}
