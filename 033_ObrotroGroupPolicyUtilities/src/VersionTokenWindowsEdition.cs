/*
 * Wraps a Windows session edition, built from a one-letter code or a type, and compares editions
 * so that Both matches either edition.
 */
namespace Obrotro.GroupPolicy.Utilities
{
    public class VersionTokenWindowsEdition {
        readonly WindowsEditionType _type;

        /// <summary>
        /// Matching is exact and case-sensitive: "M" gives MultiSession, "S" gives SingleSession,
        /// and any other text, such as "m" or "*", gives Both.
        /// </summary>
        public VersionTokenWindowsEdition( string name ) {
            if( name.Equals( "M" ) ) {
                _type = WindowsEditionType.MultiSession;
            } else if( name.Equals( "S" ) ) {
                _type = WindowsEditionType.SingleSession;
            } else {
                _type = WindowsEditionType.Both;
            }
        }

        public VersionTokenWindowsEdition( WindowsEditionType type ) {
            _type = type;
        }

        public WindowsEditionType Type { 
            get {
                return _type;
            }
        }
                
        public string ShortName {
            get {
                if( _type.Equals( WindowsEditionType.MultiSession ) ) {
                    return "MS";
                }
                if( _type.Equals( WindowsEditionType.SingleSession ) ) {
                    return "SS";
                }
                return "BS";
            }
        }

        /// <summary>
        /// Both matches any edition, so MultiSession equals Both and Both equals SingleSession,
        /// while MultiSession does not equal SingleSession.
        /// </summary>
        public bool Equals( VersionTokenWindowsEdition obj ) {
            if( _type.Equals( WindowsEditionType.Both ) || obj.Type.Equals( WindowsEditionType.Both ) ) {
                return true;
            }
            return _type.Equals( obj.Type );            
        }
    }
}
